/*
 * Applies an exported configuration package to the local installation. StartImport unpacks the
 * package into a temp folder, then LoadAutoConf reads AutoConf.xml from it, decrypts it and, by
 * the package's file extension, hands it to one of the per-role loaders. Each loader first
 * installs that role's certificates into LocalMachine stores through GetCertificates, then merges
 * the role's appSettings and entry lists into the role's installed .exe.config and saves it.
 * LoadAutoConf records the extension in Extension, which RestartService later reads to stop and
 * start the matching Windows services. Step3 is told when the run ends, with HasError set on
 * failure.
 */
using System;
using System.IO;
using System.Xml;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using System.Threading;
using System.Diagnostics;
using System.Configuration;
using ZENRETIX.Conciliator.UtilityLayer;


namespace ZENRETIX.Conciliator.Importer
{
	/// <summary>
	/// Summary description for ImportHelper.
	/// </summary>
	public class ImportHelper
	{
		/// <summary>
		/// Buffer size handed to ZipHelp.UnZip when the package is unpacked.
		/// </summary>
		private const int BufferSize = 4096;

		#region "Property:Private Fields"

		/// <summary>
		/// Path of the package. Its extension, lowercased, picks the loader and, through Extension,
		/// the services that are restarted.
		/// </summary>
		private string mImportFile;
		/// <summary>
		/// Lowercased package extension such as ".hcf". LoadAutoConf writes it after a successful
		/// load and RestartService reads it, so the load must run before the restart.
		/// </summary>
		private string mExtension;
		/// <summary>
		/// Receiver of the result: StartImport sets HasError on failure and calls ImportFinished on
		/// both the success and the failure path.
		/// </summary>
		private IImportStep mStep3;

		#endregion

		public ImportHelper()
		{
			try
			{	
			}
			catch(Exception ex)
			{
				// Format the error message
				string errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
		}

        #region Internal
		/// <summary>
		/// Must be set before StartImport, since it is both the zip that is unpacked and the name
		/// whose extension decides what is imported.
		/// </summary>
		public string ImportFile
		{
			get{return mImportFile;}
			set{mImportFile = value;}
		}

		/// <summary>
		/// Has a public setter, but the load step inside StartImport overwrites it with the
		/// package's own extension. A value set by a caller is therefore not what RestartService
		/// sees after a load.
		/// </summary>
		public string Extension
		{
			get{return mExtension;}
			set{mExtension = value;}
		}

		/// <summary>
		/// Must be non-null before StartImport, since both its success path and its failure path
		/// call into it.
		/// </summary>
		public IImportStep Step3
		{
			get{return mStep3;}
			set{mStep3 = value;}
		}
        #endregion

		/// <summary>
		/// Runs the whole import in order: unpack, load and merge, delete the temp folder, restart
		/// services, then report. Exceptions from any step are not rethrown: they set
		/// Step3.HasError, ImportFinished is still called, and the error is logged. The steps after
		/// the failing one are skipped, including deleting the temp folder.
		/// </summary>
		public void StartImport()
		{
			try
			{
				// The unpack folder is a fixed "Conciliator" subfolder of the user temp path, so
				// every import reuses the same folder and creates it on demand.
				var tempPath = Path.GetTempPath();
				tempPath += @"\Conciliator";
				var unzipDir = new DirectoryInfo(tempPath);
				if (!unzipDir.Exists)
			    {
					unzipDir.Create();
				}

				// The package must be unpacked first, because LoadAutoConf and GetCertificates
				// look up AutoConf.xml and the certificate files in tempPath.
				ZipHelp.UnZip(ImportFile, tempPath, BufferSize);
				LoadAutoConf(tempPath);

				// Deleted recursively only after every config and certificate has been written,
				// since the certificate files are read from this folder during loading.
				unzipDir.Delete(true);			
				// StopService and StartService log their own errors and return, so a service that
				// fails to restart does not mark the import as failed.
				RestartService();
				// Reached only when unpacking, loading and restarting all returned without
				// throwing.
				Step3.ImportFinished();
			}
			catch(Exception ex)
			{
				// HasError is set before ImportFinished so the receiver sees the failure at the
				// moment it is notified.
				Step3.HasError = true;
				Step3.ImportFinished();

				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
			}
		}

		/// <summary>
		/// Loads AutoConf.xml from the unpacked folder, passes it to SecurityHelper.CertDecryptXML,
		/// and dispatches on the lowercased extension of ImportFile. The mapping is ".ccf" client,
		/// ".hcf" host, ".fcf" host plus client plus configurator, ".dcf" DMZ broker, and ".acf"
		/// configurator. Any other extension loads nothing, but it is still stored in Extension.
		/// </summary>
		private void LoadAutoConf(string tempPath)
		{
			try
			{
				// Used only for its extension: for example "C:\pkg\site.HCF" gives ".HCF", which
				// is lowercased to ".hcf" below.
				var info = new FileInfo(ImportFile);
				var filePath = tempPath + "\\AutoConf.xml";
				var doc = new XmlDocument();
				doc.PreserveWhitespace = true;
				// Throws if the package has no AutoConf.xml at its root; the catch wraps the error
				// and StartImport reports the failure.
				doc.Load(filePath);

				// Decrypt configuration file
				SecurityHelper.CertDecryptXML(doc);

				// The document is decrypted in place before this point. ToLower makes the match
				// case-insensitive, so ".CCF" and ".ccf" take the same branch.
				switch(info.Extension.ToLower())
				{
					case ".ccf": // ZENRETIX Client
						LoadClientConf(doc, tempPath);
						break;
					case ".hcf": // ZENRETIX Host
						LoadHostConf(doc, tempPath);
						break;
					case ".fcf": // ZENRETIX Full
						LoadFullConf(doc, tempPath);
						break;
					case ".dcf": // ZENRETIX DMZ
						LoadDMZConf(doc, tempPath);
						break;
					case ".acf": // ZENRETIX Configurator
						LoadConfiguratorConf(doc, tempPath);
						break;
				}

                // Stored only after the loader returns. RestartService switches on this value, and
                // ".acf" or an unknown extension has no restart case there.
                Extension = info.Extension.ToLower();
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
		}

        /// <summary>
        /// Installs the host certificates, then merges Installation/Configuration/Host into the
        /// host service's installed config. If the imported document has no Host node, only the
        /// certificates are installed and the config file is left untouched.
        /// </summary>
        private void LoadHostConf(XmlDocument xmlDocument, string tempPath)
        {
			XmlNode node;
			XmlNodeList targetEntriesList;
			XmlNode targetEntryNode; 
			XmlElement targetEntryElement;
			string targetip, targetport;
            
			try
			{
				// Certificates go in first, so a certificate failure stops the method before the
				// config file is opened.
				GetCertificates(xmlDocument, tempPath, CertificateType.Host);
           
				node = xmlDocument.SelectSingleNode("Installation/Configuration/Host");
				if(node != null)
				{ 	
					var localXML = new XmlDocument();
					// The root comes from the importer's InstallRoot setting, else the Program
					// Files folder. relPath begins with a backslash, so a root of "D:\Apps" joins
					// to "D:\Apps\" followed by relPath's folders and the file name.
					var installRoot = GetSetting("InstallRoot", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
					var relPath = @"\ZENRETIX Software\Conciliator\Conciliator.HostService\";
					var absPath = installRoot + relPath + @"ZENRETIX.Conciliator.HostService.exe.config";
					// The installed config must already exist; otherwise Load throws and nothing
					// is written.
					localXML.Load(absPath);

						// appSettings are merged first. The target entries below go into the same
						// in-memory document, which is saved once at the end.
						AddAppSettings(localXML, node);

						var localTargetXML = localXML.SelectSingleNode("configuration/TargetSection/TargetEntries");
						// The imported Host node must contain TargetEntries and the local file
						// must contain configuration/TargetSection/TargetEntries. A missing one
						// leaves a null that throws on use, so the method fails before saving.
						var importTargetXML = node.SelectSingleNode("TargetEntries");
						targetEntriesList = importTargetXML.SelectNodes("TargetEntry");
						foreach(XmlNode targetEntry in targetEntriesList)
						{ 
							targetip = targetEntry.Attributes.GetNamedItem("targetIP").Value;
							targetport = targetEntry.Attributes.GetNamedItem("targetPort").Value;

							targetEntryNode = localXML.SelectSingleNode("configuration/TargetSection/TargetEntries/TargetEntry[@targetIP = '" + targetip + @"' and @targetPort = '" + targetport + @"']");
							if(targetEntryNode != null)
							{ 
								// On a match only the six listed attributes are overwritten; the
								// two key attributes and any other local attributes are kept. Each
								// listed attribute must exist on both the local and the imported
								// entry, or GetNamedItem returns null and the update throws.
								targetEntryNode.Attributes.GetNamedItem("description").Value = targetEntry.Attributes.GetNamedItem("description").Value;
								targetEntryNode.Attributes.GetNamedItem("targetSSL").Value = targetEntry.Attributes.GetNamedItem("targetSSL").Value;
								targetEntryNode.Attributes.GetNamedItem("sourceSSLPort").Value = targetEntry.Attributes.GetNamedItem("sourceSSLPort").Value;
								targetEntryNode.Attributes.GetNamedItem("targetCompress").Value = targetEntry.Attributes.GetNamedItem("targetCompress").Value;
								targetEntryNode.Attributes.GetNamedItem("bufferSize").Value = targetEntry.Attributes.GetNamedItem("bufferSize").Value;
								targetEntryNode.Attributes.GetNamedItem("active").Value = targetEntry.Attributes.GetNamedItem("active").Value;
							}
							else
							{ 
								// With no match, a new TargetEntry is built with all eight
								// attributes copied from the import and appended at the end of the
								// local list.
								targetEntryElement = localXML.CreateElement("TargetEntry");

								var targetEntryAttributeIP = localXML.CreateAttribute("targetIP");
								targetEntryAttributeIP.Value = targetEntry.Attributes.GetNamedItem("targetIP").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeIP);

								var targetEntryAttributePort = localXML.CreateAttribute("targetPort");
								targetEntryAttributePort.Value = targetEntry.Attributes.GetNamedItem("targetPort").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributePort);

								var targetEntryAttributeDescription = localXML.CreateAttribute("description");
								targetEntryAttributeDescription.Value = targetEntry.Attributes.GetNamedItem("description").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeDescription);

								var targetEntryAttributeTargetSSL = localXML.CreateAttribute("targetSSL");
								targetEntryAttributeTargetSSL.Value = targetEntry.Attributes.GetNamedItem("targetSSL").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetSSL);
								
								var targetEntryAttributeSourceSSLPort = localXML.CreateAttribute("sourceSSLPort");
								targetEntryAttributeSourceSSLPort.Value = targetEntry.Attributes.GetNamedItem("sourceSSLPort").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeSourceSSLPort);

								var targetEntryAttributeTargetCompress = localXML.CreateAttribute("targetCompress");
								targetEntryAttributeTargetCompress.Value = targetEntry.Attributes.GetNamedItem("targetCompress").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetCompress);

								var targetEntryAttributeBufferSize = localXML.CreateAttribute("bufferSize");
								targetEntryAttributeBufferSize.Value = targetEntry.Attributes.GetNamedItem("bufferSize").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeBufferSize);

								var targetEntryAttributeActive = localXML.CreateAttribute("active");
								targetEntryAttributeActive.Value = targetEntry.Attributes.GetNamedItem("active").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeActive);

								localTargetXML.AppendChild(targetEntryElement);
							}
						}

						// Saved only after every entry is merged, so a failure partway through
						// leaves the file on disk unchanged.
						localXML.Save(absPath);							

				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

        /// <summary>
        /// Client counterpart of LoadHostConf: installs the client certificates, merges
        /// Installation/Configuration/Client into the client service config, and also writes the
        /// result as the client process config.
        /// </summary>
        private void LoadClientConf(XmlDocument xmlDocument, string tempPath)
        {
			XmlNode node;
			XmlNodeList targetEntriesList;
			XmlNode targetEntryNode; 
			XmlElement targetEntryElement;
			string targetip, targetport, hostID;
            
			try
			{
                GetCertificates(xmlDocument, tempPath, CertificateType.Client);
           
				node = xmlDocument.SelectSingleNode("Installation/Configuration/Client");
				if(node != null)
				{ 	
					var localXML = new XmlDocument();
					var installRoot = GetSetting("InstallRoot", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
					var relPath = @"\ZENRETIX Software\Conciliator\Conciliator.ClientService\";
					var absPath = installRoot + relPath + @"ZENRETIX.Conciliator.ClientService.exe.config";
					localXML.Load(absPath);

						AddAppSettings(localXML, node);

						var localTargetXML = localXML.SelectSingleNode("configuration/TargetSection/TargetEntries");
						var importTargetXML = node.SelectSingleNode("TargetEntries");
						targetEntriesList = importTargetXML.SelectNodes("TargetEntry");
						foreach(XmlNode targetEntry in targetEntriesList)
						{ 
							targetip = targetEntry.Attributes.GetNamedItem("targetIP").Value;
							targetport = targetEntry.Attributes.GetNamedItem("targetPort").Value;
							hostID = targetEntry.Attributes.GetNamedItem("hostID").Value;

							// Client entries are keyed by three attributes: targetIP, targetPort
							// and hostID. The same target under two hostID values therefore gives
							// two separate entries.
							targetEntryNode = localXML.SelectSingleNode("configuration/TargetSection/TargetEntries/TargetEntry[@targetIP = '" + targetip + @"' and @targetPort = '" + targetport + @"' and @hostID = '" + hostID + @"']");
							if(targetEntryNode != null)
							{ 
								// On a match the eight non-key attributes, including sourceIP and
								// sourcePort, are overwritten from the import.
								targetEntryNode.Attributes.GetNamedItem("sourceIP").Value = targetEntry.Attributes.GetNamedItem("sourceIP").Value;
								targetEntryNode.Attributes.GetNamedItem("sourcePort").Value = targetEntry.Attributes.GetNamedItem("sourcePort").Value;
								targetEntryNode.Attributes.GetNamedItem("description").Value = targetEntry.Attributes.GetNamedItem("description").Value;
								targetEntryNode.Attributes.GetNamedItem("targetSSL").Value = targetEntry.Attributes.GetNamedItem("targetSSL").Value;
								targetEntryNode.Attributes.GetNamedItem("sourceSSLPort").Value = targetEntry.Attributes.GetNamedItem("sourceSSLPort").Value;
								targetEntryNode.Attributes.GetNamedItem("bufferSize").Value = targetEntry.Attributes.GetNamedItem("bufferSize").Value;
								targetEntryNode.Attributes.GetNamedItem("targetCompress").Value = targetEntry.Attributes.GetNamedItem("targetCompress").Value;
								targetEntryNode.Attributes.GetNamedItem("active").Value = targetEntry.Attributes.GetNamedItem("active").Value;
							}
							else
							{ 
								// A new entry carries all eleven attributes, hostID included, and
								// is appended after the existing ones.
								targetEntryElement = localXML.CreateElement("TargetEntry");

								var targetEntryAttributeSourceIP = localXML.CreateAttribute("sourceIP");
								targetEntryAttributeSourceIP.Value = targetEntry.Attributes.GetNamedItem("sourceIP").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeSourceIP);

								var targetEntryAttributeSourcePort = localXML.CreateAttribute("sourcePort");
								targetEntryAttributeSourcePort.Value = targetEntry.Attributes.GetNamedItem("sourcePort").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeSourcePort);

								var targetEntryAttributeTargetIP = localXML.CreateAttribute("targetIP");
								targetEntryAttributeTargetIP.Value = targetEntry.Attributes.GetNamedItem("targetIP").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetIP);

								var targetEntryAttributeTargetPort = localXML.CreateAttribute("targetPort");
								targetEntryAttributeTargetPort.Value = targetEntry.Attributes.GetNamedItem("targetPort").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetPort);

								var targetEntryAttributeDescription = localXML.CreateAttribute("description");
								targetEntryAttributeDescription.Value = targetEntry.Attributes.GetNamedItem("description").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeDescription);

								var targetEntryAttributeTargetSSL = localXML.CreateAttribute("targetSSL");
								targetEntryAttributeTargetSSL.Value = targetEntry.Attributes.GetNamedItem("targetSSL").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetSSL);

								var targetEntryAttributeSourceSSLPort = localXML.CreateAttribute("sourceSSLPort");
								targetEntryAttributeSourceSSLPort.Value = targetEntry.Attributes.GetNamedItem("sourceSSLPort").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeSourceSSLPort);

								var targetEntryAttributeBufferSize = localXML.CreateAttribute("bufferSize");
								targetEntryAttributeBufferSize.Value = targetEntry.Attributes.GetNamedItem("bufferSize").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeBufferSize);

								var targetEntryAttributeTargetCompress = localXML.CreateAttribute("targetCompress");
								targetEntryAttributeTargetCompress.Value = targetEntry.Attributes.GetNamedItem("targetCompress").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeTargetCompress);

								var targetEntryAttributeActive = localXML.CreateAttribute("active");
								targetEntryAttributeActive.Value = targetEntry.Attributes.GetNamedItem("active").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeActive);

								var targetEntryAttributeHostID = localXML.CreateAttribute("hostID");
								targetEntryAttributeHostID.Value = targetEntry.Attributes.GetNamedItem("hostID").Value;
								targetEntryElement.Attributes.Append(targetEntryAttributeHostID);

								localTargetXML.AppendChild(targetEntryElement);
							}
						}

						localXML.Save(absPath);

						// The client process config in the same folder is overwritten with the
						// whole merged client service document. Both files end up identical, and
						// whatever the process config held before is replaced.
						var clientProcessAbsPath = installRoot + relPath + @"ZENRETIX.Conciliator.ClientProcess.exe.config";
						localXML.Save(clientProcessAbsPath);

				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

        /// <summary>
        /// Installs both client and host certificates, then merges
        /// Installation/Configuration/Configurator into the configurator's config. ClientEntries
        /// are merged by clientID and certThumb, then HostEntries by hostID and certThumb.
        /// </summary>
        private void LoadConfiguratorConf(XmlDocument xmlDocument, string tempPath)
        {
			XmlNode node;
			XmlNodeList nodeList;
			XmlNode nodeTmp; 
			XmlElement element;
			string id, certThumb;
            
			try
			{
                // Client certificates are installed before host ones, so a failure in the client
                // pass leaves the host certificates uninstalled.
                GetCertificates(xmlDocument, tempPath, CertificateType.Client);
                GetCertificates(xmlDocument, tempPath, CertificateType.Host);
           
				node = xmlDocument.SelectSingleNode("Installation/Configuration/Configurator");
				if(node != null)
				{ 	
					var localXML = new XmlDocument();
					var installRoot = GetSetting("InstallRoot", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
					var relPath = @"\ZENRETIX Software\Conciliator\Conciliator.Configurator\";
					var absPath = installRoot + relPath + @"ZENRETIX.Conciliator.Configurator.exe.config";
					localXML.Load(absPath);

						AddAppSettings(localXML, node);

						// The local ClientSection and HostSection lists and the imported
						// ClientEntries and HostEntries must all exist, or the null result throws
						// before the save.
						var localClientXML = localXML.SelectSingleNode("configuration/ClientSection/ClientEntries");
						var importClientXML = node.SelectSingleNode("ClientEntries");
						nodeList = importClientXML.SelectNodes("ClientEntry");
						foreach(XmlNode entry in nodeList)
						{ 
							id = entry.Attributes.GetNamedItem("clientID").Value;
							certThumb = entry.Attributes.GetNamedItem("certThumb").Value;

							// An existing entry with the same id and thumbprint has only its name
							// replaced. If the same clientID appears with a different thumbprint,
							// it does not match and is appended as a second entry.
							nodeTmp = localXML.SelectSingleNode("configuration/ClientSection/ClientEntries/ClientEntry[@clientID = '" + id + @"' and @certThumb = '" + certThumb + @"']");
							if(nodeTmp != null)
							{
								nodeTmp.Attributes.GetNamedItem("name").Value = entry.Attributes.GetNamedItem("name").Value;
							}
							else
							{ 
								element = localXML.CreateElement("ClientEntry");

								var entryAttributeID = localXML.CreateAttribute("clientID");
								entryAttributeID.Value = entry.Attributes.GetNamedItem("clientID").Value;
								element.Attributes.Append(entryAttributeID);

								var entryAttributecertThumb = localXML.CreateAttribute("certThumb");
								entryAttributecertThumb.Value = entry.Attributes.GetNamedItem("certThumb").Value;
								element.Attributes.Append(entryAttributecertThumb);

								var entryAttributeName = localXML.CreateAttribute("name");
								entryAttributeName.Value = entry.Attributes.GetNamedItem("name").Value;
								element.Attributes.Append(entryAttributeName);

								localClientXML.AppendChild(element);
							}
						}

						// The same variables are reused for the host list; from here on,
						// localClientXML points at HostSection/HostEntries.
						localClientXML = localXML.SelectSingleNode("configuration/HostSection/HostEntries");
						importClientXML = node.SelectSingleNode("HostEntries");
						nodeList = importClientXML.SelectNodes("HostEntry");
						foreach(XmlNode entry in nodeList)
						{ 
							id = entry.Attributes.GetNamedItem("hostID").Value;
							certThumb = entry.Attributes.GetNamedItem("certThumb").Value;

							// Same rule as for clients: match on hostID and certThumb and update
							// only name, otherwise append a new HostEntry with all three
							// attributes.
							nodeTmp = localXML.SelectSingleNode("configuration/HostSection/HostEntries/HostEntry[@hostID = '" + id + @"' and @certThumb = '" + certThumb + @"']");
							if(nodeTmp != null)
							{
								nodeTmp.Attributes.GetNamedItem("name").Value = entry.Attributes.GetNamedItem("name").Value;
							}
							else
							{ 
								element = localXML.CreateElement("HostEntry");

								var entryAttributeID = localXML.CreateAttribute("hostID");
								entryAttributeID.Value = entry.Attributes.GetNamedItem("hostID").Value;
								element.Attributes.Append(entryAttributeID);

								var entryAttributecertThumb = localXML.CreateAttribute("certThumb");
								entryAttributecertThumb.Value = entry.Attributes.GetNamedItem("certThumb").Value;
								element.Attributes.Append(entryAttributecertThumb);

								var entryAttributeName = localXML.CreateAttribute("name");
								entryAttributeName.Value = entry.Attributes.GetNamedItem("name").Value;
								element.Attributes.Append(entryAttributeName);

								localClientXML.AppendChild(element);
							}
						}

						// One save after both lists are merged, so a failure in either list leaves
						// the file unchanged.
						localXML.Save(absPath);						
				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

		/// <summary>
		/// Installs the DMZ certificates and merges only the appSettings of
		/// Installation/Configuration/DMZBrokerService into the broker's config; no entry lists are
		/// handled here.
		/// </summary>
		private void LoadDMZConf(XmlDocument xmlDocument, string tempPath)
		{
			try
			{
                GetCertificates(xmlDocument, tempPath, CertificateType.DMZ);
                var node = xmlDocument.SelectSingleNode("Installation/Configuration/DMZBrokerService");
                // When the node is absent, only the certificates are installed and the config is
                // not opened.
                if (node != null)
                {
                    var localXML = new XmlDocument();
                    var installRoot = GetSetting("InstallRoot", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
                    var relPath = @"\ZENRETIX Software\Conciliator\Conciliator.DMZBrokerService\";
                    var absPath = installRoot + relPath + @"ZENRETIX.Conciliator.DMZBrokerService.exe.config";
                    localXML.Load(absPath);

                    AddAppSettings(localXML, node);
                    localXML.Save(absPath);
                }
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
		}

		/// <summary>
		/// Runs the host, client and configurator loaders in that order on the same document, so
		/// the configurator step installs client and host certificates a second time. A failure
		/// stops the later loaders, while configs already saved by earlier ones stay changed. The
		/// exception is wrapped once more here, so its message carries this method's prefix over
		/// the inner one.
		/// </summary>
		private void LoadFullConf(XmlDocument xmlDocument, string tempPath)
		{
			try
			{
				LoadHostConf(xmlDocument, tempPath);
				LoadClientConf(xmlDocument, tempPath);
				LoadConfiguratorConf(xmlDocument, tempPath);
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
		}

        /// <summary>
        /// Merges every add element under the imported appSettings into the local
        /// configuration/appSettings by key. For example, local A=1, C=5 and import A=2, B=3 give
        /// A=2, C=5, B=3. C is kept because keys absent from the import are never removed.
        /// </summary>
        private void AddAppSettings(XmlDocument localXML, XmlNode importConfigRoot)
        {
			XmlNode localConfigRoot, importEntryRoot;
			XmlNodeList importEntryList;
			string key;
			XmlNode newNode; 
			XmlAttribute attributeKey, attributeValue;

			try
			{
				localConfigRoot = localXML.SelectSingleNode("configuration/appSettings");
				// The imported node must have an appSettings child and the local file a
				// configuration/appSettings element, or the method throws and the caller saves
				// nothing.
				importEntryRoot = importConfigRoot.SelectSingleNode("appSettings");
				importEntryList = importEntryRoot.SelectNodes("add");

				foreach(XmlNode importEntryNode in importEntryList)
				{ 
					key = importEntryNode.Attributes.GetNamedItem("key").Value;
					newNode = localXML.SelectSingleNode("configuration/appSettings/add[@key = '" + key + "']");

					if(newNode != null)
					{
						// An existing add element must already carry a value attribute, and only
						// that attribute is replaced.
						attributeValue = (XmlAttribute)newNode.Attributes.GetNamedItem("value");
						attributeValue.Value = importEntryNode.Attributes.GetNamedItem("value").Value;
					}
					else
					{ 
						newNode = localXML.CreateElement("add");
								
						attributeKey = localXML.CreateAttribute("key");
						attributeKey.Value = importEntryNode.Attributes.GetNamedItem("key").Value;
						newNode.Attributes.Append(attributeKey);

						attributeValue = localXML.CreateAttribute("value");
						attributeValue.Value = importEntryNode.Attributes.GetNamedItem("value").Value;
						newNode.Attributes.Append(attributeValue);

						// New keys are appended after the existing ones, in import order.
						localConfigRoot.AppendChild(newNode);
					}
                }
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

		/// <summary>
		/// Installs the package's certificates for one role in three passes over
		/// Installation/Certificates, all under LocalMachine. RootAuthority entries go to the Root
		/// store, Personal to My, and TrustedPeople to TrustedPeople. Entries are picked by the
		/// role's flag attribute equalling the exact string 'true', so "True" or a missing flag
		/// skips the entry.
		/// </summary>
		private void GetCertificates(XmlDocument xmlDocument, string tempPath, CertificateType certificateType)
		{
            XmlNodeList nodeList;
            string name, thumb, password, certFile;

            try
            {
                nodeList = null;
				
				// The enum has three members and each has a case, so nodeList is always assigned
				// before the loop.
				switch (certificateType)
				{
                    case CertificateType.Client:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/RootAuthority/Certificate[@isClient = 'true']");
					    break;
					case CertificateType.Host:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/RootAuthority/Certificate[@isHost = 'true']");
					    break;
					case CertificateType.DMZ:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/RootAuthority/Certificate[@isDMZ = 'true']");
					    break;
				}

                foreach (XmlNode certnode in nodeList)
                {
                    // Each entry needs name, thumb and pw attributes. A missing one throws and
                    // stops the remaining installs, while certificates installed earlier stay in
                    // their stores.
                    name = certnode.Attributes.GetNamedItem("name").Value;
                    thumb = certnode.Attributes.GetNamedItem("thumb").Value;
                    password = certnode.Attributes.GetNamedItem("pw").Value;

                    // decrypt password
                    password = SecurityHelper.DesDecrypt(password, GetSetting("CertPasswordKey", "DES_KEY_PLACEHOLDER"));
                    // The pw value has just been decrypted with the CertPasswordKey setting or its
                    // fallback. Here name is resolved inside the unpacked folder by
                    // GetPackageFilePath, which throws if the path would leave it.
                    certFile = GetPackageFilePath(tempPath, name);
                    // An empty decrypted password selects the overload that opens the file without
                    // a password.
                    if (password != "")
                        InstallCertificate(certFile, password, StoreName.Root, StoreLocation.LocalMachine);
                    else
                        InstallCertificate(certFile, StoreName.Root, StoreLocation.LocalMachine);
                }

				switch (certificateType)
				{
                    case CertificateType.Client:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/Personal/Certificate[@isClient = 'true']");
					    break;
					case CertificateType.Host:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/Personal/Certificate[@isHost = 'true']");
					    break;
					case CertificateType.DMZ:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/Personal/Certificate[@isDMZ = 'true']");
					    break;
				}
				
                // Second pass, with the same per-entry steps as the root pass, into the machine's
                // personal store.
                foreach (XmlNode certnode in nodeList)
                {
                    name = certnode.Attributes.GetNamedItem("name").Value;
                    thumb = certnode.Attributes.GetNamedItem("thumb").Value;
                    password = certnode.Attributes.GetNamedItem("pw").Value;

                    // decrypt password
                    password = SecurityHelper.DesDecrypt(password, GetSetting("CertPasswordKey", "DES_KEY_PLACEHOLDER"));
                    certFile = GetPackageFilePath(tempPath, name);
                    if (password != "")
                        InstallCertificate(certFile, password, StoreName.My, StoreLocation.LocalMachine);
                    else
                        InstallCertificate(certFile, StoreName.My, StoreLocation.LocalMachine);
                }

				// Third pass, with the same per-entry steps, into the TrustedPeople store.
				switch (certificateType)
				{
                    case CertificateType.Client:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/TrustedPeople/Certificate[@isClient = 'true']");
					break;
					case CertificateType.Host:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/TrustedPeople/Certificate[@isHost = 'true']");
					break;
					case CertificateType.DMZ:
                        nodeList = xmlDocument.SelectNodes("Installation/Certificates/TrustedPeople/Certificate[@isDMZ = 'true']");
					break;
				}

                // save leaf certificates
                foreach (XmlNode certnode in nodeList)
                {
                    name = certnode.Attributes.GetNamedItem("name").Value;
                    thumb = certnode.Attributes.GetNamedItem("thumb").Value;
                    password = certnode.Attributes.GetNamedItem("pw").Value;

                    // decrypt password
                    password = SecurityHelper.DesDecrypt(password, GetSetting("CertPasswordKey", "DES_KEY_PLACEHOLDER"));
                    certFile = GetPackageFilePath(tempPath, name);
                    if (password != "")
                        InstallCertificate(certFile, password, StoreName.TrustedPeople, StoreLocation.LocalMachine);
                    else
                        InstallCertificate(certFile, StoreName.TrustedPeople, StoreLocation.LocalMachine);
                }
                
            } 
            catch (Exception ex)
            {
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
		}			

        /// <summary>
        /// A key of the importer's appSettings: CertPasswordKey is the DES key of the certificate
        /// passwords, InstallRoot the folder that holds "ZENRETIX Software". Unset or empty, the
        /// fallback stands.
        /// </summary>
        private static string GetSetting(string key, string fallback)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrEmpty(value) ? fallback : value;
        }

        /// <summary>
        /// Resolves fileName against basePath and requires the result to stay inside that folder.
        /// basePath is normalized to end with exactly one separator before the prefix check, so
        /// "C:\Tmp\Pkg" becomes "C:\Tmp\Pkg\" and "..\Pkg2\a.pfx", resolving to
        /// "C:\Tmp\Pkg2\a.pfx", does not pass. Likewise "..\a.pfx" resolves to "C:\Tmp\a.pfx",
        /// fails the case-insensitive prefix test, and throws InvalidOperationException.
        /// </summary>
        private static string GetPackageFilePath(string basePath, string fileName)
        {
            var baseFull = Path.GetFullPath(basePath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(baseFull, fileName));
            if (!fullPath.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Certificate file is outside the package folder: " + fileName);
            return fullPath;
        }

        /// <summary>
        /// Opens the store for writing, loads the PFX with the password, and adds it. MachineKeySet
        /// puts the private key in the machine key store rather than the current user's, and
        /// PersistKeySet keeps the key after the certificate object is released.
        /// </summary>
        private void InstallCertificate(string certificateFile, string certificatePassword, StoreName storeName, StoreLocation location)
        {
            try
            {
                // create the store
                var store = new X509Store(storeName, location);

                // open the store 
                store.Open(OpenFlags.ReadWrite);

                // create the cert 
                var cert = new X509Certificate2(certificateFile, certificatePassword, X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet);

                // add the cert 
                store.Add(cert);

                // close the store
                store.Close();
            }
            catch (Exception ex)
            {
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

        /// <summary>
        /// Loads the file without a password and with default key storage flags, then adds it. It
        /// is used when the decrypted password is empty.
        /// </summary>
        private void InstallCertificate(string certificateFile, StoreName storeName, StoreLocation location)
        {
            try
            {
                // create the store
                var store = new X509Store(storeName, location);

                // open the store 
                store.Open(OpenFlags.ReadWrite);

                // create the cert 
                var cert = new X509Certificate2(certificateFile);

                // add the cert 
                store.Add(cert);

                // close the store
                store.Close();
            }
            catch (Exception ex)
            {
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

        /// <summary>
        /// Picks services by the stored Extension: client, host, both for ".fcf" with client first,
        /// or the DMZ broker. Each restart is a stop, which also kills a leftover process by name,
        /// followed by a start.
        /// </summary>
        private void RestartService()
        {
			try
			{
				// ".acf" and unrecognized values match no case and fall through, so a
				// configurator-only import restarts nothing.
				switch(Extension)
				{
					case ".ccf": // ZENRETIX Client
						StopService("Conciliator.Client", "ZENRETIX.Conciliator.ClientService");
						StartService("Conciliator.Client");
						break;
					case ".hcf": // ZENRETIX Host
						StopService("Conciliator.Host", "ZENRETIX.Conciliator.HostService");
						StartService("Conciliator.Host");
						break;
					case ".fcf": // ZENRETIX Full
						StopService("Conciliator.Client", "ZENRETIX.Conciliator.ClientService");
						StartService("Conciliator.Client");
						StopService("Conciliator.Host", "ZENRETIX.Conciliator.HostService");
						StartService("Conciliator.Host");
						break;
					case ".dcf": // ZENRETIX DMZ
						StopService("Conciliator.DMZBroker", "ZENRETIX.Conciliator.DMZBroker");
						StartService("Conciliator.DMZBroker");
						break;
				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				throw new Exception(errorMessage, ex);
			}
        }

        /// <summary>
        /// Starts the service only when it is fully Stopped, and Refresh makes Status current
        /// before the check. A service in any other state, such as StopPending, is left alone.
        /// </summary>
        private void StartService(string serviceName) 
        {
			try
			{
				var mainServiceController = new ServiceController();
				mainServiceController.ServiceName = serviceName;
				mainServiceController.Refresh();
            
				if(mainServiceController.Status == ServiceControllerStatus.Stopped)
				{
					mainServiceController.Start();
					// Waits up to 30 seconds for Running, then pauses 3 seconds. A timeout throws
					// instead, and the catch only logs it.
					mainServiceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
					Thread.Sleep(3000);
				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
			}
        }

        /// <summary>
        /// Acts only on a Running service: it stops it and waits up to 30 seconds for Stopped.
        /// Then, after 2 seconds, it kills any process named processName and waits 2 more seconds,
        /// so at least 4 seconds pass per stopped service. Errors, including a wait timeout that
        /// skips the kill, are logged and not rethrown, so StartService still runs afterwards.
        /// </summary>
        private void StopService(string serviceName, string processName)
        {
			try
			{
				var mainServiceController = new ServiceController();
				mainServiceController.ServiceName = serviceName;
				mainServiceController.Refresh();
            
				if(mainServiceController.Status == ServiceControllerStatus.Running)
				{
					mainServiceController.Stop();
					mainServiceController.WaitForStatus(ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(30));
					Thread.Sleep(2000);
					KillRunningInstance(processName);
					Thread.Sleep(2000);
				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
			}
        }

        /// <summary>
        /// Compares processName case-insensitively with Process.ProcessName, which carries no
        /// ".exe", and kills every match on the local machine. The loop sits inside the try, so one
        /// Kill that throws ends the scan and is only logged.
        /// </summary>
        private void KillRunningInstance(string processName)
        { 
			try
			{
				var procArray = Process.GetProcesses(Environment.MachineName);

				foreach(Process proc in procArray)
				{
					if(proc.ProcessName.ToLower() == processName.ToLower())
					{
						proc.Kill();
					}
				}
			}
			catch(Exception ex)
			{
				// Format the error message
				var errorMessage = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
				Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errorMessage);
			}
        }

        /// <summary>
        /// The role whose flag attribute (isClient, isHost or isDMZ) GetCertificates uses to filter
        /// certificate entries.
        /// </summary>
        public enum CertificateType
        {
            Client,
            Host,
            DMZ
        }
	}
}
