using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.Net;
using System.Web.Script.Serialization;

namespace IxvaLor
{
    /// <summary>
    /// Reverse geocoding through the service in the ReverseGeocodingURL setting, whose {0} and {1}
    /// take the latitude and longitude; the answer is JSON with the address in display_name.
    /// </summary>
    public class AddressResolver
    {
        /// <summary>
        /// The address at the point, or an empty string when the service has none.
        /// </summary>
        public string GetAddress(double latitude, double longitude)
        {
            using (WebClient client = new WebClient())
            {
                string answer = client.DownloadString(string.Format(CultureInfo.InvariantCulture, ConfigurationManager.AppSettings["ReverseGeocodingURL"], latitude, longitude));
                Dictionary<string, object> place = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(answer);
                return place != null && place.ContainsKey("display_name") ? Convert.ToString(place["display_name"]) : string.Empty;
            }
        }
    }
}
