// STAND-IN for the Xamarin Insights telemetry library (not served by any registry here): it takes
// the program's calls and sends nothing anywhere.
using System.Collections.Generic;

namespace Xamarin
{
    public static class Insights
    {
        public static void Initialize(string apiKey, string appVersion, string appName, object appBuildInfo, bool batteryOptimization)
        {
        }

        public static void Identify(string uid, IDictionary<string, string> table)
        {
        }
    }
}
