<%@ Application Codebehind="Global.asax.cs" Inherits="GateKeeper.MvcApplication" Language="C#" %>
