<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.GetTraffic" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>物流跟踪</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %></h3><ul><asp:Literal ID="litDetail" runat="server" /></ul>
</form></body></html>
