<%@ Application Language="C#" Inherits="Normetro.Frame.WebUI.Global" %>
