<%@ Page Language="C#" AutoEventWireup="true" Inherits="process" %>
