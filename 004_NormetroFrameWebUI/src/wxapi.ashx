<%@ WebHandler Language="C#" Class="Normetro.Frame.WebUI.wxapi" %>
