<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.VipExgCashAdd" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>积分转储值</title><script src="vip.js"></script></head>
<body><form runat="server">
<a href="VipExgCash.aspx?IsUse=<%= iu %>">返回</a><h3><%= ItemName %></h3><p><%= VipName %> <%= Mobil %> 可用积分 <%= TotalCredit %>，<%= Scale %> 积分 = 1 元</p>
<input id="zhjf" type="number" placeholder="转换积分">
<button type="button" onclick="vipPost('VipExgCashAdd', {p_MasterId: '<%= MasterId %>', p_VipId: '<%= VipID %>', p_MinCnt: '<%= TotalCredit %>', p_zhjf: val('zhjf'), p_dhjf: (val('zhjf') / <%= Scale %>).toFixed(2)}, function () { location.href = 'VipExgCash.aspx?IsUse=1'; })">转换</button>
</form></body></html>
