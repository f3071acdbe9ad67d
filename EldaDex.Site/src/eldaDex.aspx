<%@ Page Language="C#" AutoEventWireup="true" Inherits="eldaDex" %>
