/*
 * HTTP response that deletes its backing file when it is disposed; with deleteDir set, the file's
 * whole parent folder is removed recursively instead.
 */
using System.Net.Http;
using System.IO;

namespace IxvaLia.Classes
{
    public class FileHttpResponseMessage : HttpResponseMessage
    {
        private string filePath;
        private bool deleteDir;

        public FileHttpResponseMessage(string filePath, bool deleteDir)
        {
            this.filePath = filePath;
            this.deleteDir = deleteDir;
        }

        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing)
            {
                // Closes the content stream first, so the file is no longer held open when it is
                // deleted.
                Content.Dispose();
                if (deleteDir)
                    Directory.Delete(Directory.GetParent(filePath).FullName, true);
                else
                    File.Delete(filePath);
            }
        }
    }
}
