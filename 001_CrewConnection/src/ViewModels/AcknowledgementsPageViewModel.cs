/*
 * Builds the list of third-party licenses for the acknowledgements screen and opens a modal page
 * for whichever entry is selected. The constructor reads a license list and two template files,
 * fills each MIT or Apache 2.0 entry's description from its template, and adds every entry to the
 * bound collection.
 */
using System;
using System.Collections.ObjectModel;
using CrewConnection.Resx;
using CrewConnection.ResultClasses;
using CrewConnection.Services.ConnectionSuiteAPI.Base;
using CrewConnection.Utils;
using CrewConnection.ViewModels.Base;
using CrewConnection.Views;
using Newtonsoft.Json.Linq;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace CrewConnection.ViewModels
{
    public class AcknowledgementsPageViewModel : ViewModelBase
    {
        ObservableCollection<LicenseModel> acknowledgementList = new ObservableCollection<LicenseModel>();
        public ObservableCollection<LicenseModel> AcknowledgementList
        {
            get => acknowledgementList;
            set => this.SetProperty(ref acknowledgementList, value);
        }

        LicenseModel selectedLicense;
        public LicenseModel SelectedLicense
        {
            get => selectedLicense;
            set
            {
                SetProperty(ref selectedLicense, value);
                // A null value is stored without navigating, so the selection can be cleared
                // without opening a page.
                if (value != null)
                {
                    Xamarin.Forms.Application.Current.MainPage.Navigation.PushModalAsync(new NavigationPage(new ViewLicensePageView(value)));
                }
            }
        }

        public AcknowledgementsPageViewModel() : base(null)
        {
            // The reads block on Result, so the list is complete before the constructor returns.
            var licensesJson = Utils.Extensions.ReadFileAsync("Licenses.json").Result;
            var mitJson = Utils.Extensions.ReadFileAsync("mit.json").Result;
            var apacheJson = Utils.Extensions.ReadFileAsync("apache.json").Result;

            var mitDescription = (string)JObject.Parse(mitJson)["Description"];
            var apacheDescription = (string)JObject.Parse(apacheJson)["Description"];

            var licenses = LicenseModel.FromJson(licensesJson);

            foreach (var license in licenses) {
                switch (license.License)
                {
                    case License.Apache20:
                        // Both placeholders are replaced with the entry's own values; an entry
                        // whose License matches neither case keeps the Description that FromJson
                        // gave it but is still added.
                        license.Description = apacheDescription.Replace("#author", license.Author).Replace("#year", license.Year);
                        break;
                    case License.Mit:
                        license.Description = mitDescription.Replace("#author", license.Author).Replace("#year", license.Year);
                        break;
                }
                AcknowledgementList.Add(license);
            }
        }
    }
}
