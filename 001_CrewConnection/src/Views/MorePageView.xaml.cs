/*
 * Code-behind for a XAML page that builds its layout and, only on Android, gives the table view a
 * white background.
 */
using CrewConnection.ViewModels;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class MorePageView : ContentPage
	{
        public MorePageView ()
		{
			// Must run before the platform check, because it assigns the tableView field used
			// below.
			InitializeComponent ();
			if(Device.RuntimePlatform == Device.Android)
			{
                tableView.BackgroundColor = Color.White;
			}
		}
	}
}
