<%@ Application Codebehind="Global.asax.cs" Inherits="DQR_API.WebApiApplication" Language="C#" %>
