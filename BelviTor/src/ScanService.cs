/*
 * Serves one client session of the duplex scan contract. Each batch of files runs on the thread
 * pool, and each file's result and the end of the batch are reported through the client's
 * callback. Cancellation sources live in one dictionary: the empty key holds the session-wide
 * source that each batch reads, and a file path holds a source linked to it while that file is
 * scanned. A file that cannot be opened is copied by the client to a temporary path, over a
 * two-way callback on Windows or a one-way request answered by FileCopied elsewhere. The
 * constructor and Dispose bracket each instance with Utils.Begin and Utils.End.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Threading;
using System.Threading.Tasks;
using TordaVo.Core;
using TordaVo.Core.Adapters;
using TordaVo.Core.DTO;
using TordaVo.Core.Parsers;
using TordaVo.Converters;
using TordaVo.Extractors;
using TordaVo.Readers;

namespace BelviTor
{
    /// <summary>
    /// Calls on one instance may run concurrently, so shared state is kept in concurrent
    /// dictionaries or under locks.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class ScanService : IScanServiceContract, IDisposable
    {
        private IScanService _scanService;
        /// <summary>
        /// Taken once at construction from the context of the call being served, and used for every
        /// report in this session.
        /// </summary>
        private IScanServiceCallback _callback;
        /// <summary>
        /// Dispose sets this before its final Cancel, so no replacement source is stored and
        /// batches queued afterwards stop.
        /// </summary>
        private bool _disposing = false;
        ObbenixObjectSerializer _serializer = new ObbenixObjectSerializer();

        ConcurrentDictionary<string, CancellationTokenSource> _cancellationTokens = new ConcurrentDictionary<string, CancellationTokenSource>();

        public ScanService()
        {
            try
            {
                if (null != OperationContext.Current)
                {
                    _callback = OperationContext.Current.GetCallbackChannel<IScanServiceCallback>();
                }
                Logger.LogInfo();
                _scanService = new TordaVo.Core.ScanService(new PdfToImageFileConverter(),
                      new IExtractor[]
                      {
                            new QrBillExtractor(new QrBillParser(null)),
                            new PayslipExtractor(new PayslipParser())
                      },
                      new BitmapReader());

                // The session-wide source that every batch reads and that Cancel with no path
                // cancels.
                _cancellationTokens[string.Empty] = new CancellationTokenSource();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                // Called in finally so the count is raised even if setup throws, which keeps it
                // paired with the End call in Dispose.
                Utils.Begin();
            }
        }

        /// <summary>
        /// A null or empty path selects the session-wide source. Any other path selects that file's
        /// source, which is linked to the session source while the file is scanned.
        /// </summary>
        public void Cancel(string filePath = null)
        {
            try
            {
                if (string.IsNullOrEmpty(filePath))
                {
                    filePath = string.Empty;
                }

                // The cancelled source is disposed and, unless disposing, a fresh one replaces it,
                // so later scans of the same key are not born cancelled. The lock keeps a new batch
                // from reading the disposed source before its replacement is stored.
                lock (_cancellationTokens)
                {
                    if (_cancellationTokens.TryGetValue(filePath, out var cancellationTokenSource))
                    {
                        cancellationTokenSource.Cancel();
                        cancellationTokenSource.Dispose();
                    }
                    if (!_disposing)
                    {
                        _cancellationTokens[filePath] = new CancellationTokenSource();
                    }
                }
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
        }

        public void ScanFiles(string[] filePaths, ScanOptions[] options)
        {
            // Returns at once, and the batch runs on a pool thread. The client learns results only
            // through OnScan and OnScanFiles.
            ThreadPool.QueueUserWorkItem(_ =>
            {
                // Read once per batch: a batch started after Cancel() uses the replacement source,
                // not the cancelled one. A batch that starts after the session ended finds the
                // source disposed and is dropped.
                CancellationToken cancellationToken;
                lock (_cancellationTokens)
                {
                    if (_disposing)
                    {
                        return;
                    }
                    cancellationToken = _cancellationTokens[string.Empty].Token;
                }
                try
                {
                    Logger.LogInfo("Scan '{0}' files", filePaths?.Length ?? 0);

                    // A null or empty batch still reports completion, so the client is not left
                    // waiting.
                    if (filePaths is null || filePaths.Length == 0)
                    {
                        _callback.OnScanFiles();
                        return;
                    }

                    // Tracks files not yet reported. Under syncRoot, the report that empties the
                    // list sends OnScanFiles after its OnScan, and duplicate paths are removed one
                    // per report. A file skipped at the cancellation check is never removed, so a
                    // batch cancelled that way sends no OnScanFiles.
                    var files = new List<string>(filePaths);
                    var syncRoot = new object();

                    var parallelOptions = new ParallelOptions
                    {
                        CancellationToken = cancellationToken,
                    };

                    // The lambda is async void, so ForEach returns once each body reaches its
                    // first await. The reports and finally blocks run later on whichever thread
                    // resumes them.
                    Parallel.ForEach(filePaths, parallelOptions, async filePath =>
                    {
                        try
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                return;
                            }

                            var result = await ScanFile(filePath, options, cancellationToken);

                            Logger.LogInfo(result.Log);
                            Logger.LogInfo("Scan '{0}' completed. Result: {1}", filePath, result.Invoice?.Metadata?.MetaDataSource ?? "NULL");

                            string invoiceType = null;
                            string invoiceData = null;
                            if (result.Recognized)
                            {
                                // Only recognized results carry serialized invoice JSON and the
                                // invoice type name. Otherwise both are sent as null together with
                                // the log text.
                                invoiceData = _serializer.Serialize(result.Invoice);
                                invoiceType = result.Invoice.InvoiceType.ToString();
                            }

                            lock (syncRoot)
                            {
                                _callback.OnScan(filePath, invoiceData, invoiceType, result.Log);

                                files.Remove(filePath);
                                if (files.Count == 0)
                                {
                                    _callback.OnScanFiles();
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            HandleException(ex);
                        }
                        finally
                        {
                            // Once the file has been reported, the per-file source that ScanFile
                            // stored under this path is removed and disposed, if it is still
                            // there.
                            if (_cancellationTokens.TryRemove(filePath, out var cancellationTokenSource))
                            {
                                cancellationTokenSource.Dispose();
                            }
                        }

                    });
                }
                catch (Exception ex)
                {
                    // An exception after cancellation, such as the OperationCanceledException
                    // thrown by ForEach, is not logged.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        HandleException(ex);
                    }
                }
            }, null);
        }

        private async Task<ScanResult> ScanFile(string filePath, ScanOptions[] options, CancellationToken cancellationToken)
        {
            string tempFilePath = null;
            try
            {
                Logger.LogInfo("Scan '{0}'", filePath);
                if (cancellationToken.IsCancellationRequested)
                {
                    return new ScanResult(filePath, null, "Task cancelled");
                }

                // The source is linked to the batch token, so cancelling either the session or
                // this path stops the scan. TryAdd leaves an existing entry for the same path in
                // place.
                var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                _cancellationTokens.TryAdd(filePath, cancellationTokenSource);
                cancellationToken = cancellationTokenSource.Token;

                try
                {
                    // Readability is tested by opening the file and reading one byte. Any failure,
                    // including a missing file, switches to asking the client for a copy.
                    if (!File.Exists(filePath))
                    {
                        throw new Exception("File not found or access denied for belvitor: " + filePath);
                    }
                    // valid open
                    using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                    {
                        fs.ReadByte();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                    // Example: for a .pdf source the temp name is 32 hex digits followed by .pdf
                    // in the temp folder, so later steps still see the original extension.
                    tempFilePath = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + Path.GetExtension(filePath));

                    Logger.LogInfo("Copy '" + filePath + "' to '" + tempFilePath + "'");
                    var copied = ScanServiceHelper.IsWindows
                        ? _callback.OnFileCopyRequest(filePath, tempFilePath)
                        : await RequestFileCopy(filePath, tempFilePath, cancellationToken);
                    // When the client reports no copy, the original open error is rethrown and
                    // becomes this file's result message below.
                    if (!copied)
                    {
                        throw ex;
                    }
                    filePath = tempFilePath;
                }

                return await _scanService.Recognize(filePath, options, cancellationToken);
            }
            catch (Exception ex)
            {
                HandleException(ex);
                // Failures become an unrecognized result carrying the error message, so the batch
                // still reports this file.
                return new ScanResult(filePath, null, ex.Message);
            }
            finally
            {
                // The temporary copy is deleted whether recognition succeeded or failed.
                if (tempFilePath != null)
                {
                    try
                    {
                        System.IO.File.Delete(tempFilePath);
                    }
                    catch (Exception ex)
                    {
                        HandleException(ex);
                    }
                }
            }
        }

        /// <summary>
        /// Pending one-way copy requests, keyed by temporary path, which FileCopied uses to find
        /// the waiting task.
        /// </summary>
        ConcurrentDictionary<string, TaskCompletionSource<bool>> _copyRequests = new ConcurrentDictionary<string, TaskCompletionSource<bool>>();

        // The one-way form of OnFileCopyRequest: waits for FileCopied, a minute at most, as long
        // as a two-way callback would.
        private async Task<bool> RequestFileCopy(string filePath, string copyPath, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<bool>();
            _copyRequests[copyPath] = tcs;
            try
            {
                _callback.OnFileCopyRequestOneWay(filePath, copyPath);
                // Returns false if no answer arrives within a minute. If the token is cancelled,
                // the delay ends early and the next line throws instead of returning false.
                var answered = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromMinutes(1), cancellationToken)) == tcs.Task;
                cancellationToken.ThrowIfCancellationRequested();
                return answered && tcs.Task.Result;
            }
            finally
            {
                // The entry is removed in every case, so a late FileCopied finds nothing and is
                // ignored.
                _copyRequests.TryRemove(copyPath, out tcs);
            }
        }

        public void FileCopied(string copyPath, bool copied)
        {
            // A null path is looked up as empty, and answers for unknown or already removed paths
            // are dropped. TrySetResult ignores a second answer for the same request.
            if (_copyRequests.TryGetValue(copyPath ?? string.Empty, out var tcs))
            {
                tcs.TrySetResult(copied);
            }
        }

        private void HandleException(Exception ex)
        {
            // If logging fails, both messages are appended to a fixed file instead. A failure
            // there is swallowed, so this method never throws.
            try
            {
                Logger.LogException(ex);
            }
            catch (Exception logException)
            {
                try
                {
                    System.IO.File.AppendAllText(@"C:\TordaVo.log", "Exception: " + ex.Message + Environment.NewLine + "Exception2: " + logException.Message);
                }
                catch
                {
                }
            }
        }

        public void Dispose()
        {
            try
            {
                Logger.LogInfo();
                // Must be set before Cancel, so the session source is cancelled and disposed with
                // no replacement and queued batches stop.
                _disposing = true;
                Cancel();
            }
            catch (Exception ex)
            {
                HandleException(ex);
            }
            finally
            {
                try
                {
                    // Pairs with the Begin call in the constructor. For the last instance this may
                    // exit the process.
                    Utils.End();
                }
                catch
                {

                }
            }
        }
    }
}
