<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipInfo" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>个人资料</title><script src="vip.js"></script></head>
<body><form runat="server">
<input id="vipname" value="<%= VipName %>"> <input id="birthday" type="date" value="<%= Birthday %>">
<label><input type="radio" name="sex" value="1" <%= Sex1 %>>男</label> <label><input type="radio" name="sex" value="2" <%= Sex2 %>>女</label>
<input id="address" value="<%= Address %>"> <input id="cardno" value="<%= CardNo %>">
<button type="button" onclick="vipPost('VipChagneInfo', {vipid: '<%= VipId %>', vipname: val('vipname'), birthday: val('birthday'), sex: (document.querySelector('[name=sex]:checked') || {}).value || '', address: val('address'), cardno: val('cardno')}, function () { alert('保存成功'); })">保存</button>
<input id="origpass" type="password" placeholder="原密码"> <input id="destpass" type="password" placeholder="新密码">
<button type="button" onclick="vipPost('VipChangePswd', {vipid: '<%= VipId %>', origpass: val('origpass'), destpass: val('destpass')}, function () { alert('密码已修改'); })">修改密码</button>
</form></body></html>
