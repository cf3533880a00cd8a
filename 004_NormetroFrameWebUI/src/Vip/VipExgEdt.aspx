<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipExgEdt" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>我的兑换</title><script src="vip.js"></script></head>
<body><form runat="server">
<h3><%= ItemName %></h3><div <%= Hidden %>><%= RemarkTag %> <textarea id="remark"><%= Remark %></textarea>
<button type="button" onclick="vipPost('VipExgEdt', {OrdId: '<%= OrdId %>', Remark: val('remark'), RemarkTag: '<%= RemarkTag %>'}, function () { alert('已保存'); })">保存</button>
<button type="button" <%= Hidden2 %> onclick="vipPost('VipExgDel', {OrdId: '<%= OrdId %>'}, function () { location.href = 'VipExg.aspx?IsUse=1'; })">删除</button></div>
</form></body></html>
