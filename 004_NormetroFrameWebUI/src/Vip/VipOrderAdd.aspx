<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipOrderAdd" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>预约</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %></h3><p><%= Remark %></p>
<input id="vipname" value="<%= VipName %>"> <input id="mobil" value="<%= Mobil %>"> <input id="billdate" type="date"> <select id="storeid"><%= Stores %></select>
<input id="remark" placeholder="留言">
<button type="button" onclick="vipPost('VipOrderAdd', {MasterId: '<%= MasterId %>', vipname: val('vipname'), mobil: val('mobil'), billdate: val('billdate'), storeid: val('storeid'), remark: val('remark')}, function () { location.href = 'VipOrder.aspx?IsUse=1'; })">预约</button>
</form></body></html>
