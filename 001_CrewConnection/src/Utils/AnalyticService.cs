/*
 * Static pass-throughs that send a named event, or a handled exception, with optional string
 * properties to App Center Analytics and Crashes respectively.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;

namespace CrewConnection.Utils
{
    public class AnalyticService
    {
        public static void TrackEvent(string name, Dictionary<string, string> properties = null)
        {
            Analytics.TrackEvent(name, properties);
        }

        public static void TrackError(Exception ex, Dictionary<string, string> properties = null)
        {
            Crashes.TrackError(ex, properties);
        }
    }
}
