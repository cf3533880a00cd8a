<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipMemo" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>会员须知</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3>使用说明</h3><asp:Literal ID="litUse" runat="server" /><h3>积分说明</h3><asp:Literal ID="litCount" runat="server" />
<h3>门店说明</h3><asp:Literal ID="litIntro" runat="server" />
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
