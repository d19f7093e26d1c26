using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CrewConnection.Helpers;

namespace CrewConnection.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class LoginPageView : ContentPage
    {
        public LoginPageView()
        {
            InitializeComponent();
        }

        // Fixing the fault where the login page's nav bar is overwritten with the colours of the previous table by just setting it.
        protected override void OnAppearing()
        {
            Color garratoAqua = (Color)Application.Current.Resources["GarratoAqua"];
            // The null-conditional skips the colour change when no platform implementation of
            // INativeAppSettings is registered.
            DependencyService.Get<INativeAppSettings>()?.SetNavigationBarColor(garratoAqua);
        }

        // When the user taps Next or Done., username or password text fields
        private void EntryCompleted(object sender, EventArgs e)
        {
            if (sender is CustomCells.CustomEntry entry)
            {
                // Only the username entry uses Next; the password entry uses Go and so signs in.
                if (entry.ReturnType == ReturnType.Next)
                {
                    // Validate the username before focus moves on to the password field.
                    entry.Unfocus();
                    (BindingContext as ViewModels.LoginPageViewModel).ValidateUsernameCommand.Execute(null);
                    PasswordField.Focus();
                }
                else
                {
                    (BindingContext as ViewModels.LoginPageViewModel).LoginCommand.Execute(null);
                    entry.Unfocus();
                }
            }
        }
    }
}
