/*
 * Sends one iOS push notification. It picks the release or sandbox gateway from configuration and
 * loads the client certificate from the program's folder. It then opens TLS 1.2 to the gateway
 * with that certificate and writes a single binary frame holding the device token and a JSON
 * alert. No answer is read, and the method returns once the frame is flushed.
 */
using System;
using System.Configuration;
using System.Linq;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace IxvaLor
{
    /// <summary>
    /// iOS pushes through Apple's push gateway: a TLS connection with the client certificate to
    /// the release or sandbox gateway ("host:port" in iOSPushGatewayRelease and
    /// iOSPushGatewaySandbox), and one notification in the binary format (command 0).
    /// </summary>
    public class iOSPushNotification
    {
        public void SendiOSNotification(string deviceToken, string message, bool isRelease, string certificateFile, string certificatePassword, bool disableCertificateCheck)
        {
            // The setting is split at ':', so gateway[0] is the host and gateway[1] the port.
            string[] gateway = ConfigurationManager.AppSettings[isRelease ? "iOSPushGatewayRelease" : "iOSPushGatewaySandbox"].Split(':');
            X509Certificate2 certificate = new X509Certificate2(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, certificateFile), certificatePassword);
            using (TcpClient connection = new TcpClient(gateway[0], Convert.ToInt32(gateway[1])))
            using (SslStream stream = new SslStream(connection.GetStream(), false, (sender, serverCertificate, chain, errors) => disableCertificateCheck || errors == SslPolicyErrors.None))
            {
                // The gateway host is the name checked against the server certificate, unless
                // disableCertificateCheck accepts it regardless; revocation is not checked.
                stream.AuthenticateAsClient(gateway[0], new X509CertificateCollection { certificate }, SslProtocols.Tls12, false);
                // Each pair of hex digits becomes one byte, so "a1b2" gives {0xA1, 0xB2}. An odd
                // trailing digit is dropped by the integer halving.
                byte[] token = Enumerable.Range(0, deviceToken.Length / 2).Select(index => Convert.ToByte(deviceToken.Substring(index * 2, 2), 16)).ToArray();
                string json = new JavaScriptSerializer().Serialize(new { aps = new { alert = message, sound = "default" } });
                byte[] payload = Encoding.UTF8.GetBytes(json);
                // Frame layout: command byte 0, token length in two bytes high first, the token,
                // payload length in two bytes high first, then the payload. A 32-byte token makes
                // the frame start 00 00 20.
                byte[] frame = new byte[] { 0, (byte)(token.Length >> 8), (byte)token.Length }.Concat(token)
                    .Concat(new byte[] { (byte)(payload.Length >> 8), (byte)payload.Length }).Concat(payload).ToArray();
                stream.Write(frame);
                stream.Flush();
            }
        }
    }
}
