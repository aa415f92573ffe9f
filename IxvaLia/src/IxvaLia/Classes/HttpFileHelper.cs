using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web;
using System.IO;
using System.Net.Http.Headers;
using ObbenixRest.Models;
using IxvaLia.ObbenixApi;

namespace IxvaLia.Classes
{
    public static class HttpFileHelper
    {
        /// <summary>
        /// Only the first multipart section with a file name is stored and handed to uploadHandler;
        /// form fields and any further sections are ignored.
        /// </summary>
        public static async Task<Document> UploadFile(this HttpContent httpContent, ObbenixServerManager manager, Func<string, Document> uploadHandler)
        {
            if (!httpContent.IsMimeMultipartContent())
            {
                throw new HttpResponseException(HttpStatusCode.UnsupportedMediaType);
            }

            var provider = new MultipartMemoryStreamProvider();
            await httpContent.ReadAsMultipartAsync(provider);

            // A fresh GUID subdirectory keeps concurrent uploads that share a file name from
            // overwriting each other.
            var dirName = Path.Combine(manager.GetTempDirectory(), Guid.NewGuid().ToString());
            try
            {
                Directory.CreateDirectory(dirName);

                foreach (var file in provider.Contents)
                {
                    if (file.Headers.ContentDisposition?.FileName == null)
                    {
                        continue;
                    }
                    // Path.GetFileName keeps only the last path segment of the client's name, so
                    // it cannot point outside dirName; the quotes are stripped first.
                    var filename = Path.GetFileName(file.Headers.ContentDisposition.FileName.Trim(new char[] { '"' }));
                    var filePath = Path.Combine(dirName, filename);

                    using (Stream fs = File.Create(filePath))
                    {
                        await file.CopyToAsync(fs);
                    }

                    // Returning inside the loop still runs the finally, so the temp directory is
                    // removed after the handler finishes.
                    return uploadHandler(filePath);
                }

                return null;
            }
            finally
            {
                // Cleanup failures are swallowed so they cannot hide the handler's result or
                // exception.
                try
                {
                    Directory.Delete(dirName, true);
                }
                catch { }
            }
        }

        /// <summary>
        /// Downloads given document from server.
        /// </summary>
        /// <param name="manager">The currently active <see cref="ObbenixServerManager"/></param>
        /// <param name="id">The Id of the document.</param>
        /// <param name="errorMessage">(optional) will be sent as actual body content if NotFound is returned.</param>
        /// <returns>Either a <see cref="HttpStatusCode.OK"/> response with the document as attachment, or <see cref="HttpStatusCode.NotFound"/>.</returns>
        public static HttpResponseMessage DownloadDocument(ObbenixServerManager manager, Guid id, string errorMessage, HttpRequestMessage request)
        {
            var filePath = manager.DownloadDocument(id);
            if (filePath == null)
            {
                return new HttpResponseMessage(HttpStatusCode.NotFound)
                {
                    Content = new StringContent(errorMessage),
                    RequestMessage = request,
                    StatusCode = HttpStatusCode.NotFound,
                };
            }

            // The stream stays open after return; FileHttpResponseMessage deletes the file once
            // the response is disposed.
            var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
            var response = new FileHttpResponseMessage(filePath, false)
            {
                StatusCode = HttpStatusCode.OK,
                Content = new StreamContent(stream),
            };
            var fileName = Path.GetFileName(filePath);
            // The content type is guessed from the file extension only.
            var mimeType = MimeMapping.GetMimeMapping(fileName);
            response.Content.Headers.ContentType = new MediaTypeHeaderValue(mimeType);
            response.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
            {
                FileName = Path.GetFileName(fileName),
            };

            return response;
        }
    }
}
