/*
 * Page that receives an uploaded image posted as the fileload field, checks its extension and
 * stores it under a timestamped name. It answers with a script that calls parent.filesucceed with
 * the file's address, or parent.filerror on any failure. The folder is the
 * Drasanix:Editor.FileSavePath setting plus a per-day subfolder from GetSaveFilePath, unless the
 * fileSavePath field holds a different path, which is then used with no subfolder. GetFileName and
 * GetSaveFilePath return an empty string instead of throwing.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

namespace Drasanix.Editor
{
    public class UploadFile : System.Web.UI.Page
    {
        protected string fileSavePath = "";
        HttpPostedFile fileupload;
        protected override void OnLoad(EventArgs e)
        {
            try
            {
                fileupload = Request.Files["fileload"];
                if (fileupload != null)
                {
                    // Lowercasing here means the extension pattern in IsImage only has to list
                    // lowercase forms.
                    string fileName = fileupload.FileName.ToLower();
                    if (IsImage(fileName))
                    {
                        string filePath = ConfigurationManager.AppSettings["Drasanix:Editor.FileSavePath"];
                        // The local fileSavePath shadows the field. The same condition decides
                        // whether a dated subfolder is added on the next line.
                        string fileSavePath = (this.fileSavePath == filePath || this.fileSavePath == "") ? filePath : this.fileSavePath;
                        string Path = (this.fileSavePath == filePath || this.fileSavePath == "") ? GetSaveFilePath(fileSavePath) : "";
                        string saveFileName = GetFileName(fileName);
                        DirectoryAction.CreateDirectory(HttpContext.Current.Server.MapPath(fileSavePath));
                        fileupload.SaveAs(HttpContext.Current.Server.MapPath(fileSavePath) + Path + saveFileName);
                        // Path and saveFileName each start with a backslash, so the file is saved
                        // as base, backslash, day folder, backslash, timestamped name. For the
                        // returned address, backslashes become forward slashes and doubled slashes
                        // are collapsed in a single pass.
                        string ResultPath = (fileSavePath + Path + saveFileName).Replace("\\", "/").Replace("//", "/");
                        ResultPath = "/Admin/Mail/viewfile.aspx?f=" + ResultPath;
                        Response.Write("<script type=\"text/javascript\">");
                        Response.Write("parent.filesucceed('" + ResultPath + "') ;");
                        Response.Write("</script>");
                    }
                    else
                    {
                        Response.Write("<script type=\"text/javascript\">");
                        Response.Write("parent.filerror();");
                        Response.Write("</script>");
                    }
                }
                else
                {
                    Response.Write("<script type=\"text/javascript\">");
                    Response.Write("parent.filerror();");
                    Response.Write("</script>");
                }
            }
            catch
            {
                Response.Write("<script type=\"text/javascript\">");
                Response.Write("parent.filerror();");
                Response.Write("</script>");
            }
        }
        string GetFileName(string fileName)
        {
            try
            {
                int index = fileName.LastIndexOf(".");
                string fileType = fileName.Substring(index, (fileName.Length - index));
                // The extension keeps its dot. The doubled escape in the format string produces
                // one literal backslash, followed by the year down to ten-thousandths of a second,
                // using a 12-hour hour.
                return DateTime.Now.ToString("\\\\yyyyMMddhhmmssffff") + fileType;
            }
            catch
            {
                return string.Empty;
            }
        }
        static string GetSaveFilePath(string Path)
        {
            try
            {
                string realPath = HttpContext.Current.Server.MapPath(Path);
                // This yields a backslash followed by the year, month and day. It is both created
                // under the mapped base folder and returned for use in the saved path.
                string newPath = DateTime.Now.ToString("\\\\yyyyMMdd");
                Drasanix.Editor.DirectoryAction.CreateDirectory(realPath + newPath);
                return newPath;
            }
            catch
            {
                return string.Empty;
            }
        }
        public static bool IsImage(string fileName)
        {
            String FileExtensionRegex = System.Configuration.ConfigurationManager.AppSettings["Drasanix:Editor.FileExtension"];
            FileExtensionRegex = FileExtensionRegex == null ? "gif|jpg|jpeg|png|bmp" : FileExtensionRegex;
            // The configured value is inserted as a regex alternation. With the default, photo.jpg
            // matches, but .jpg fails because at least one character must come before the dot.
            return System.Text.RegularExpressions.Regex.IsMatch(fileName, "^.+\\.(" + FileExtensionRegex + ")$");
        }
    }
}
