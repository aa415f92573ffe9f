/*
 * Fetches report files for a date range and turns them into parsed DocumentManager objects. A
 * settings string is deserialized into server settings, which create a manager that connects,
 * requests only the camt_053_001Manager and camt_054_001Manager document types, and returns
 * downloaded files. Each file is split into XML documents, each document is parsed, and any
 * document whose format isn't recognized is skipped. The connection is closed in finally whether
 * or not the download succeeded.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObbenixBCL;
using SelviRel;
using OBBENIX_ISO20022;

namespace Obbenix.Core.Application.Services.CamtReports.Reports
{
    public class ReportRetriever : IReportRetriever
    {
        private readonly ILogger<ReportRetriever> _logger;
        public ReportRetriever(ILogger<ReportRetriever> logger)
        {
            this._logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }
        
        /// <summary>
        /// Errors during connect, download or parsing are logged and passed on, so the caller never
        /// takes a failure for a partial or empty list. A failed disconnect in finally still
        /// throws.
        /// </summary>
        public async System.Threading.Tasks.Task<System.Collections.Generic.IEnumerable<OBBENIX_ISO20022.DocumentManager>> GetReports( string settings, DateTime dateFrom, DateTime dateUntil, System.Threading.CancellationToken cancellationToken)
        {
            // A string that doesn't deserialize to IBCServerSettings leaves setting null, so the
            // CreateManager call below throws; that exception is logged and rethrown like the
            // others.
            var setting = new CustomSerializer().Deserialize(settings) as IBCServerSettings;

            
            var docManagers = new List<DocumentManager>();
            // Starts as null so the finally block can tell whether a manager was ever created.
            IBCManager bc = null;

            try
            {
                _logger.LogInformation($"Try to download files ");
                _logger.LogInformation($"Create documents request between dates {dateFrom} - {dateUntil}");
                bc = setting.CreateManager();
                if (bc is null)
                {
                    throw new Exception("Manager is null");
                }

                if (!bc.Connect(setting, new PublicSettings()).CommandOK)
                {
                    throw new Exception("Connect failed");
                }
                var request = new BCRequest();
                request.DateFrom = dateFrom;
                request.DateUntil = dateUntil;
                // Only these two manager types are requested, so the server returns just those
                // document kinds.
                request.Managers.Add(typeof(camt_053_001Manager));
                request.Managers.Add(typeof(camt_054_001Manager));
                var documentRequest = await bc.GetFilesRequestAsync(request);
                foreach (var file in documentRequest.ResponseContent)
                {
                    _logger.LogInformation($"Try to split xml documents");
                    // One downloaded file can hold several XML documents, so each split part is
                    // parsed on its own.
                    var xmlDocuments = XmlSplitterHelper.SplitXml(file.Content);
                    _logger.LogInformation($"There {xmlDocuments.Length} xml documents found");

                    foreach (var document in xmlDocuments)
                    {
                        _logger.LogTrace($"try to parse {document}");
                        // A null manager means the document's format wasn't recognized; it is
                        // skipped, not treated as an error.
                        var manager = XmlDocumentManager.CreateXmlDocumentManager(document);
                        if (manager is null)
                        {
                            _logger.LogInformation($"Unknown format. File skipped");
                        }
                        else
                        {
                            docManagers.Add(manager);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "ReportRetriever.GetReports");
                throw;
            }
            finally
            {
                // Disconnect is only tried when a manager exists and is still connected, so a
                // failure before or during Connect doesn't cause a second error here.
                if (bc != null && bc.IsConnected)
                {
                    if (!bc.Disconnect().CommandOK)
                    {
                        throw new Exception("Disconnect failed");
                    }
                }
            }

            // Empty when no files came back or no document could be parsed.
            return docManagers.AsEnumerable();

            
        }
    }
}
