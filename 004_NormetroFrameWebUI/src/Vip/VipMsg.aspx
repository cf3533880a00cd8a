<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipMsg" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>我的消息</title><script src="vip.js"></script></head>
<body><form runat="server">
<asp:Literal ID="litMsgs" runat="server" />
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
