<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipExgAdd" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>兑换</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %></h3>
<input id="vipname" value="<%= VipName %>"> <input id="mobil" value="<%= Mobil %>"> <input id="address" value="<%= Address %>"> <input id="remark" placeholder="留言">
<button type="button" onclick="vipPost('VipExgAdd', {MasterId: '<%= MasterId %>', vipname: val('vipname'), mobil: val('mobil'), address: val('address'), remark: val('remark')}, function () { location.href = 'VipExg.aspx?IsUse=1'; })">兑换</button>
</form></body></html>
