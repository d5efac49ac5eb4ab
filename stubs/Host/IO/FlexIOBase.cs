// Stand-in for the host application's file helpers.
using System;
using System.IO;

namespace QUADATO.Harness.IO
{
    public static class FlexIOBase
    {
        public static string GetFileNameWithoutExt(string path) => Path.GetFileNameWithoutExtension(path);

        // Returns whether the file is gone afterwards; with silent set, a failure gives false instead of throwing.
        public static bool DeleteFile(string path, bool silent)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
                return true;
            }
            catch (Exception) when (silent)
            {
                return false;
            }
        }
    }
}
