<%@ WebHandler Language="C#" Class="Normetro.Frame.WebUI.b2bapi" %>
