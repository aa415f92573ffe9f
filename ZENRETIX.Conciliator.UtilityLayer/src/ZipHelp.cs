/*
 * Packs a list of files into one password-protected zip, and unpacks such a zip into a folder,
 * copying data through a buffer of the caller's chosen size. Zip and UnZip set the same fixed
 * password, so UnZip reads the archives Zip makes. Each entry is stored under its source file name
 * only, without folders. UnZip passes each entry name through GetEntryPath, which resolves it
 * against the destination folder and rejects any name that would land outside it.
 */
using ICSharpCode.SharpZipLib.Zip;
using System;
using System.Reflection;
using System.IO;

namespace ZENRETIX.Conciliator.UtilityLayer
{
    public class ZipHelp
    {
        /// <summary>
        /// Two source paths with the same file name give two entries with that name, and unzipping
        /// writes both to one path, the later one overwriting. A BufferSize of 0 makes every entry
        /// empty without error, and a negative size throws when the buffer is allocated.
        /// </summary>
        public static void Zip(string[] SrcFiles, string DstFile, int BufferSize)
        {
            try
            {
                FileStream input, output;
                ZipOutputStream stream;
                ZipEntry entry;
                byte[] buffer;
                int read;
                output = new FileStream(DstFile, FileMode.Create, FileAccess.Write);
                stream = new ZipOutputStream(output);
                // The password is set before the first PutNextEntry, so it applies to every entry.
                stream.Password = "Conciliator";
                buffer = new byte[BufferSize];
                foreach (string srcFile in SrcFiles)
                {
                    input = new FileStream(srcFile, FileMode.Open, FileAccess.Read);
                    entry = new ZipEntry(Path.GetFileName(srcFile));
                    stream.PutNextEntry(entry);
                    // The last pass writes a zero-length chunk once Read returns 0 at end of file,
                    // and that chunk adds nothing.
                    do
                    {
                        read = input.Read(buffer, 0, buffer.Length);
                        stream.Write(buffer, 0, read);
                    }
                    while (read > 0);
                    input.Close();
                }
                // Closing the ZipOutputStream finishes the archive by writing its central
                // directory; without this step the file is not a complete zip.
                stream.Close();
                output.Close();
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

        public static void UnZip(string SrcFile, string DstPath, int BufferSize)
        {
            try
            {
                FileStream input = new FileStream(SrcFile, FileMode.Open, FileAccess.Read);
                var zin = new ZipInputStream(input);
                zin.Password = "Conciliator";
                // GetNextEntry returns null after the last entry, so an archive with no entries
                // creates no files.
                ZipEntry entry = zin.GetNextEntry();
                FileStream output = null;
                while (entry != null)
                {
                    // An existing file at the path is overwritten. An entry name containing a
                    // subfolder needs that folder to exist already, because none is created.
                    output = new FileStream(GetEntryPath(DstPath, entry.Name), FileMode.Create, FileAccess.Write);
                    var buffer = new byte[BufferSize];
                    int read;
                    do
                    {
                        // zin.Read returns the current entry's decrypted bytes and returns 0 at
                        // the end of that entry, not at the end of the archive.
                        read = zin.Read(buffer, 0, buffer.Length);
                        output.Write(buffer, 0, read);
                    }
                    while (read > 0);
                    entry = zin.GetNextEntry();
                    output.Close();
                }
                zin.Close();
                input.Close();
            }
            catch (Exception ex)
            {
                string errorMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodInfo.GetCurrentMethod().DeclaringType.Name, MethodInfo.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errorMsg, ex);
            }
        }

        /// <summary>
        /// Adding a backslash before GetFullPath makes basePath end in a separator, so a sibling
        /// such as C:\out2\x does not pass a prefix test against C:\out. For example, dstPath
        /// C:\out with the entry ..\a.txt resolves to C:\a.txt and throws. The comparison ignores
        /// case, as Windows paths do.
        /// </summary>
        private static string GetEntryPath(string dstPath, string entryName)
        {
            string basePath = Path.GetFullPath(dstPath + "\\");
            string fullPath = Path.GetFullPath(dstPath + "\\" + entryName);
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException("Zip entry '" + entryName + "' is outside the destination folder.");
            }
            return fullPath;
        }
    }
}
