<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdEdit" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title>订货</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<table><tr><td valign="top"><f:Label ID="lbImage" runat="server" /></td><td valign="top">
  <f:Label ID="lbStyleName" runat="server" /><br />序号：<f:Label ID="lbNo" runat="server" /> 款号：<f:Label ID="lbStyle" runat="server" /><br />
  订货价：<f:Label ID="lbFPrice" runat="server" /> 吊牌价：<f:Label ID="lbDPrice" runat="server" /> <f:Label ID="lbType" runat="server" /><br />
  <f:Label ID="lbData" runat="server" /><br />本款数量：<f:Label ID="lbQty" runat="server" /> 金额：<f:Label ID="lbAmt" runat="server" />
  <div><f:Button ID="btSave" runat="server" Text="保存" OnClick="btSave_Click" />
    <f:Button ID="btFavor" runat="server" Text="收藏" OnClick="btFavor_Click" />
    <f:Button ID="btUnFavor" runat="server" Text="取消收藏" OnClick="btFavor_Click" />
    <f:Button ID="btClear" runat="server" Text="清空" ConfirmText="是否清空本款订货？" OnClick="btClear_Click" />
    <f:Button ID="btCancel" runat="server" Text="关闭" />
    <f:ToolbarText ID="lbMsg" runat="server" /></div>
  <f:Panel ID="plGrid" runat="server">
    <f:Grid ID="grid1" runat="server" DataKeyNames="ClrId" />
    <f:Grid ID="grid2" runat="server" DataKeyNames="ClrId" />
  </f:Panel>
  <f:DropDownList ID="ddlRatio" runat="server" Label="配比" />
  <f:Panel ID="plOften" runat="server">
    <f:Button ID="btOften1" runat="server" Hidden="true" OnClick="btOften_Click" />
    <f:Button ID="btOften2" runat="server" Hidden="true" OnClick="btOften_Click" />
    <f:Button ID="btOften3" runat="server" Hidden="true" OnClick="btOften_Click" />
    <f:Button ID="btOften4" runat="server" Hidden="true" OnClick="btOften_Click" />
    <f:Button ID="btOften5" runat="server" Hidden="true" OnClick="btOften_Click" />
    <f:Button ID="btOften6" runat="server" Hidden="true" OnClick="btOften_Click" />
  </f:Panel>
  <div><f:Button ID="btNum_1" runat="server" Text="1" OnClick="btNum_Click" /><f:Button ID="btNum_2" runat="server" Text="2" OnClick="btNum_Click" /><f:Button ID="btNum_3" runat="server" Text="3" OnClick="btNum_Click" /><br />
    <f:Button ID="btNum_4" runat="server" Text="4" OnClick="btNum_Click" /><f:Button ID="btNum_5" runat="server" Text="5" OnClick="btNum_Click" /><f:Button ID="btNum_6" runat="server" Text="6" OnClick="btNum_Click" /><br />
    <f:Button ID="btNum_7" runat="server" Text="7" OnClick="btNum_Click" /><f:Button ID="btNum_8" runat="server" Text="8" OnClick="btNum_Click" /><f:Button ID="btNum_9" runat="server" Text="9" OnClick="btNum_Click" /><br />
    <f:Button ID="btNum_Zero" runat="server" Text="清" OnClick="btNum_Click" /><f:Button ID="btNum_0" runat="server" Text="0" OnClick="btNum_Click" /><f:Button ID="btNum_Back" runat="server" Text="←" OnClick="btNum_Click" /></div>
  <f:HiddenField ID="txChange" runat="server" />
</td></tr></table>
</form>
</body>
</html>
