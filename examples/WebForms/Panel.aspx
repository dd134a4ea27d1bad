<%@ Page Language="C#" AutoEventWireup="true" Inherits="Retina.Examples.WebForms.PanelPage" %>
<%@ Register TagPrefix="example" TagName="ContactPanel" Src="ContactPanel.ascx" %>
<html>
<head><title>Contact</title></head>
<body>
  <form runat="server">
    <h1>Contact</h1>
    <example:ContactPanel ID="Panel" runat="server" />
    <p><a href="Default.aspx">Contacts</a></p>
  </form>
</body>
</html>
