<%@ Page Language="C#" AutoEventWireup="true" Inherits="jsapi" %>
