<%@ Page Language="C#" Inherits="UploadHandler" %>
