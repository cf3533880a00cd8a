<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipGift" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>优惠券</title><script src="vip.js"></script></head>
<body><form runat="server">
<p><a href="VipGift.aspx?IsUse=0" <%= pbold0 %>>领取</a> <a href="VipGift.aspx?IsUse=1" <%= pbold1 %>>未使用</a> <a href="VipGift.aspx?IsUse=2" <%= pbold2 %>>已使用</a></p>
<asp:Literal ID="litGifts" runat="server" />
<script>function gourl() { location.href = 'VipGift.aspx?IsUse=1'; }</script>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
