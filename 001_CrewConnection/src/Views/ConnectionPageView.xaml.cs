/*
 * Code-behind for a XAML page that loads its compiled layout, then gives the table view a white
 * background on Android only.
 */
using CrewConnection.Extensions.MarkupExtensions;
using CrewConnection.Utils;
using CrewConnection.ViewModels.Base;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace CrewConnection.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ConnectionPageView : ContentPage
	{
		public ConnectionPageView()
		{
			InitializeComponent();

			// This runs after InitializeComponent, which creates the tableView field this line
			// uses.
			if (Device.RuntimePlatform.Equals(Device.Android))
			{
				tableView.BackgroundColor = Color.White;
			}
		}
	}
}
