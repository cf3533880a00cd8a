<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.GetDoc" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>单据</title></head>
<body><asp:Literal ID="litMenu" runat="server" /></body></html>
