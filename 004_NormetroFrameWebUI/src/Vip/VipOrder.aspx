<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipOrder" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>预约服务</title><script src="vip.js"></script></head>
<body><form runat="server">
<p><a href="VipOrder.aspx?IsUse=0" <%= pbold0 %>>预约服务</a> <a href="VipOrder.aspx?IsUse=1" <%= pbold1 %>>我的预约</a> <a href="VipOrder.aspx?IsUse=2" <%= pbold2 %>>已结束</a></p>
<h3><%= ItemName %>（<%= ItemCount %>）</h3><ul><asp:Literal ID="litDetail" runat="server" /></ul>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
