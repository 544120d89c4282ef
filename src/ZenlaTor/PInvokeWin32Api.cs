using System.IO;

namespace ZenlaTor
{
    internal static class PInvokeWin32Api
    {
        /// <summary>
        /// Reads the text of an NTFS alternate data stream of a file
        /// </summary>
        /// <param name="filePath">path of the file</param>
        /// <param name="streamName">name of the alternate data stream</param>
        /// <returns>text of the stream, or an empty string when the file has no such stream</returns>
        internal static string ReadAlternateStream(string filePath, string streamName)
        {
            try
            {
                using (StreamReader reader = new StreamReader(new FileStream(filePath + ":" + streamName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    return reader.ReadToEnd();
                }
            }
            catch (FileNotFoundException)
            {
                return string.Empty;
            }
        }
    }
}
