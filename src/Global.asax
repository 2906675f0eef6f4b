<%@ Application Codebehind="Global.asax.cs" Inherits="TrainingManager.MvcApplication" Language="C#" %>
