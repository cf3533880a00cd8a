<%@ WebService Language="C#" Class="Normetro.Frame.WebUI.MTOM" %>
