<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.ChangePswd" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>修改密码</title></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<f:TextBox ID="txUser" runat="server" Label="用户" /><br />
<f:TextBox ID="txPass" runat="server" Label="原密码" TextMode="Password" /><br />
<f:TextBox ID="txChange" runat="server" Label="新密码" TextMode="Password" /><br />
<f:TextBox ID="txConfirm" runat="server" Label="确认密码" TextMode="Password" /><br />
<f:Button ID="btSave" runat="server" Text="保存" OnClick="btSave_Click" />
<f:Button ID="btClose" runat="server" Text="关闭" />
</form>
</body>
</html>
