/*
 * Code-behind for a page that shows devices as tappable cells in a table section; callers add
 * cells one by one and clear the section.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using CrewConnection.CustomCells;
using CrewConnection.ViewModels;

using Plugin.Connectivity; 
using CrewConnection.Data;

namespace CrewConnection.Views
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class DevicesPageView : ContentPage
	{

		public DevicesPageView ()
		{
			InitializeComponent ();

			// Android gets a plain white layout; other platforms copy the table view's background
			// so the surroundings match it.
			if (Device.RuntimePlatform == Device.Android) {
				contentLayout.BackgroundColor = Color.White;
			} else {
				contentLayout.BackgroundColor = tableView.BackgroundColor;
			}
		}

        /// <summary>
        /// BindingContext must already hold a DevicesPageViewModel, or the cast or member access
        /// throws.
        /// </summary>
        public void AddDevice (CheckResult device)
        {
            // Add a device to the table section.
            activeDevices.Add(
                new DeviceCell(
                    device,
                    ((DevicesPageViewModel)BindingContext).DeviceCellTappedEventHandler
                ));
        }

        public void ClearTableSection()
        {
            activeDevices.Clear();
        }
	}
}
