/*
 * Maps a file name to a MIME type using the Content Type value the Windows registry holds for its
 * extension, and falls back to application/unknown.
 */
using System.IO;
using Microsoft.Win32;

namespace CloudCom
{
    public static class MimeTypes
    {
        public static string FromFileName(string fileName)
        {
            string mimeType = "application/unknown";
            // Lowercased so that ".PDF" and ".pdf" look up the same key.
            string ext = (Path.GetExtension(fileName) ?? "").ToLower();
            using (var regKey = Registry.ClassesRoot.OpenSubKey(ext))
            {
                if (regKey != null && regKey.GetValue("Content Type") != null)
                {
                    mimeType = regKey.GetValue("Content Type").ToString();
                }
            }

            return mimeType;
        }
    }
}
