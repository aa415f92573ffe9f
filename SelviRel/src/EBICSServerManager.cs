/*
 * Exchanges files with a bank over EBICS through one client, which Connect creates and the other
 * calls need. A download maps each requested document manager type to an order type, file format
 * and service parameters from the server settings. It then builds an order shaped for the
 * configured EBICS version, sends it, and unpacks the reply as plain XML or as ZIP entries. An
 * upload parses each file's XML to find its manager, which selects the same kinds of order data,
 * and sending stops at the first rejected file. The public settings given to Connect choose
 * message versions when auto-detection is on, and separate methods send the key setup orders HEV,
 * HPB, HIA and INI.
 */
using Renci.SshNet;
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading.Tasks;
using ObbenixBCL.EBICS;
using ObbenixBCL.EBICS.Messages;

namespace SelviRel
{
    public class EBICSServerManager : IBCManager
    {
        #region Properties
        /// <summary>
        /// Set only by Connect and null until then; the two file methods throw "Not connected"
        /// while it is null.
        /// </summary>
        private EBICSClient _ebicsClient;
        /// <summary>
        /// Reads back the settings the client was built with; yields null if they are not
        /// EBICSServerSettings.
        /// </summary>
        private EBICSServerSettings Settings => _ebicsClient.ServerSettings as EBICSServerSettings;
        /// <summary>
        /// Kept from Connect so that GetManagerVersion can pick message versions.
        /// </summary>
        private PublicSettings _publicSettings;
        #endregion
        #region Public properties
        /// <summary>
        /// True once Connect has run; Disconnect leaves the client in place, so this stays true
        /// afterwards.
        /// </summary>
        public bool IsConnected => _ebicsClient != null;
        #endregion
        #region Public interface
        /// <summary>
        /// Only builds the client and stores the settings; no traffic goes to the bank here, so
        /// success is reported unconditionally.
        /// </summary>
        public IBCResult Connect(IBCServerSettings settings, PublicSettings publicSettings)
        {
            _ebicsClient = new EBICSClient(settings as EBICSServerSettings, null);
            _publicSettings = publicSettings;
            return new BCResult { CommandOK = true };
        }

        /// <summary>
        /// Releases nothing and always reports success.
        /// </summary>
        public IBCResult Disconnect()
        {
            return new BCResult { CommandOK = true };
        }

        /// <summary>
        /// Does nothing; the client reference is left as it is.
        /// </summary>
        public void Dispose()
        {
        }

        /// <summary>
        /// Sends one download order for each manager type in request.Managers and appends what
        /// comes back to one shared response. A single order that throws or is rejected is logged
        /// and skipped, and the loop goes on with the next type, but an unsupported type throws
        /// ArgumentException and ends the whole call. CommandOK is reassigned for each order, so
        /// afterwards it holds the result of the last order that did not throw, and it stays false
        /// when no order was sent.
        /// </summary>
        public async Task<IBCResponse> GetFilesRequestAsync(IBCRequest request)
        {
            if (_ebicsClient == null)
                throw new Exception("Not connected");
            BCResponse response = new BCResponse();
            foreach (var m in request.Managers)
            {
                EbicsOrder downloadOrder;
                // Only camt.053, camt.054 and pain.002 can be downloaded; each takes its order
                // type and file format from the settings, e.g. camt.053 defaults to "Z53" and
                // "camt.053".
                if (m.Equals(typeof(OBBENIX_ISO20022.camt_053_001Manager)))
                    downloadOrder = GetDownloadOrder(Settings.camt53OrderType, request.DateFrom, request.DateUntil,
                        Settings.camt53FileFormat, GetServiceParams(typeof(OBBENIX_ISO20022.camt_053_001Manager)));
                else if (m.Equals(typeof(OBBENIX_ISO20022.camt_054_001Manager)))
                    downloadOrder = GetDownloadOrder(Settings.camt54OrderType, request.DateFrom, request.DateUntil,
                        Settings.camt54FileFormat, GetServiceParams(typeof(OBBENIX_ISO20022.camt_054_001Manager)));
                else if (m.Equals(typeof(OBBENIX_ISO20022.pain_002_001Manager)))
                    downloadOrder = GetDownloadOrder(Settings.pain002OrderType, request.DateFrom, request.DateUntil,
                        Settings.pain002FileFormat, GetServiceParams(typeof(OBBENIX_ISO20022.pain_002_001Manager)));
                else
                    throw new ArgumentException("Unsupported file format");

                EbicsResponse ebicsResponse;
                try
                {
                    ebicsResponse = await _ebicsClient.SendOrderAsync(downloadOrder, false);
                    // A missing return code counts as a failure.
                    response.CommandOK = ebicsResponse.ReturnCode != null && ebicsResponse.ReturnCode.OK;
                }
                catch (Exception ex)
                {
                    // The exception is logged and this manager skipped; CommandOK keeps whatever
                    // the previous order set.
                    LogError($"Request failed with exception {ex.Message}");
                    continue;
                }

                if (!response.CommandOK)
                {
                    // ReturnCode may be null here, because a null code also leads to this branch;
                    // hence the null-conditional access.
                    LogInfo($"Request failed {ebicsResponse.ReturnCode?.Text}");
                    continue;
                }

                // The ID of the first request file, if there is one, is attached to every unzipped
                // entry; plain XML and fallback content get no ID.
                string fileID = String.Empty;
                if (request.RequestContent != null && request.RequestContent.Count > 0)
                    fileID = request.RequestContent[0].ID;
                // Only committed download replies that carry data are read; otherwise nothing is
                // added for this order, even when CommandOK is true.
                if (!downloadOrder.IsUpload && ebicsResponse.Commited && ebicsResponse.ResponseData != null)
                {
                    // Checks the first five characters: a reply starting with "<?xml", in any
                    // letter case, is kept as one XML document, and anything else is treated as a
                    // ZIP archive.
                    if (StringComparer.OrdinalIgnoreCase.Compare(ebicsResponse.ResponseData.GetString(0, 5), "<?xml") == 0)
                        response.ResponseContent.Add(new BCContentFile { Content = ebicsResponse.ResponseData.GetString(0, -1) });
                    else
                    {
                        try
                        {
                            // Each ZIP entry becomes its own content file, read fully as text; an
                            // archive with three statements, for example, adds three files with
                            // the same ID.
                            using (var ms = new MemoryStream(ebicsResponse.ResponseData.Data))
                            {
                                LogInfo("Unzip data");
                                using (var zip = new ZipArchive(ms))
                                {
                                    foreach (var entry in zip.Entries)
                                    {
                                        using (var stream = entry.Open())
                                        using (var reader = new StreamReader(stream))
                                        {
                                            response.ResponseContent.Add(new BCContentFile { ID = fileID, Content = await reader.ReadToEndAsync() });
                                        }
                                    }
                                }
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            // When the data cannot be read as a ZIP archive, the error is logged
                            // and the data is stored as one text file instead; entries added
                            // before the failure stay in the list.
                            LogError(ex.Message);
                            response.ResponseContent.Add(new BCContentFile { Content = ebicsResponse.ResponseData.GetString(0, -1) });
                        }
                    }
                }
            }
            return response;
        }

        /// <summary>
        /// Maps an upload document to its order type; only pain.001 and pain.008 managers, or their
        /// subclasses, are accepted, and they are checked in that order.
        /// </summary>
        private string GetOrderType(OBBENIX_ISO20022.DocumentManager manager)
        {
            if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_001_001Manager>(manager))
                return Settings.pain001OrderType;
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_008_001Manager>(manager))
                return Settings.pain008OrderType;
            else
                throw new ArgumentException("Unsupported file format");
        }
        /// <summary>
        /// Same mapping as GetOrderType, but it returns the file format, which defaults to
        /// "pain.001" or "pain.008".
        /// </summary>
        private string GetFileFormat(OBBENIX_ISO20022.DocumentManager manager)
        {
            if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_001_001Manager>(manager))
                return Settings.pain001FileFormat;
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_008_001Manager>(manager))
                return Settings.pain008FileFormat;
            else
                throw new ArgumentException("Unsupported file format");
        }
        /// <summary>
        /// Picks the configured service parameters and auto-detect flag for a manager type;
        /// subclasses match their base type, and the first matching check wins.
        /// </summary>
        private ServiceParams GetServiceParams(Type managerType)
        {
            if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_001_001Manager>(managerType))
                return MergeSettings(Settings.Pain001ServiceParams, managerType, Settings.AutoDetectPain001Params);
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_008_001Manager>(managerType))
                return MergeSettings(Settings.Pain008ServiceParams, managerType, Settings.AutoDetectPain008Params);
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_002_001Manager>(managerType))
                return MergeSettings(Settings.Pain002ServiceParams, managerType, Settings.AutoDetectPain002Params);
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.camt_053_001Manager>(managerType))
                return MergeSettings(Settings.Camt053ServiceParams, managerType, Settings.AutoDetectCamt053Params);
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.camt_054_001Manager>(managerType))
                return MergeSettings(Settings.Camt054ServiceParams, managerType, Settings.AutoDetectCamt054Params);
            else
                throw new ArgumentException("Unsupported file format");
        }

        /// <summary>
        /// With auto-detection on, returns a new ServiceParams that copies every field except the
        /// version, which comes from GetManagerVersion; otherwise returns the configured object
        /// itself. Example: the default camt.053 params ("EOP", "CH", "", "camt.053", "04", "ZIP")
        /// become the same values with version "08" when CamtSettings is at CHV3_9 or later.
        /// </summary>
        private ServiceParams MergeSettings(ServiceParams sourceParams, Type managerType, bool autodetectParams)
        {
            if (autodetectParams)
            {
                var version = GetManagerVersion(managerType, _publicSettings);
                return new ServiceParams(
                    sourceParams.ServiceName,
                    sourceParams.Scope,
                    sourceParams.ServiceOption,
                    sourceParams.MsgName,
                    version,
                    sourceParams.Container
                    );
            }
            return sourceParams;
        }

        /// <summary>
        /// pain.001 is "09" from CHV3_9 on and "03" before it, and pain.008 is always "08".
        /// pain.002 is "10" or "03" depending on Pain001Settings, and camt.053 and camt.054 are
        /// "08" or "04" depending on CamtSettings.
        /// </summary>
        private string GetManagerVersion(Type managerType, PublicSettings publicSettings)
        {
            if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_001_001Manager>(managerType))
            {
                if (publicSettings.Pain001Settings.SpecificationVersion >= OBBENIX_ISO20022.SpecificationVersion.CHV3_9)
                    return "09";
                return "03";
            }
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_008_001Manager>(managerType))
                return "08";
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.pain_002_001Manager>(managerType))
            {
                if (publicSettings.Pain001Settings.SpecificationVersion >= OBBENIX_ISO20022.SpecificationVersion.CHV3_9)
                    return "10";
                return "03";
            }
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.camt_053_001Manager>(managerType))
            {
                if (publicSettings.CamtSettings.SpecificationVersion >= OBBENIX_ISO20022.SpecificationVersion.CHV3_9)
                    return "08";
                return "04";
            }
            else if (this.IsOfDocumentType<OBBENIX_ISO20022.camt_054_001Manager>(managerType))
            {
                if (publicSettings.CamtSettings.SpecificationVersion >= OBBENIX_ISO20022.SpecificationVersion.CHV3_9)
                    return "08";
                return "04";
            }
            else
                throw new ArgumentException("Unsupported file format");
        }

        /// <summary>
        /// Sends each request file as its own upload order, in list order, and returns at the first
        /// file whose return code is not OK, so later files are not sent. CommandOK is true only
        /// when every file went through, and it stays false for an empty list. Exceptions from
        /// parsing or sending are not caught.
        /// </summary>
        public async Task<IBCResponse> SendFilesRequestAsync(IBCRequest request)
        {
            if (_ebicsClient == null)
                throw new Exception("Not connected");
            BCResponse response = new BCResponse();
            foreach (var file in request.RequestContent)
            {
                EbicsOrder uploadOrder = null;
                // Parsing the XML decides the order type, format and parameters; unrecognised
                // content throws ArgumentException before anything is sent.
                var manager = this.GetManager(file.Content);
                uploadOrder = GetUploadOrder(GetOrderType(manager),
                    GetFileFormat(manager), GetServiceParams(manager.GetType()), file.Content);
                if ((await _ebicsClient.SendOrderAsync(uploadOrder, true)).ReturnCode.OK)
                    response.CommandOK = true;
                else
                {
                    response.CommandOK = false;
                    return response;
                }
            }
            return response;
        }

        #endregion
        #region HIA INI Methods
        /// <summary>
        /// Asks the server which EBICS versions it supports; like the other key setup calls, it
        /// needs Connect to have run first.
        /// </summary>
        public Task<ebicsHEVResponse> GetHEVAsync()
        {
            return _ebicsClient.SendHEVAsync();
        }

        /// <summary>
        /// HPB, HIA and INI go through SendOrderAsync, so a rejected order faults the task instead
        /// of returning false.
        /// </summary>
        public Task<bool> SendHPBAsync()
        {
            return SendOrderAsync(new EbicsOrderHPB(_ebicsClient.ServerSettings));
        }

        public Task<bool> SendHIAAsync()
        {
            return SendOrderAsync(new EbicsOrderHIA(_ebicsClient.ServerSettings));
        }

        public Task<bool> SendINIAsync()
        {
            return SendOrderAsync(new EbicsOrderINI(_ebicsClient.ServerSettings));
        }
        #endregion
        #region Protected members
        /// <summary>
        /// Builds one of three order shapes. "FDL", in any letter case, gives a file download that
        /// needs both dates and the file format. Below Version_25 the order type is sent as given,
        /// with a date range only when both dates exist. From Version_25 on, a BTD order carries
        /// the service parameters instead of the order type.
        /// </summary>
        public EbicsOrder GetDownloadOrder(string orderType, DateTime? dateFrom, DateTime? dateUntil, string fileFormat, ServiceParams serviceParams)
        {
            if (orderType.ToUpper() == "FDL")
            {
                if (!dateFrom.HasValue)
                    throw new ArgumentNullException($"{nameof(dateFrom)}");
                if (!dateUntil.HasValue)
                    throw new ArgumentNullException($"{nameof(dateUntil)}");
                return new EbicsOrderFDL(Settings, dateFrom.Value, dateUntil.Value, fileFormat);
            }
            else if (Settings.Version < EBICSVersions.Version_25)
            {
                // Dates must come both or neither: e.g. dateFrom set with dateUntil null throws
                // ArgumentNullException naming dateUntil.
                if (dateFrom.HasValue == false && dateUntil.HasValue)
                    throw new ArgumentNullException($"{nameof(dateFrom)}");
                if (!dateUntil.HasValue && dateFrom.HasValue)
                    throw new ArgumentNullException($"{nameof(dateUntil)}");
                if (dateUntil.HasValue && dateFrom.HasValue)
                    return new EbicsDownloadOrder(orderType,
                        Settings,
                        new EbicsStandartParameters(dateFrom.Value, dateUntil.Value));
                else
                    return new EbicsDownloadOrder(orderType,
                        Settings,
                        new EbicsStandartParameters());
            }
            else
            {
                // In this branch a single date is ignored, and the order goes out without a range.
                if (dateUntil.HasValue && dateFrom.HasValue)
                    return new EbicsOrderBTD(Settings, new BTDOrderParameters(serviceParams, dateFrom.Value, dateUntil.Value));
                else
                    return new EbicsOrderBTD(Settings, new BTDOrderParameters(serviceParams));
            }
        }

        /// <summary>
        /// Mirrors GetDownloadOrder for uploads: "FUL" in any letter case gives a file upload with
        /// the file format. Below Version_25 the order type is used with generic parameters, and
        /// from Version_25 on a BTU order uses the service parameters instead.
        /// </summary>
        public EbicsOrder GetUploadOrder(string orderType, string fileFormat, ServiceParams serviceParams, string data)
        {
            EbicsOrder order;

            if (orderType.ToUpper() == "FUL")
                order = new EbicsOrderFUL(Settings, fileFormat);
            else if (Settings.Version < EBICSVersions.Version_25)
                order = new EbicsUploadOrder(orderType, Settings, new EbicsGenericParameters());
            else
                order = new EbicsOrderBTU(Settings, new BTUOrderParameters(serviceParams));

            // Whichever shape was chosen, the file text is attached as UTF-8 data.
            order.OrderData = new EbicsData(data, Encoding.UTF8, true);
            return order;
        }

        /// <summary>
        /// Sends the order and passes its return code through CheckResult, so this returns true or
        /// throws.
        /// </summary>
        public async Task<bool> SendOrderAsync(EbicsOrder order)
        {
            EbicsResponse response = await _ebicsClient.SendOrderAsync(order, true);
            return CheckResult(response.ReturnCode);
        }

        /// <summary>
        /// Never returns false: a code that is not OK throws, with the bank's code and text on
        /// separate lines.
        /// </summary>
        public bool CheckResult(EbicsReturnCode returnCode)
        {
            if (returnCode.OK)
                return true;
            throw new Exception($"EBICS Error\n{returnCode.Code}\n{returnCode.Text}");
        }
        #endregion
        #region Log
        /// <summary>
        /// Both log helpers pass the message and any format arguments to the shared BCLogger.
        /// </summary>
        private void LogInfo(string message, params object[] args)
        {
            ObbenixBCL.BCLogger.Logger.LogInfo(message, args);
        }
        private void LogError(string message, params object[] args)
        {
            ObbenixBCL.BCLogger.Logger.LogInfo(message, args);
        }
        #endregion
    }
}
