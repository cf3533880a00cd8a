<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.BusFund" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title><%= ItemName %></title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %> <%= ItemCount %></h3><ul><asp:Literal ID="litDetail" runat="server" /></ul>
</form></body></html>
