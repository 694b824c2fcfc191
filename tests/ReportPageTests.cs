/*
 * Serves ASP.NET pages in-process for tests and checks how ReportPDF.aspx hands out a stored
 * report. ReportPageTests builds one PageHost per run inside a new ASP.NET application domain over
 * the Site folder. Each Get call pushes a Request through HttpRuntime. The Request collects
 * status, headers and body into a PageResponse, which is returned by value to the test domain. A
 * report is stored by a first request to Example.ashx, and the session cookie that request returns
 * ties the following ReportPDF.aspx requests to that store.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Marked serializable because the host lives in another application domain and returns this
    /// object by value across that boundary.
    /// </summary>
    [Serializable]
    public class PageResponse
    {
        public int Status;
        /// <summary>
        /// Keyed by header name, so a header sent twice keeps only its last value.
        /// </summary>
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body;

        public string Text
        {
            // Body is only filled by EndOfRequest, and Encoding.GetString throws on null, so read
            // Text only after the request has ended.
            get { return Encoding.UTF8.GetString(Body); }
        }
    }

    /// <summary>
    /// Runs requests inside the site's ASP.NET application domain.
    /// </summary>
    public class PageHost : MarshalByRefObject
    {
        class Request : SimpleWorkerRequest
        {
            readonly string cookie;
            readonly MemoryStream body = new MemoryStream();
            public readonly PageResponse Response = new PageResponse();

            /// <summary>
            /// TextWriter.Null gives the base class an output writer that discards text, since the
            /// response bytes are captured by the overrides below instead.
            /// </summary>
            public Request(string page, string query, string cookie) : base(page, query, TextWriter.Null)
            {
                this.cookie = cookie;
            }

            public override string GetKnownRequestHeader(int index)
            {
                // A null cookie makes the request carry no Cookie header, which is how the tests
                // ask without a session.
                return index == HeaderCookie ? cookie : base.GetKnownRequestHeader(index);
            }

            public override void SendStatus(int statusCode, string statusDescription)
            {
                Response.Status = statusCode;
            }

            public override void SendKnownResponseHeader(int index, string value)
            {
                Response.Headers[GetKnownResponseHeaderName(index)] = value;
            }

            public override void SendUnknownResponseHeader(string name, string value)
            {
                Response.Headers[name] = value;
            }

            public override void SendResponseFromMemory(byte[] data, int length)
            {
                // Chunks are appended in arrival order, and length, not data.Length, bounds how
                // much is copied.
                body.Write(data, 0, length);
            }

            public override void EndOfRequest()
            {
                // Snapshot of all body chunks; before this runs, Response.Body is null.
                Response.Body = body.ToArray();
            }
        }

        public PageResponse Get(string page, string query, string cookie)
        {
            Request request = new Request(page, query, cookie);
            // Runs inside the ASP.NET domain, because the PageHost proxy forwards Get there.
            HttpRuntime.ProcessRequest(request);
            return request.Response;
        }
    }

    public class ReportPageTests
    {
        static readonly PageHost host = CreateHost();

        static PageHost CreateHost()
        {
            string site = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Site");
            // CreateDirectory also makes the Site folder itself if it is missing.
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (string assembly in new[] { "ReportPDF.dll", "Tests.dll" })
            {
                // CreateApplicationHost loads PageHost from the new domain's bin folder, so
                // Tests.dll must sit there next to ReportPDF.dll; the true argument overwrites
                // copies left by an earlier run.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, assembly), Path.Combine(site, "bin", assembly), true);
            }
            return (PageHost)ApplicationHost.CreateApplicationHost(typeof(PageHost), "/", site);
        }

        /// <summary>
        /// Stores a report through the example page, then asks for ReportPDF.aspx in the same session.
        /// </summary>
        static PageResponse StoreAndFetch(string name)
        {
            PageResponse stored = host.Get("Example.ashx", name == null ? "" : "name=" + name, null);
            // Keeps only the leading name=value pair of Set-Cookie and drops attributes such as
            // path; a missing header throws KeyNotFoundException.
            string cookie = stored.Headers["Set-Cookie"].Split(';')[0];
            PageResponse report = host.Get("ReportPDF.aspx", "", cookie);
            // The second fetch must show the no-data label, which proves the stored report is
            // handed out once and then cleared.
            PageResponse again = host.Get("ReportPDF.aspx", "", cookie);
            Assert.Contains("id=\"lblNoData\"", again.Text);
            return report;
        }

        [Fact]
        public void StoredReportIsSentOnceWithItsName()
        {
            PageResponse attachment = StoreAndFetch("LiveTrackingHistory.pdf");
            PageResponse inline = StoreAndFetch("Trips.pdf");
            // null sends an empty query, so no name is stored with the report.
            PageResponse unnamed = StoreAndFetch(null);

            Assert.Equal("application/pdf", attachment.Headers["Content-Type"]);
            Assert.StartsWith("%PDF-1.4", attachment.Text);
            Assert.Equal("attachment;filename=LiveTrackingHistory.pdf", attachment.Headers["Content-Disposition"]);
            Assert.Equal("inline;filename=Trips.pdf", inline.Headers["Content-Disposition"]);
            // With no name stored, the expected header is inline with the filename Report.
            Assert.Equal("inline;filename=Report", unnamed.Headers["Content-Disposition"]);
        }

        [Fact]
        public void WithoutAReportThePageRenders()
        {
            // No cookie means a fresh session with nothing stored, so the page renders its form
            // with the no-data label and status 200.
            PageResponse page = host.Get("ReportPDF.aspx", "", null);

            Assert.Equal(200, page.Status);
            Assert.Contains("id=\"form1\"", page.Text);
            Assert.Contains("id=\"lblNoData\"", page.Text);
        }
    }
}
