using System.Configuration;
using System.IO;
using System.Net;
using System.Text;

namespace IxvaLor
{
    /// <summary>
    /// Android pushes through Google's push service (legacy HTTP API), at the address in the
    /// GooglePushNotificationURL setting.
    /// </summary>
    public class PushNotifications
    {
        /// <summary>
        /// Posts the JSON with the server key and returns the service's answer.
        /// </summary>
        public string SendGCMNotification(string apiKey, string postData, string postDataContentType)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ConfigurationManager.AppSettings["GooglePushNotificationURL"]);
            request.Method = "POST";
            request.ContentType = postDataContentType;
            request.Headers.Add("Authorization", "key=" + apiKey);
            byte[] body = Encoding.UTF8.GetBytes(postData);
            request.ContentLength = body.Length;
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
