/*
 * Serves the server side of a chunked upload from a Silverlight client in a SharePoint list
 * context. A marked request either lists a folder's finished files or appends one base64 chunk to
 * a ".tmp" file, which is copied to its real name when the client flags the end. Both paths are
 * checked against the upload folders set on the current list's fields, and replies are plain text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml.Serialization;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;

public class UploadHandler : Page
{
    protected void Page_Load(object sender, EventArgs e)
    {
        // Other requests go on to normal page processing. For marked requests, an action other
        // than getFiles gives an empty reply.
        if (HttpContext.Current.Request.ContentType == "text/SilverlightUpload")
        {
            if (HttpContext.Current.Request.QueryString["action"] != null)
            {
                var action = HttpContext.Current.Request.QueryString["action"];
                if (action == "getFiles")
                    GetFiles();
            }
            else
            {
                UploadFile();
            }
            Response.Flush();
            Response.End();
        }
    }

    private void GetFiles()
    {
        string returnString = string.Empty;
        string path = HttpContext.Current.Request.QueryString["path"];
        if (!IsInUploadFolder(path)) throw new UnauthorizedAccessException("The path is outside the upload folders.");
        // Entries are full paths joined by commas, and partial uploads still named .tmp are left
        // out. An empty folder gives an empty reply.
        foreach (string file in Directory.GetFiles(path))
        {
            if (!file.EndsWith(".tmp"))
            {
                if (returnString.Length == 0)
                    returnString += file;
                else
                    returnString += "," + file;
            }
        }

        Response.Write(returnString);
    }

    private void UploadFile()
    {
        string parameters = string.Empty;
        string fileName = string.Empty;
        string content = string.Empty;
        string offset = string.Empty;
        string isEof = string.Empty;
        string overwrite = string.Empty;

        try
        {
            // Read the input stream into Http Content object.
            using (var inputStream = HttpContext.Current.Request.InputStream)
            {
                // The whole body is read at once as fileName, data, offset, isEof and overwrite
                // pairs, with data in base64.
                var streamBytes = new BinaryReader(inputStream).ReadBytes((int)inputStream.Length);
                parameters = System.Text.Encoding.UTF8.GetString(streamBytes);
            }

            // Read out the parameters in get format.
            var parametersDictionary = this.ParseParameters(parameters);

            foreach (var parameter in parametersDictionary)
            {
                var paramName = parameter.Key;
                var paramValue = parameter.Value;
                switch (paramName)
                {
                    case "fileName":
                        fileName = paramValue;
                        break;
                    case "data":
                        content = paramValue;
                        break;
                    case "offset":
                        offset = paramValue;
                        break;
                    case "isEof":
                        isEof = paramValue;
                        break;
                    case "overwrite":
                        overwrite = paramValue;
                        break;
                }
            }

            // A missing or non-numeric offset throws here and is reported as success=false.
            int intOffset = int.Parse(offset);

            // Write the content to file.
            fileName = fileName + ".tmp";
            if (!IsInUploadFolder(fileName)) throw new UnauthorizedAccessException("The file is outside the upload folders.");
            if (!Directory.Exists(Path.GetDirectoryName(fileName)))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            }

            var fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write);
            using (fileStream)
            {
                // Append mode puts every write at the end. A chunk is written only while the
                // partial file is no longer than the offset. For example, with 1000 bytes on disk
                // and offset 500 with overwrite off, nothing is written and nextOffset is 1000, so
                // the client resumes there.
                if (fileStream.Length <= intOffset)
                {
                    var bytes = Convert.FromBase64String(content);
                    fileStream.Write(bytes, 0, bytes.Length);
                    fileStream.Flush();
                }
                else
                {
                    // Only a restart at offset 0 with overwrite set discards the partial file and
                    // starts it again with this chunk.
                    if ((overwrite == "true") && intOffset == 0)
                    {
                        var bytes = Convert.FromBase64String(content);
                        fileStream.Close();
                        System.IO.File.Delete(fileName);
                        fileStream = new FileStream(fileName, FileMode.Append, FileAccess.Write);
                        fileStream.Write(bytes, 0, bytes.Length);
                        fileStream.Flush();
                    }
                }
                // nextOffset is the file length after this request, e.g. 1000 bytes plus a
                // 500-byte chunk gives 1500.
                intOffset = (int)fileStream.Length;
                fileStream.Close();
            }

            if (isEof == "true")
            {
                // If the target without .tmp exists and overwrite is not "true", Copy throws and
                // the partial file is kept.
                System.IO.File.Copy(fileName, fileName.Substring(0, fileName.Length - ".tmp".Length), overwrite == "true");
                System.IO.File.Delete(fileName);
            }

            // Set back data to silverlight client.
            Response.Write("success=true&nextOffset=" + intOffset);
        }
        catch (Exception ex)
        {
            // Encoding the message keeps it from breaking the key=value reply.
            Response.Write("success=false&error=" + HttpUtility.UrlEncodeUnicode(ex.Message));
        }
    }

    /// <summary>
    /// True when the path lies inside the upload folder of one of the context's Upload Files columns.
    /// </summary>
    private static bool IsInUploadFolder(string path)
    {
        // Both paths are made absolute first, which resolves ".." segments before the prefix test.
        var fullPath = Path.GetFullPath(path);
        foreach (SPField field in SPContext.Current.List.Fields)
        {
            var folder = field.GetCustomProperty("Upload Location URI") as string;
            if (string.IsNullOrEmpty(folder)) continue;
            folder = Path.GetFullPath(folder);
            if (!folder.EndsWith(Path.DirectorySeparatorChar.ToString())) folder += Path.DirectorySeparatorChar;
            if (fullPath.StartsWith(folder, StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Each pair is split at its first '=', so base64 padding stays in the value. A pair without
    /// '=' throws ArgumentOutOfRangeException, and a repeated name throws ArgumentException.
    /// </summary>
    private Dictionary<string, string> ParseParameters(string parameters)
    {
        Dictionary<string, string> dictionary = new Dictionary<string, string>();
        var parametersArray = parameters.Split('&');
        foreach (string parameter in parametersArray)
        {
            string param = parameter.Substring(0, parameter.IndexOf('='));
            string value = parameter.Substring(parameter.IndexOf('=') + 1);

            dictionary.Add(param, value);
        }
        return dictionary;
    }
}
