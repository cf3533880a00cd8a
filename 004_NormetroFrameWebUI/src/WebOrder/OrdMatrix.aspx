<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.OrdMatrix" %>
<!DOCTYPE html>
<html>
<head runat="server"><meta charset="utf-8" /><title id="PageTitle" runat="server">订单</title><script src="../default.js"></script></head>
<body>
<form id="form1" runat="server">
<f:PageManager ID="PageManager1" runat="server" />
<div><f:TextBox ID="txSearch" runat="server" Label="款号" />
  <f:CheckBox ID="ckAllSize" runat="server" Text="全尺码" />
  <f:Button ID="btSearch" runat="server" Text="查询" OnClick="btSearch_Click" />
  <f:Button ID="btPrev" runat="server" Text="上一页" OnClick="page_Click" />
  <f:DropDownList ID="ddlPage" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlPage_SelectedIndexChanged" />
  <f:Button ID="btNext" runat="server" Text="下一页" OnClick="page_Click" />
  <f:Button ID="btSubmit" runat="server" Text="提交" ConfirmText="确定提交该订单？" OnClick="btSubmit_Click" />
  <f:Button ID="btUnsubmit" runat="server" Text="取消提交" Hidden="true" OnClick="btSubmit_Click" />
  <f:Button ID="btDel" runat="server" Text="删除" ConfirmText="确定删除该订单？" OnClick="btDel_Click" />
  <f:Label ID="lbMsg" runat="server" />
  <f:HiddenField ID="hdSearch" runat="server" /><f:HiddenField ID="hdMasterId" runat="server" /></div>
<f:Label ID="lbData" runat="server" />
<f:Window ID="WindowEdit" runat="server" Hidden="true" EnableIFrame="true" OnClose="Window_Close" />
<f:Window ID="WinChange" runat="server" Hidden="true" EnableIFrame="true" />
</form>
</body>
</html>
