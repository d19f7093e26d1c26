/*
 * Shows one license's Description text in a modal page and closes it with PopModalAsync when Done
 * is clicked. AcknowledgementsPageViewModel opens it wrapped in a NavigationPage.
 */
using System;
using CrewConnection.ResultClasses;
using Newtonsoft.Json.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ViewLicensePageView : ContentPage
    {
        public ViewLicensePageView(LicenseModel license)
        {
            InitializeComponent();
            Description.Text = license.Description;
        }

        private async void DoneClicked(object sender, EventArgs e) => await Navigation.PopModalAsync();
    }
}
