<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipIndex" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>会员卡 <%= mobile %></title><script src="vip.js"></script></head>
<body><form runat="server">
<div class="card" <%= Hidden %>><asp:Literal ID="litCardInfo" runat="server" /></div>
<asp:Literal ID="litHead" runat="server" />
<asp:Literal ID="litMenu" runat="server" />
<a id="aAddr" runat="server"><asp:Literal ID="litAddr" runat="server" /></a> <a id="aTel" runat="server"><asp:Literal ID="litTel" runat="server" /></a>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
