<%@ Page Language="C#" AutoEventWireup="true" Inherits="page" %>
