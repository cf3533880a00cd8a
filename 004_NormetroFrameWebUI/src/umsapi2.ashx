<%@ WebHandler Language="C#" Class="Normetro.Frame.WebUI.umsapi2" %>
