<%@ Page Language="C#" %>
<%@ Register Assembly="AETilesWebpart" Namespace="AETilesWebpart" TagPrefix="ae" %>
<%@ Register Assembly="AETilesWebpart" Namespace="Microsoft.SharePoint.WebPartPages" TagPrefix="sp" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        // a SharePoint page always carries __doPostBack, which the "add tile" link calls
        ClientScript.GetPostBackEventReference(this, "");
    }
</script>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>AE Tiles</title>
</head>
<body>
    <form id="aspnetForm" runat="server">
        <div id="sideNavBox" style="float:left;width:160px"><a href="Default.aspx">Home</a></div>
        <div id="contentBox" style="margin-left:170px">
            <ae:AETiles ID="g_aetiles" runat="server" Title="AE Tiles" />
        </div>
        <sp:SPWebPartManager ID="m" runat="server" />
    </form>
</body>
</html>
