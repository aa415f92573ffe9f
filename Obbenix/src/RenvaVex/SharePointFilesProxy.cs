/*
 * Carries out FilesProxy operations (upload, download, delete, rename with field update, search)
 * on a SharePoint document library through the client object model. Each public operation casts
 * its settings to SharePointLoginSettings and SharePointFilesProxySettings, gets a ClientContext
 * from CreateContext and, unless context caching is on, disposes it on exit. Items are located by
 * FindFile, which uses an ID field value directly or else builds a CAML query from the file name
 * or from the field-value filters. Load calls and property changes are only queued until
 * ExecuteQuery, so the order of those calls decides the round trips and when values become
 * readable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using TelbeNix;
using IxtaVik;
using Microsoft.SharePoint.Client;

namespace RenvaVex
{
    public partial class SharePointFilesProxy : FilesProxy
    {
        #region Public Fields

        /// <summary>
        /// When true, one ClientContext is reused by every operation and not disposed by them; the
        /// CacheConnection property reads and writes this same field.
        /// </summary>
        public bool _cacheContext = false;
        #endregion
        #region Private Fields

        /// <summary>
        /// Holds the most recently created context; it is only reused when _cacheContext is true.
        /// </summary>
        private ClientContext _clientContext;
        #endregion
        #region Public Constructors

        /// <summary>
        /// Defaults to no context caching, so each operation creates and disposes its own context.
        /// </summary>
        public SharePointFilesProxy()
            : this(false)
        {
        }

        /// <summary>
        /// Internal name of the column that FindFiles reads into ModifyDate.
        /// </summary>
        private string modifiedColumnName = "Modified";
        
        public SharePointFilesProxy(bool cacheContext)
            : base()
        {
            this._cacheContext = cacheContext;
        }
        #endregion
        #region Private Methods


        private ClientContext CreateContext(SharePointLoginSettings settings)
        {
            // With caching on, later calls get the first context back and ignore their own
            // settings, so server and credentials are fixed by the first call.
            if (_cacheContext && _clientContext != null)
                return _clientContext;

            _clientContext = new ClientContext(settings.Server);
            // Online credentials take only login and password; the network credential also takes
            // the domain.
            if (settings.IsOnlineCredentials)
                _clientContext.Credentials = new SharePointOnlineCredentials(settings.Login, TzIxtaVikHelper.ToSecureString(settings.Password));
            else
                _clientContext.Credentials = new NetworkCredential(settings.Login, TzIxtaVikHelper.ToSecureString(settings.Password), settings.Domain);
            return _clientContext;
        }

        /// <summary>
        /// Returns every matching item, or an empty list. An ID field value wins over everything
        /// else; otherwise a non-blank file name is matched on FileLeafRef, and with no file name
        /// the non-blank field values become filters.
        /// </summary>
        private List<ListItem> FindFile(string targetFileName, SharePointFilesProxySettings settings, ClientContext clientContext)
        {
            List<ListItem> result = new List<ListItem>();
            Microsoft.SharePoint.Client.List targetDocumentLibrary = clientContext.Web.Lists.GetByTitle(settings.ListID);
            string camlInner = string.Empty;
            ListItem listItem = null;
            // SingleOrDefault throws when the settings hold more than one ID field value.
            var fvID = settings.FieldValues.SingleOrDefault(f => f.FieldName == "ID");
            if (fvID != null)
            {
                // int.Parse throws on an ID that isn't a whole number; the file name and the other
                // filters are ignored on this path.
                listItem = targetDocumentLibrary.GetItemById(int.Parse(fvID.Value));
                clientContext.Load(listItem);
                clientContext.ExecuteQuery();
                result.Add(listItem);
                return result;
            }
            if (string.IsNullOrWhiteSpace(targetFileName)) // searching file by params from setting
            {
                foreach (var fv in settings.FieldValues)
                {
                    // Blank field values add no condition.
                    if (!string.IsNullOrWhiteSpace(fv.Value))
                    {
                        string whereClause;
                        // The literal "<IsNull>" value is a marker for an IsNull test, not a value
                        // to compare.
                        if (fv.Value == "<IsNull>")
                        {
                            whereClause = $"<IsNull> <FieldRef Name='{fv.FieldName}'/></IsNull>{Environment.NewLine}";
                        }
                        else
                        {
                            // The field reference uses FieldID when set, else FieldName, and the
                            // value is escaped so characters like < and & don't break the XML.
                            whereClause =
                                $"<{GetOperation(fv.FilterCondition)}> <FieldRef Name='{(fv.FieldID == null? fv.FieldName : fv.FieldID)}'/>" +
                                $"<Value {GetValueType(fv)}>{System.Security.SecurityElement.Escape(GetStringValue(fv))}</Value> </{GetOperation(fv.FilterCondition)}>{Environment.NewLine}";
                        }
                        // CAML And takes exactly two children, so conditions are folded left: A,
                        // B, C become <And><And>A B</And> C</And>.
                        if (string.IsNullOrWhiteSpace(camlInner))
                            camlInner = whereClause;
                        else
                            camlInner = string.Format("<And>{0}  {1}</And>", camlInner, whereClause);
                    }
                }
            }
            else
            {   // searching file filename
                camlInner = string.Format(@"<Eq><FieldRef Name='FileLeafRef'/>
                      <Value Type='Text'>{0}</Value> </Eq>", System.Security.SecurityElement.Escape(targetFileName));
            }
            CamlQuery query = new CamlQuery();
            query.ViewXml = string.Format(@"<View>
                <Query>
                  <Where>
                  {0}
                  </Where>
                </Query>
              </View>", camlInner);
            // GetItems only builds the request; the list and its items are fetched together by the
            // one ExecuteQuery below.
            ListItemCollection listItems = targetDocumentLibrary.GetItems(query);
            clientContext.Load(targetDocumentLibrary);
            clientContext.Load(listItems);
            clientContext.ExecuteQuery();
            foreach (var li in listItems)
            {
                result.Add(li);
            }
            return result;
        }

        /// <summary>
        /// SMALLER and BIGHER map to inclusive Leq and Geq, so a bound equal to the value still
        /// matches; unknown filters fall back to Eq.
        /// </summary>
        private string GetOperation(FilterEnum flt)
        {
            switch(flt)
            {
                case FilterEnum.EQUAL: return "Eq";
                case FilterEnum.NOT_EQUAL: return "Neq";
                case FilterEnum.SMALLER: return "Leq";
                case FilterEnum.BIGHER: return "Geq";
                default: return "Eq";
            }
        }

        /// <summary>
        /// Turns a filter value into CAML text: DateTime is parsed with the current culture and
        /// written as year-month-day, a literal T, the time and a literal Z, with no UTC
        /// conversion; bool becomes "1" or "0", and bool.Parse throws on text other than true or
        /// false.
        /// </summary>
        private string GetStringValue(FieldValue fv)
        {
            if (fv.FieldType == null)
                return fv.Value;
            if (fv.Type.Equals(typeof(DateTime)))
                return DateTime.Parse(fv.Value).ToString("yyyy-MM-ddTHH:mm:ssZ");
            if (fv.Type.Equals(typeof(bool)))
            {
                if (!bool.Parse(fv.Value))
                    return "0";
                else
                    return "1";
            }
            if (fv.Value == "<IsNull>")
                return string.Empty;
            return fv.Value;
        }
        /// <summary>
        /// Gives the Type attribute matching GetStringValue: decimal is Number, DateTime compares
        /// only the date part because IncludeTimeValue is FALSE, and anything else is Text.
        /// </summary>
        private string GetValueType(FieldValue field)
        {
            if (field.FieldType == null)
                return "Type = 'Text'";
            if (field.Type.Equals(typeof(DateTime)))
                return "Type = 'DateTime' IncludeTimeValue='FALSE'";
            if (field.Type.Equals(typeof(decimal)))
                return "Type = 'Number'";
            if (field.Type.Equals(typeof(bool)))
                return "Type = 'Boolean'";
            return "Type = 'Text'";
        }


        #endregion
        #region Public Methods

        /// <summary>
        /// Uploads into the library's root folder. Extra field values are written in a second round
        /// trip after the file exists. The file name is written back to the settings, and the new
        /// item ID replaces any earlier one in the field values, so the same settings object can
        /// later address this item by ID.
        /// </summary>
        public override bool UploadFile(string localFilePath, string targetFileName, bool withReplace, ISettings generalSettings, IFileProxySettings fileProxySettings, INetClient netClient)
        {
            var settings = generalSettings as SharePointLoginSettings;
            var fileSettings = fileProxySettings as SharePointFilesProxySettings;
            ClientContext clientContext = CreateContext(settings);
            // using with null is allowed, so with caching on the shared context is left open.
            using (_cacheContext ? null : clientContext)
            {
                List targetDocumentLibrary = clientContext.Web.Lists.GetByTitle(fileSettings.ListID);
                FileCreationInformation newFile = new FileCreationInformation();
                // The whole local file is read into memory before the upload.
                newFile.Content = System.IO.File.ReadAllBytes(localFilePath);
                newFile.Overwrite = withReplace;
                // Any folder part of targetFileName is dropped; only the bare name is used
                // remotely and written to the settings.
                var fileName = Path.GetFileName(targetFileName);
                fileSettings.FileName = fileName;
                // ListID serves both as the list title for GetByTitle and as the URL segment under
                // the server.
                newFile.Url = string.Format("{0}/{1}/{2}", settings.Server, fileSettings.ListID, fileName);
                Microsoft.SharePoint.Client.File uploadFile = targetDocumentLibrary.RootFolder.Files.Add(newFile);
                // First round trip: the file is created before any of its fields can be set.
                clientContext.ExecuteQuery();
                // Dropping the old ID keeps it from being written as a field and leaves exactly
                // one ID after the Add below; FindFile's SingleOrDefault would throw on two.
                fileSettings.FieldValues.Remove(fileSettings.FieldValues.SingleOrDefault(f => f.FieldName == "ID"));
                if (fileSettings.FieldValues.Count > 0)
                {
                    FillFieldValues(uploadFile, fileSettings, clientContext);
                    uploadFile.ListItemAllFields.Update();
                    clientContext.ExecuteQuery();
                }
                // Last round trip, only to read the new item's Id.
                clientContext.Load(uploadFile, item => item.ListItemAllFields);
                clientContext.ExecuteQuery();
                fileSettings.FieldValues.Add(new FieldValue("ID", uploadFile.ListItemAllFields.Id.ToString()));
            }
            // Success is always reported as true; failures surface as exceptions.
            return true;
        }

        public override bool DownloadFile(string localFolderPath, string targetFileName, ISettings generalSettings, IFileProxySettings fileProxySettings, INetClient netClient)
        {
            var settings = generalSettings as SharePointLoginSettings;
            var fileSettings = fileProxySettings as SharePointFilesProxySettings;
            ClientContext clientContext = CreateContext(settings);
            using (_cacheContext ? null : clientContext)
            {
                // An empty name falls back to the settings' FileName; if that is empty too,
                // FindFile searches by field values.
                if (string.IsNullOrEmpty(targetFileName))
                {   // to download all files over settings
                    targetFileName = fileSettings.FileName;
                }
                List<ListItem> items = FindFile(targetFileName, fileSettings, clientContext);
                if (items.Count == 0)
                    return false;
                // Only the first match is downloaded, even when the filters match several items.
                ListItem item = items[0];
                // The binary is opened by the item's server-relative FileRef.
                Microsoft.SharePoint.Client.FileInformation fileInformation = Microsoft.SharePoint.Client.File.OpenBinaryDirect(clientContext, (string)item["FileRef"]);


                using (fileInformation.Stream)
                using (var fileStream = System.IO.File.Create(Path.Combine(localFolderPath, item["FileLeafRef"].ToString())))
                {
                    fileInformation.Stream.CopyTo(fileStream);
                }
                return true;
            }
        }

        public override bool DeleteFile(string targetFileName, ISettings generalSettings, IFileProxySettings fileProxySettings, INetClient netClient)
        {
            var settings = generalSettings as SharePointLoginSettings;
            var fileSettings = fileProxySettings as SharePointFilesProxySettings;
            ClientContext clientContext = CreateContext(settings);
            using (_cacheContext ? null : clientContext)
            {
                // Unlike DownloadFile, there is no fallback to the settings' FileName; an empty
                // name means a search by field values.
                List<ListItem> items = FindFile(targetFileName, fileSettings, clientContext);
                if (items.Count == 0)
                    return false;
                // Only the first match is deleted.
                items[0].DeleteObject();
                clientContext.ExecuteQuery();
                return true;
            }
        }

        public override bool ChangeFile(string targetFileName, ISettings generalSettings, IFileProxySettings fileProxySettings, string newFileName, IFileProxySettings newFileProxySettings, INetClient netClient)
        {
            var settings = generalSettings as SharePointLoginSettings;
            var fileSettings = fileProxySettings as SharePointFilesProxySettings;
            var newFileSettings = newFileProxySettings as SharePointFilesProxySettings;
            ClientContext clientContext = CreateContext(settings);
            using (_cacheContext ? null : clientContext)
            {

                // The item is found with the old settings; the new settings only supply values to
                // write.
                List<ListItem> items = FindFile(targetFileName, fileSettings, clientContext);
                if (items.Count == 0)
                    return false;
                ListItem item = items[0];
                // The rename is sent to the server on its own, before any field values.
                if (targetFileName != newFileName)
                {
                    item["FileLeafRef"] = newFileName;
                    item.Update();
                    clientContext.ExecuteQuery();
                }
                // The field values written, and the guard, come from the new settings.
                if (newFileSettings != null && newFileSettings.FieldValues.Count > 0)
                {
                    FillFieldValues(item.File, newFileSettings, clientContext);
                    item.File.ListItemAllFields.Update();
                    clientContext.ExecuteQuery();
                }
                // Also true when neither a rename nor field values were needed.
                return true;
            }
        }

        public override IFileProxySettings[] FindFiles(string targetFileName, ISettings generalSettings, IFileProxySettings fileProxySettings, INetClient netClient)
        {
            List<IFileProxySettings> result = new List<IFileProxySettings>();
            var settings = generalSettings as SharePointLoginSettings;
            var fileSettings = fileProxySettings as SharePointFilesProxySettings;
            ClientContext clientContext = CreateContext(settings);
            using (_cacheContext ? null : clientContext)
            {
                // Same fallback as DownloadFile: an empty name uses the settings' FileName.
                if (string.IsNullOrEmpty(targetFileName))
                {   // to download all files over settings
                    targetFileName = fileSettings.FileName;
                }
                List<ListItem> items = FindFile(targetFileName, fileSettings, clientContext);
                foreach (ListItem item in items)
                {
                    // Each match becomes a fresh settings object carrying the list name and ID of
                    // the search settings.
                    SharePointFilesProxySettings fps = new SharePointFilesProxySettings();
                    fps.ListName = fileSettings.ListName;
                    fps.ListID = fileSettings.ListID;
                    fps.FileName = item.FieldValues["FileLeafRef"].ToString();
                    // Unboxing to DateTime throws when the Modified value is missing or of another
                    // type.
                    fps.ModifyDate = (DateTime)item.FieldValues[modifiedColumnName];
                    // Every non-blank value is copied, the item's ID among them, so a returned
                    // settings object can later address its item directly through FindFile's ID
                    // path.
                    foreach (var fieldName in item.FieldValues.Keys)
                    {
                        var val = item.FieldValues[fieldName];
                        if (val != null)
                        {
                            var sVal = $"{val}";
                            if (!string.IsNullOrWhiteSpace(sVal) && sVal != "<IsNull>")
                            {
                                // Dates are converted to local time and written with the current
                                // culture's format.
                                if (val.GetType().Equals(typeof(DateTime)))
                                    sVal = $"{((DateTime)val).ToLocalTime()}";

                                fps.FieldValues.Add(new FieldValue() { FieldName = fieldName, Value = sVal });
                            }
                        }
                    }
                    result.Add(fps);
                }
                return result.ToArray();
            }
        }

        /// <summary>
        /// Maps a SharePoint field kind to a .NET type name: Currency, Number and Integer all
        /// become decimal, and unlisted kinds become string.
        /// </summary>
        private string GetFieldType(Field field)
        {
            var type = field.FieldTypeKind;
            switch (type)
            {
                case FieldType.Boolean: return typeof(bool).FullName;
                case FieldType.DateTime: return typeof(DateTime).FullName;
                case FieldType.Currency: case FieldType.Number: case FieldType.Integer: return typeof(decimal).FullName;
                default: return typeof(string).FullName;
            }
        }

        /// <summary>
        /// Switching caching on later reuses whatever context was created last.
        /// </summary>
        public override bool CacheConnection
        {
            get
            {
                return _cacheContext;
            }
            set
            {
                _cacheContext = value;
            }
        }
        #endregion
    }
}
