<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipRetail" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>消费积分</title><script src="vip.js"></script></head>
<body><form runat="server">
<p><% for (int i = 1; i <= 12; i++) { %><a href="?m=<%= i %>"><%= i %>月</a> <% } %></p>
<asp:Literal ID="litJiFen" runat="server" />
<table><tr><th>日期</th><th>单号</th><th>门店</th><th>金额</th><th>积分</th></tr><asp:Literal ID="litXFStr" runat="server" />
<tr><td>合计</td><td></td><td></td><td><asp:Literal ID="litttMoney" runat="server" /></td><td><asp:Literal ID="litttScore" runat="server" /></td></tr></table>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
