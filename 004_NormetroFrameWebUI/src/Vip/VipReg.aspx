<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipReg" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>会员注册</title><script src="vip.js"></script></head>
<body><form runat="server">
<input id="vipname" value="<%= VipName %>" placeholder="姓名"> <input id="mobil" placeholder="手机号"> <input id="birthday" type="date">
<img src="GetCCode.aspx" onclick="this.src = 'GetCCode.aspx?' + Math.random()"> <input id="checkcode" placeholder="图片校验码">
<button type="button" onclick="vipPost('VipVCode', {cid: '<%= CID %>', openid: '<%= OpenId %>', mobil: val('mobil'), checkcode: val('checkcode')}, function () { alert('验证码已发送'); })">获取短信验证码</button>
<input id="vcode" placeholder="短信验证码">
<button type="button" onclick="vipPost('VipReg', {cid: '<%= CID %>', openid: '<%= OpenId %>', vipname: val('vipname'), mobil: val('mobil'), birthday: val('birthday'), vcode: val('vcode')}, function (r) { alert('注册成功，登录密码：' + r.vippswd); location.href = 'VipIndex.aspx'; })">注册</button>
</form></body></html>
