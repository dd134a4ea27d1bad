<%@ Page Language="C#" AutoEventWireup="false" Inherits="Retina.Examples.WebForms.EditPage" %>
<p>Name <asp:TextBox ID="Name_Bind" runat="server" /></p>
<p>Active <asp:CheckBox ID="Active_Bind" runat="server" /></p>
<p>Born <asp:TextBox ID="Born_Bind" runat="server" /></p>
<p>Kind <asp:DropDownList ID="Kind_Bind" runat="server">
  <asp:ListItem>Friend</asp:ListItem>
  <asp:ListItem>Colleague</asp:ListItem>
  <asp:ListItem>Family</asp:ListItem>
</asp:DropDownList></p>
<p><a href="Default.aspx">Contacts</a></p>
