<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipLink" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>关联会员卡</title><script src="vip.js"></script></head>
<body><form runat="server">
<asp:Literal ID="litVips" runat="server" />
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
