<%@ Page Language="C#" AutoEventWireup="true" Inherits="Retina.Examples.WebForms.ContactsPage" %>
<html>
<head><title>Contacts</title></head>
<body>
  <h1>Contacts</h1>
  <asp:Repeater ID="List" runat="server">
    <ItemTemplate>
      <p><%# ((Retina.Examples.Contact)Container.DataItem).Name %> (<%# ((Retina.Examples.Contact)Container.DataItem).Kind %>):
        <a href="Default.aspx?edit=<%# ((Retina.Examples.Contact)Container.DataItem).Id %>">edit</a>,
        <a href="Panel.aspx?id=<%# ((Retina.Examples.Contact)Container.DataItem).Id %>">edit in a panel</a></p>
    </ItemTemplate>
  </asp:Repeater>
  <p><a href="Default.aspx?edit=new">New contact</a></p>
</body>
</html>
