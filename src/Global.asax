<%@ Application Inherits="Dorrabex.QMagic.WebTerminal.MvcApplication" Language="C#" %>
