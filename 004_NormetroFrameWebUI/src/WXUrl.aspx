<%@ Page Language="C#" AutoEventWireup="true" Inherits="Normetro.Frame.WebUI.WXUrl" %>
