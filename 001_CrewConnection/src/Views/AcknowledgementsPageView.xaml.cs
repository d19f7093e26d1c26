/*
 * Shows the acknowledgements page; its close button pops it from the modal stack, so it must be
 * pushed modally.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views {  
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class AcknowledgementsPageView : ContentPage
    {
        public AcknowledgementsPageView()
        {
            InitializeComponent();
        }

        async void CloseClicked(object sender, System.EventArgs e)
        {
          await Navigation.PopModalAsync();
        }
    }
}
