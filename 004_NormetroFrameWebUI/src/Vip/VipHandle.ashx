<%@ WebHandler Language="C#" Class="Normetro.Frame.WebUI.VipHandle" %>
