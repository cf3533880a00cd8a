<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipAmount" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>储值</title><script src="vip.js"></script></head>
<body><form runat="server">
<p><% for (int i = 1; i <= 12; i++) { %><a href="?m=<%= i %>"><%= i %>月</a> <% } %></p>
<asp:Literal ID="litJiFen" runat="server" />
<table><tr><th>日期</th><th>单号</th><th>充值</th><th>调整</th><th>消费</th></tr><asp:Literal ID="litXFStr" runat="server" />
<tr><td>合计</td><td></td><td><asp:Literal ID="litttMin" runat="server" /></td><td><asp:Literal ID="litttAdj" runat="server" /></td><td><asp:Literal ID="litttExt" runat="server" /></td></tr></table>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
