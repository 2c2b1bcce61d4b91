<%@ Page Language="C#" %>
<%@ Import Namespace="System.IO" %>
<script runat="server">
    void Page_Load(object sender, EventArgs e) {
        string folder = Path.GetFullPath(Server.MapPath(System.Configuration.ConfigurationManager.AppSettings["Drasanix:Editor.FileSavePath"]));
        string file = Path.GetFullPath(Server.MapPath(Request.QueryString["f"] ?? ""));
        if (!file.StartsWith(folder.TrimEnd('/', '\\') + Path.DirectorySeparatorChar) || !File.Exists(file)) {
            Response.StatusCode = 404;
            return;
        }
        Response.ContentType = MimeMapping.GetMimeMapping(file);
        Response.TransmitFile(file);
        Response.End();
    }
</script>
