/*
 * Resolves a file by first returning fileName itself if it exists. Otherwise it returns the first
 * file with the same name anywhere under scenePath. It returns null when neither search succeeds,
 * and errors from either search are swallowed.
 */
using System.IO;

namespace MivoVo
{
    public class ResourceLocator
    {
        public virtual string FindFile(string fileName, string scenePath = null)
        {
            try
            {
                if (System.IO.File.Exists(fileName))
                    return fileName;
            }
            catch
            {
            }

            try
            {
                string[] subFiles = System.IO.Directory.GetFiles(scenePath, System.IO.Path.GetFileName(fileName), SearchOption.AllDirectories);
                if (subFiles.Length > 0)
                    return subFiles[0];
            }
            catch
            {
            }

            return null;
        }
    }
}
