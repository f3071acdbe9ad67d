<%@ Page Language="C#" AutoEventWireup="true" Inherits="install" %>
