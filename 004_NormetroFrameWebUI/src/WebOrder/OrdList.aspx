<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdList" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>款式</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<f:Label ID="lbData" runat="server" />
<f:Window ID="WindowEdit" runat="server" Hidden="true" EnableIFrame="true" />
</form>
</body>
</html>
