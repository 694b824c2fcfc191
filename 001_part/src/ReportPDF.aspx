<%@ Page Language="C#" AutoEventWireup="true" Inherits="Forms_ReportPDF" %>
<!DOCTYPE html>
<html>
<head>
    <title>Report</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Label ID="lblNoData" runat="server" />
    </form>
</body>
</html>
