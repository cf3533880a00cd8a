<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipLogin" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>会员登录</title><script src="vip.js"></script></head>
<body><form runat="server">
<input id="mobil" placeholder="手机号"> <input id="vippswd" type="password" placeholder="密码">
<button type="button" onclick="vipPost('VipLogin', {cid: '<%= CID %>', mobil: val('mobil'), vippswd: val('vippswd')}, function () { location.href = 'VipIndex.aspx'; })">登录</button>
</form></body></html>
