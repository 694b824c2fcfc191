/*
 * Sends a PDF held in session back to the browser. Page_Load reads the MemoryStream under
 * "FileName" and a name stored under a session-ID-prefixed key, then writes the bytes as
 * application/pdf and ends the response.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Caching;
using System.Web.UI;

#pragma warning disable 1591


/// <summary>
///ReportPDF
///</summary>
public class Forms_ReportPDF : System.Web.UI.Page, System.Web.SessionState.IRequiresSessionState {
    
    protected global::System.Web.UI.WebControls.Label lblNoData;
    
    /// <summary>
    /// form1 control.
    /// </summary>
    protected global::System.Web.UI.HtmlControls.HtmlForm form1;
    
    protected void Page_Load(object sender, System.EventArgs e) {

        if (Session["FileName"] != null)
        {
            MemoryStream ms = (MemoryStream)Session["FileName"];
            Response.Clear();

            // A missing or empty name falls back to "Report".
            string filename = string.IsNullOrEmpty(Convert.ToString(Session[this.Page.Session.SessionID + "_rptFileName"])) ? "Report" : Session[this.Page.Session.SessionID + "_rptFileName"].ToString();
            Response.ContentType = "application/pdf";
            // Only "LiveTrackingHistory.pdf" is sent as an attachment, which prompts a download;
            // any other name is shown inline.
            Response.AddHeader("Content-Disposition", ((filename == "LiveTrackingHistory.pdf" ? "attachment;" : "inline;") + "filename=" + (string.IsNullOrEmpty(filename) ? "Report" : filename)));
            Response.BinaryWrite(ms.ToArray());

            // The stream is cleared before Response.End because Response.End stops the page, so
            // code after it would not run.
            Session["FileName"] = null;
            Response.End();
        }
    }
}

#pragma warning restore 1591
