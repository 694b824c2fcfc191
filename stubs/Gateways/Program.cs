// Stand-in for the outside services the notification service calls, on 127.0.0.1: the SMS
// provider (GET /sms), Google's push service (POST /fcm/send), a reverse geocoder (GET /reverse)
// on one HTTP port, and Apple's push gateway (binary notifications over TLS) on another. It
// prints each request and answers as the service would:
//   mono Gateways.exe [HTTPPORT=8090] [APNSPORT=2195] [SERVERCERTIFICATE.p12=apns-server.p12]
// SMS: the provider's codes for a bad destination (0x213), a text over 160 characters with
// concat=0 (0x203) or of 160 or fewer with concat=1 (0x209), else a message id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web;
using System.Web.Script.Serialization;

namespace Gateways
{
    /// <summary>
    /// Answers, on the loopback address, the requests the notification service makes of outside
    /// services. A single-threaded HTTP loop picks an answer by path, and a background thread takes
    /// APNs connections, each on its own thread; that thread starts only when the certificate file
    /// exists. messageId is shared by the SMS and FCM answers.
    /// </summary>
    static class Program
    {
        static int messageId = 1000;

        // Places the geocoder knows: name, latitude, longitude.
        static readonly object[][] places =
        {
            new object[] { "MG Road, Bengaluru, Karnataka, India", 12.9750, 77.6060 },
            new object[] { "Anna Salai, Chennai, Tamil Nadu, India", 13.0604, 80.2496 },
            new object[] { "Connaught Place, New Delhi, Delhi, India", 28.6315, 77.2167 },
            new object[] { "Fort, Mumbai, Maharashtra, India", 18.9322, 72.8351 }
        };

        static void Main(string[] args)
        {
            int httpPort = args.Length > 0 ? Convert.ToInt32(args[0]) : 8090;
            int apnsPort = args.Length > 1 ? Convert.ToInt32(args[1]) : 2195;
            string certificate = args.Length > 2 ? args[2] : "apns-server.p12";
            if (File.Exists(certificate))
            {
                new Thread(() => Apns(apnsPort, new X509Certificate2(certificate, ""))) { IsBackground = true }.Start();
            }
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + httpPort + "/");
            listener.Start();
            Console.WriteLine("Gateways on http://127.0.0.1:" + httpPort + "/ and APNs on 127.0.0.1:" + apnsPort);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                Console.WriteLine(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery + (body == "" ? "" : " " + body));
                string answer;
                string path = context.Request.Url.AbsolutePath;
                if (path == "/sms")
                {
                    answer = Sms(context.Request.QueryString);
                }
                else if (path == "/fcm/send")
                {
                    // Any request gets the answer for one delivered message, whatever its body or
                    // key, unlike Google's service, which rejects a request without a valid server
                    // key.
                    answer = "{\"multicast_id\":" + Interlocked.Increment(ref messageId) + ",\"success\":1,\"failure\":0,\"results\":[{\"message_id\":\"0:" + messageId + "\"}]}";
                }
                else if (path == "/reverse")
                {
                    answer = Reverse(Convert.ToDouble(context.Request.QueryString["lat"], CultureInfo.InvariantCulture), Convert.ToDouble(context.Request.QueryString["lon"], CultureInfo.InvariantCulture));
                }
                else
                {
                    context.Response.StatusCode = 404;
                    answer = "Not found";
                }
                Console.WriteLine("  -> " + answer);
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static string Sms(NameValueCollection query)
        {
            string destination = query["destination"] ?? "";
            string message = query["message"] ?? "";
            if (!Regex.IsMatch(destination, @"^\+?\d{10,15}$"))
            {
                return "0x213 | " + destination;
            }
            if (query["concat"] == "0" && message.Length > 160)
            {
                return "0x203 | " + destination;
            }
            if (query["concat"] == "1" && message.Length <= 160)
            {
                return "0x209 | " + destination;
            }
            return "1701|" + destination + ":" + Interlocked.Increment(ref messageId);
        }

        /// <summary>
        /// The nearest known place within 25 km, or an empty answer.
        /// </summary>
        static string Reverse(double latitude, double longitude)
        {
            object[] nearest = places.OrderBy(place => Distance(latitude, longitude, (double)place[1], (double)place[2])).First();
            return Distance(latitude, longitude, (double)nearest[1], (double)nearest[2]) <= 25 ? new JavaScriptSerializer().Serialize(new { display_name = nearest[0] }) : "{}";
        }

        static double Distance(double latitude1, double longitude1, double latitude2, double longitude2)
        {
            double toRadians = Math.PI / 180;
            double a = Math.Pow(Math.Sin((latitude2 - latitude1) * toRadians / 2), 2)
                + Math.Cos(latitude1 * toRadians) * Math.Cos(latitude2 * toRadians) * Math.Pow(Math.Sin((longitude2 - longitude1) * toRadians / 2), 2);
            return 6371 * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>
        /// Apple's binary interface: TLS with a client certificate, then notifications of command
        /// 0: token length (2 bytes), token, payload length (2 bytes), payload.
        /// </summary>
        static void Apns(int port, X509Certificate2 certificate)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() =>
                {
                    try
                    {
                        using (client)
                        using (SslStream stream = new SslStream(client.GetStream(), false, (sender, clientCertificate, chain, errors) => clientCertificate != null))
                        {
                            stream.AuthenticateAsServer(certificate, true, SslProtocols.Tls12, false);
                            BinaryReader reader = new BinaryReader(stream);
                            // Apple's gateway also takes commands 1 and 2 and answers a bad
                            // notification with an error packet. Here any first byte other than 0
                            // ends the connection, and nothing is ever written back.
                            while (reader.ReadByte() == 0)
                            {
                                byte[] token = reader.ReadBytes(reader.ReadByte() << 8 | reader.ReadByte());
                                string payload = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte() << 8 | reader.ReadByte()));
                                Console.WriteLine("APNs " + BitConverter.ToString(token).Replace("-", "") + " " + payload);
                            }
                        }
                    }
                    catch (EndOfStreamException)
                    {
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("APNs connection failed: " + ex.Message);
                    }
                }) { IsBackground = true }.Start();
            }
        }
    }
}
