<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipExgCash" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>积分转储值</title><script src="vip.js"></script></head>
<body><form runat="server">
<p><a href="VipExgCash.aspx?IsUse=0" <%= pbold0 %>>积分转储值</a> <a href="VipExgCash.aspx?IsUse=1" <%= pbold1 %>>我的兑换</a></p>
<h3><%= ItemName %>（<%= ItemCount %>）</h3><ul><asp:Literal ID="litDetail" runat="server" /></ul>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
