using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CrewConnection.ResultClasses
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum License { Mit, Apache20 }

    /// <summary>A library the app uses, with its licence; Description is filled in by the app.</summary>
    public class LicenseModel
    {
        public string Title { get; set; }
        public string Author { get; set; }
        public string Year { get; set; }
        public License License { get; set; }
        public string Description { get; set; }

        public static List<LicenseModel> FromJson(string json) => JsonConvert.DeserializeObject<List<LicenseModel>>(json);
    }
}
