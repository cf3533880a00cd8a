<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipOrderEdt" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>我的预约</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %></h3><textarea id="remark"><%= Remark %></textarea>
<div <%= Hidden %>><span <%= Hidden2 %>><button type="button" onclick="vipPost('VipOrderEdt', {OrdId: '<%= OrdId %>', remark: val('remark')}, function () { alert('已保存'); })">保存</button>
<button type="button" onclick="vipPost('VipOrderDel', {OrdId: '<%= OrdId %>'}, function () { location.href = 'VipOrder.aspx?IsUse=1'; })">取消预约</button></span></div>
</form></body></html>
