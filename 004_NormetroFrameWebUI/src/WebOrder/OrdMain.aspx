<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdMain" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>订货</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<div><f:Label ID="lbMsg" runat="server" />
  <f:Button ID="btRefresh" runat="server" Text="刷新" OnClick="btRefresh_Click" />
  <f:Button ID="btChange" runat="server" Text="修改密码" />
  <f:Button ID="btLogout" runat="server" Text="返回" OnClick="btLogout_Click" /></div>
<f:TabStrip ID="tabStrip1" runat="server" AutoPostBack="true" OnTabIndexChanged="tabStrip1_TabIndexChanged">
  <f:Tab ID="tabAll" runat="server" Title="全部" EnableIFrame="true" />
  <f:Tab ID="tabMust" runat="server" Title="必订" EnableIFrame="true" />
  <f:Tab ID="tabMain" runat="server" Title="主推" EnableIFrame="true" />
  <f:Tab ID="tabStop" runat="server" Title="停订" EnableIFrame="true" />
  <f:Tab ID="tabFavor" runat="server" Title="收藏" EnableIFrame="true" />
  <f:Tab ID="tabDone" runat="server" Title="已订" EnableIFrame="true" />
  <f:Tab ID="tabUndo" runat="server" Title="未订" EnableIFrame="true" />
  <f:Tab ID="tabBespeak" runat="server" Title="订单" EnableIFrame="true" />
</f:TabStrip>
<f:Window ID="WinChange" runat="server" Title="修改密码" Hidden="true" EnableIFrame="true" Width="420" Height="260" />
</form>
</body>
</html>
