<%@ WebService Language="C#" Class="Normetro.Frame.WebUI.WSTest" %>
