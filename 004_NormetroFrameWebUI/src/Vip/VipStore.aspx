<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipStore" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>附近门店</title><script src="vip.js"></script></head>
<body><form runat="server">
<asp:Literal ID="litStores" runat="server" />
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
