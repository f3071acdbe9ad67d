<%@ Page Language="C#" AutoEventWireup="true" Inherits="IS_Upload" %>
