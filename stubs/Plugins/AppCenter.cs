// Stand-in for Microsoft.AppCenter (Analytics, Crashes): each call writes one line to the
// device's log instead of reporting to a service.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace Microsoft.AppCenter
{
    public static class AppCenter
    {
        public static void Start(string appSecret, params Type[] services) =>
            Phone.Log("AppCenter.Start " + string.Join(", ", services.Select(s => s.Name)));
    }
}

namespace Microsoft.AppCenter.Analytics
{
    public static class Analytics
    {
        public static void TrackEvent(string name, IDictionary<string, string> properties = null) =>
            Phone.Log("Analytics " + name + (properties == null ? "" : " " + string.Join(", ", properties.Select(p => p.Key + "=" + p.Value))));
    }
}

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null) =>
            Phone.Log("Crashes " + exception.GetType().Name + ": " + exception.Message);
    }
}
