<%@ WebHandler Language="C#" Class="Example" %>
// The example that stands in for the rest of the web app, which stores a report in the session
// before sending the browser to ReportPDF.aspx: Example.ashx?name=<report name> stores a small
// PDF and that name, then redirects.
using System.IO;
using System.Text;
using System.Web;
using System.Web.SessionState;

public class Example : IHttpHandler, IRequiresSessionState
{
    const string Pdf = "%PDF-1.4\n1 0 obj<</Type/Catalog/Pages 2 0 R>>endobj\n2 0 obj<</Type/Pages/Kids[3 0 R]/Count 1>>endobj\n"
        + "3 0 obj<</Type/Page/Parent 2 0 R/MediaBox[0 0 300 100]/Contents 4 0 R/Resources<</Font<</F1 5 0 R>>>>>>endobj\n"
        + "4 0 obj<</Length 43>>stream\nBT /F1 18 Tf 20 40 Td (Sample report) Tj ET\nendstream endobj\n"
        + "5 0 obj<</Type/Font/Subtype/Type1/BaseFont/Helvetica>>endobj\ntrailer<</Root 1 0 R>>\n%%EOF\n";

    public void ProcessRequest(HttpContext context)
    {
        context.Session["FileName"] = new MemoryStream(Encoding.ASCII.GetBytes(Pdf));
        context.Session[context.Session.SessionID + "_rptFileName"] = context.Request.QueryString["name"];
        context.Response.Redirect("ReportPDF.aspx");
    }

    public bool IsReusable
    {
        get { return true; }
    }
}
