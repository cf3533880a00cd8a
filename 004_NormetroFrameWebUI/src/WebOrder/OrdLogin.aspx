<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdLogin" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>订货会登录</title></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<div style="width:360px;margin:80px auto">
  <h3>订货会登录</h3>
  <f:TextBox ID="txCid" runat="server" Label="公司ID" /><br />
  <f:TextBox ID="txUid" runat="server" Label="账号" /><br />
  <f:TextBox ID="txPwd" runat="server" Label="密码" TextMode="Password" /><br />
  <f:Button ID="btLogin" runat="server" Text="登录" OnClick="btLogin_Click" />
  <f:Label ID="lbMsg" runat="server" />
</div>
</form>
</body>
</html>
