<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdIndex" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>订货会</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<div><f:Label ID="lbMsg" runat="server" />
  <f:Button ID="btChange" runat="server" Text="修改密码" />
  <f:Button ID="btLogout" runat="server" Text="退出" OnClick="btLogout_Click" /></div>
<f:Label ID="lbData" runat="server" />
<f:Window ID="WinChange" runat="server" Title="修改密码" Hidden="true" EnableIFrame="true" Width="420" Height="260" />
</form>
</body>
</html>
