<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdBespeak" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>订单</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<div><f:Label ID="lbMsg" runat="server" />
  <f:Button ID="btInsert" runat="server" Text="新增订单" OnClick="btInsert_Click" />
  <f:Button ID="btPrev" runat="server" Text="上一页" OnClick="page_Click" />
  <f:DropDownList ID="ddlPage" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPage_SelectedIndexChanged" />
  <f:Button ID="btNext" runat="server" Text="下一页" OnClick="page_Click" />
  <f:Button ID="btChange" runat="server" Text="修改密码" OnClientClick="F.wnd('WinChange','../ChangePswd.aspx','修改密码');" />
  <f:Button ID="btLogout" runat="server" Text="返回" OnClick="btLogout_Click" /></div>
<f:Label ID="lbData" runat="server" />
<f:Window ID="WinChange" runat="server" Title="修改密码" Hidden="true" EnableIFrame="true" Width="420" Height="260" />
</form>
</body>
</html>
