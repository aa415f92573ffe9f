using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Edits a client's ClientAcc.xml (which addresses may use its listeners): fetched and saved
    /// through the relay with ConfigType.clientAcc, encrypted like the client's own config.
    /// Each range, mask and single IP is one removable category of the property grid.
    /// </summary>
    public partial class ClientAccess : Window
    {
        private UILogic mUILogic;
        private WCFClient mWCFClient;
        private string mClientID;
        private int mCount;
        private Dictionary<string, object> mEntries = new Dictionary<string, object>();

        public ClientAccess(UILogic uiLogic, TreeViewWithIcons clientItem, WCFClient wcfClient)
        {
            try
            {
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.ClientAccessBrush;

                mUILogic = uiLogic;
                mWCFClient = wcfClient;
                mClientID = clientItem.ToolTip.ToString().ToLower();

                pgrAccess.IsSearchVisible = false;
                pgrAccess.IsRemoveVisible = true;
                pgrAccess.IsDescriptionName = true;
                pgrAccess.RemoveEvent += RemoveEntry;

                chkDefaultAllow.IsChecked = true;
                if (!mUILogic.LogonDMZForClientAccess(mWCFClient, mClientID))
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                    return;
                }

                string xml = mWCFClient.WCFForwarder.GetClientConfig(ConfigType.clientAcc, mClientID);
                if (xml != "")
                {
                    XmlDocument doc = new XmlDocument();
                    doc.PreserveWhitespace = true;
                    doc.LoadXml(xml);
                    SecurityHelper.CertDecryptXML(doc);

                    XmlNode activation = doc.SelectSingleNode("Accessibility/Activation");
                    if (activation != null)
                        chkDefaultAllow.IsChecked = bool.Parse(activation.Attributes.GetNamedItem("defaultAllow").Value);
                    foreach (XmlNode node in doc.SelectNodes("Accessibility/Ranges/Range"))
                        AddEntry(new Range { From = node.Attributes.GetNamedItem("from").Value, To = node.Attributes.GetNamedItem("to").Value });
                    foreach (XmlNode node in doc.SelectNodes("Accessibility/Masks/Mask"))
                        AddEntry(new Mask { IP = node.Attributes.GetNamedItem("ip").Value, SubnetMask = node.Attributes.GetNamedItem("mask").Value });
                    foreach (XmlNode node in doc.SelectNodes("Accessibility/SingleIPs/SingleIP"))
                        AddEntry(new SingleIP { IP = node.Attributes.GetNamedItem("ip").Value });
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errMsg, ex);
            }
        }

        private void AddEntry(object entry)
        {
            mCount++;
            string category = entry.GetType().Name + " " + mCount;
            mEntries.Add(category, entry);
            pgrAccess.MainCategory = category;
            pgrAccess.SelectedObject = entry;
        }

        private void RemoveEntry(object sender, PropertyGrid.RemoveEventArgs args)
        {
            mEntries.Remove(args.Category);
        }

        /// <summary>
        /// Asks for the new entry in AddNewIP, which edits the object in place; closed without Apply, nothing is added.
        /// </summary>
        private void btnAdd_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                object entry;
                if (sender == btnAddRange) entry = new Range();
                else if (sender == btnAddMask) entry = new Mask();
                else entry = new SingleIP();

                AddNewIP dialog = new AddNewIP(mUILogic, entry);
                dialog.Owner = this;
                if (dialog.ShowDialog() == true)
                    AddEntry(entry);
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }

        /// <summary>
        /// Writes the document in the shape the client reads (Activation, Ranges, Masks,
        /// SingleIPs), encrypts it with the client's certificate from ClientSection and sends it.
        /// </summary>
        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = doc.CreateElement("Accessibility");
                doc.AppendChild(root);
                XmlElement activation = doc.CreateElement("Activation");
                activation.SetAttribute("defaultAllow", (chkDefaultAllow.IsChecked == true).ToString().ToLower());
                root.AppendChild(activation);
                XmlElement ranges = (XmlElement)root.AppendChild(doc.CreateElement("Ranges"));
                XmlElement masks = (XmlElement)root.AppendChild(doc.CreateElement("Masks"));
                XmlElement singleIPs = (XmlElement)root.AppendChild(doc.CreateElement("SingleIPs"));

                foreach (object entry in mEntries.Values)
                {
                    XmlElement element;
                    if (entry is Range)
                    {
                        element = (XmlElement)ranges.AppendChild(doc.CreateElement("Range"));
                        element.SetAttribute("from", ((Range)entry).From);
                        element.SetAttribute("to", ((Range)entry).To);
                    }
                    else if (entry is Mask)
                    {
                        element = (XmlElement)masks.AppendChild(doc.CreateElement("Mask"));
                        element.SetAttribute("ip", ((Mask)entry).IP);
                        element.SetAttribute("mask", ((Mask)entry).SubnetMask);
                    }
                    else
                    {
                        element = (XmlElement)singleIPs.AppendChild(doc.CreateElement("SingleIP"));
                        element.SetAttribute("ip", ((SingleIP)entry).IP);
                    }
                }

                string certThumb = "";
                ConfigurationManager.RefreshSection("ClientSection");
                foreach (ClientEntry clientEntry in ((ClientSection)ConfigurationManager.GetSection("ClientSection")).ClientEntries)
                {
                    if (clientEntry.ClientID.ToString().ToLower() == mClientID)
                        certThumb = clientEntry.CertThumb;
                }

                if (mUILogic.LogonDMZForClientAccess(mWCFClient, mClientID))
                {
                    SecurityHelper.CertEncryptXML(doc, certThumb);
                    mWCFClient.WCFForwarder.SaveClientConfig(doc.OuterXml, ConfigType.clientAcc, mClientID);
                    MessageBox.Show("Changes are applied to the client access list.");
                    Close();
                }
                else
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }

        public class Range
        {
            [Description("From IP")]
            public string From { get; set; }
            [Description("To IP")]
            public string To { get; set; }
        }

        public class Mask
        {
            [Description("IP")]
            public string IP { get; set; }
            [Description("Mask")]
            public string SubnetMask { get; set; }
        }

        public class SingleIP
        {
            [Description("IP")]
            public string IP { get; set; }
        }
    }
}
