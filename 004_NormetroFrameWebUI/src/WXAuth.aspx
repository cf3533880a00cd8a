<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.WXAuth" %>
<!DOCTYPE html>
<html><head><meta charset="utf-8"><meta name="viewport" content="width=device-width"><title>微信登录</title></head>
<body><%= ErrMsg %></body></html>
