<%@ Page Language="C#" Inherits="Drasanix.Editor.UploadFile" %>
