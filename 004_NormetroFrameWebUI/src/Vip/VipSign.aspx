<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipSign" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>每日签到</title><script src="vip.js"></script></head>
<body><form runat="server">
<button type="button" onclick="vipPost('VipSignAdd', {}, function () { alert('签到成功'); })">签到</button>
<ul class="foot"><asp:Literal ID="litFoot" runat="server" /></ul>
</form></body></html>
