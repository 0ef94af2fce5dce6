/*
 * Writes a 256-byte pattern to a scratch file on the SD card, reads it back, deletes it and
 * compares byte by byte, so any exception counts as failure.
 */
using System;
using System.IO;

namespace HWModules
{
    /// <summary>
    /// Checks that the SD card takes a file and gives it back unchanged.
    /// </summary>
    public static class FileSystemCheck
    {
        public static bool CheckSDCard()
        {
            string name = SDStorage.RootDirectory + "\\fscheck.tmp";
            byte[] pattern = new byte[256];
            // Each value 0..255 appears once, so a dropped or shifted byte shows as a mismatch.
            for (int i = 0; i < pattern.Length; i++) pattern[i] = (byte)i;
            try
            {
                using (FileStream fs = new FileStream(name, FileMode.Create))
                    fs.Write(pattern, 0, pattern.Length);
                byte[] back = File.ReadAllBytes(name);
                // Deleted before comparing, so a mismatch still removes the scratch file.
                File.Delete(name);
                if (back.Length != pattern.Length) return false;
                for (int i = 0; i < back.Length; i++)
                    if (back[i] != pattern[i]) return false;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
