/*
 * Drives the configurator's host and client trees and the detail panel beside them. AddTreeItems
 * lists the hosts and clients registered in the local config file. ConnectHost and ConnectClient
 * then log on over a forwarder channel, fetch and decrypt each remote configuration, keep it in
 * the item's Tag and add one child per TargetEntry. Load methods build detail controls from that
 * in-memory XML, and save methods write edits back into it before sending an encrypted clone.
 * Shared state includes the current host and client items, two ID-keyed item tables that exist
 * only after AddTreeItems, one channel for all clients and the last launched viewer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Windows;
using System.Net;
using System.Diagnostics;
using System.ServiceModel;
using System.Security.Cryptography.X509Certificates;
using System.Configuration;
using System.ServiceProcess;
using System.Reflection;
using System.Threading;
using System.Collections;
using System.Runtime.CompilerServices;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Logic for Treeview, Create and Load Clients and Hosts
    /// </summary>
    public class UILogic
    {
        #region Properties

        /// <summary>
        /// XmlNode of Config from Configurator Connector
        /// </summary>
        public XmlNode Configurator
        {
            // Synchronized accessors lock on this instance. Other properties have no locking.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mConfigurator; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mConfigurator = value; }
        }

        /// <summary>
        /// DMZ Wizzard Option
        /// </summary>
        public DMZWizardOption DMZWizard
        {
            // AddHostInClientTarget reads this after the DMZ wizard closes; the wizard is handed
            // this instance when it is created. The field starts as Unkonwn and no method in this
            // class assigns it, so any other value arrives through this setter and stays until the
            // setter is called again.
            get { return mDMZWizard; }
            set { mDMZWizard = value; }
        }

        /// <summary>
        /// Add DMZ
        /// </summary>
        public bool AddDMZ
        {
            // RegisterHost and RegisterClient each read this twice, once before and once after
            // their connect step, to decide whether DMZ authorisation nodes are written. No method
            // in this class assigns it, so it keeps the value of the last setter call across any
            // number of registrations.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mAddDMZ; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mAddDMZ = value; }
        }

        /// <summary>
        /// New hostID for registration
        /// </summary>
        public Guid NewHost
        {
            // RegisterHost reads this after its dialog closes and registers only a value other
            // than the all-zero GUID. It lowercases the string form so that it matches the keys of
            // the host table and the hostID attributes written into the local config file.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mNewHost; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mNewHost = value; }
        }

        /// <summary>
        /// New clientID for registration
        /// </summary>
        public Guid NewClient
        {
            // RegisterClient resets this to the all-zero GUID before opening its dialog and reads
            // it once the dialog has closed. A dialog that never calls the setter therefore leaves
            // nothing to register, and the method ends without touching the config file or the
            // trees.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mNewClient; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mNewClient = value; }
        }

        /// <summary>
        /// New Certificate (Thumb) for registration
        /// </summary>
        public string NewCertificate
        {
            // Certificate thumb that both registration methods read after their dialogs close. It
            // is written into the new HostEntry or ClientEntry of the local config file, where the
            // save methods later look it up to encrypt outgoing configs, and it is also passed to
            // any DMZ authorisation nodes created during registration.
            get { return mNewCertificate; }
            set { mNewCertificate = value; }
        }

        /// <summary>
        /// Routed Event to select treeview item
        /// </summary>
        public RoutedEventHandler SelectedEvent
        {
            // Handler attached to the Selected event of every tree item this class creates, roots
            // and targets included. Each += copies the delegate held at that moment, so the
            // property has to be set before AddTreeItems runs. Items built earlier keep whatever
            // handler was set when they were made.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mSelectedEvent; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mSelectedEvent = value; }
        }

        /// <summary>
        /// Routed Event to  mouse up double clicked treeview item.
        /// </summary>
        public MouseButtonEventHandler MouseUpEvent
        {
            // One handler is wired to both MouseLeftButtonUp and MouseRightButtonDown on every
            // created item. It therefore runs for a left-button release as well as for a
            // right-button press, and it has to tell the two apart from its event arguments if it
            // treats them differently.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mMouseUpEvent; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mMouseUpEvent = value; }
        }

        /// <summary>
        /// Selected Connection Type VNC, RDP, WEB, etc.
        /// </summary>
        public ConnectionType SelectedConnectionType
        {
            // LoadClientItem sets this from the target port of the target it displays, and
            // ConnectTarget launches a viewer only when the value is not UNKNOWN. The value
            // therefore belongs to the last client target loaded into the detail panel.
            [MethodImpl(MethodImplOptions.Synchronized)]
            get { return mSelectedConnectionType; }
            [MethodImpl(MethodImplOptions.Synchronized)]
            set { mSelectedConnectionType = value; }
        }

        /// <summary>
        /// StatusBarItem to count all connected hosts.
        /// </summary>
        public StatusBarItem BarConnectedHost
        {
            // Its Content holds the number of connected hosts as text. ConnectHost adds one and
            // UnregHost subtracts one by going through Convert.ToInt32 and back to a string, so
            // the content must stay numeric. Example: starting from "0", two first-time host
            // connects show "2".
            get { return mBarConnectedHost; }
            set { mBarConnectedHost = value; }
        }

        /// <summary>
        /// MainGrid.
        /// </summary>
        public Grid MainGrid
        {
            // Besides carrying the wait cursor, the grid is how this class reaches the main
            // window. Several methods cast MainGrid.Parent to Grid and that grid's Parent to
            // frmMain, so the grid must sit inside a Grid that is the window's own content, or
            // those casts fail.
            get { return mMainGrid; }
            set { mMainGrid = value; }
        }

        /// <summary>
        /// Treeview WPF control from MainForm.
        /// </summary>
        public TreeView HostMainTreeView
        {
            // Later methods take Items[0] as the host root, so the root added by AddTreeItems has
            // to stay the first item of this tree. Host items are the root's children, and each
            // connected host's targets are children of that host item.
            get { return mHostMainTreeView; }
            set { mHostMainTreeView = value; }
        }
        /// <summary>
        /// Treeview WPF control from MainForm.
        /// </summary>
        public TreeView ClientMainTreeView
        {
            // Items[0] is taken as the client root, whose children are client items with their
            // target items below them. RestartLocalClient counts the root's children to size its
            // wait, and RegisterClient adds new clients under this same root.
            get { return mClientMainTreeView; }
            set { mClientMainTreeView = value; }
        }

        /// <summary>
        /// Currently selected Host TreeviewItem.
        /// </summary>
        public TreeViewWithIcons HostCurrentItem
        {
            // The host item or host target that host-side actions operate on. LoadHostItem,
            // LoadHostConfig and AddHostTarget set it. Context menu clicks act on this item rather
            // than on the item that owns the clicked menu, so it reflects the last load.
            get { return mHostCurrentItem; }
            set { mHostCurrentItem = value; }
        }

        /// <summary>
        /// Currently selected Client TreeviewItem.
        /// </summary>
        public TreeViewWithIcons ClientCurrentItem
        {
            // The client item or client target that client-side actions operate on. Besides the
            // load methods, SaveClientItem, SaveClientConfig and AddHostInClientTarget reassign it
            // to the client item, because SaveCurrentClientConfig takes its document, client ID
            // and channel from here.
            get { return mClientCurrentItem; }
            set { mClientCurrentItem = value; }
        }

        /// <summary>
        /// Panel for detail informations.
        /// </summary>
        public Canvas DetailPanel
        {
            // Each Load method, both remove-target methods and both add-target methods clear this
            // panel. The Load methods then add exactly one detail control and size the panel to
            // that control.
            get { return mDetailPanel; }
            set { mDetailPanel = value; }
        }



        #endregion

        #region Constructor

        TreeView mHostMainTreeView;
        TreeView mClientMainTreeView;
        Grid mMainGrid;
        Canvas mDetailPanel;
        StatusBarItem mBarConnectedHost;
        TreeViewWithIcons mHostCurrentItem;
        TreeViewWithIcons mClientCurrentItem;
        RoutedEventHandler mSelectedEvent;
        MouseButtonEventHandler mMouseUpEvent;
        ConnectionType mSelectedConnectionType;
        Guid mNewHost;
        Guid mNewClient;
        string mNewCertificate;

        /// <summary>
        /// Configurator node chosen in the dialog that ShowConfigSelection opens. AddHostToConfig
        /// and AddClientToConfig read its id attribute as the target configuration ID, and treat
        /// null as no choice.
        /// </summary>
        XmlNode mConfigurator = null;
        bool mAddDMZ = false;

        /// <summary>
        /// Viewer process started by ConnectTargetAsProcess. Each launch replaces the reference,
        /// and DisconnectTargetAsProcess kills whatever it currently points to.
        /// </summary>
        Process mExternalProc = null;
        /// <summary>
        /// Host tree items keyed by lowercase host ID string. AddTreeItems rebuilds it,
        /// RegisterHost adds to it and UnregHost removes from it. ConnectClient looks up each
        /// target's hostID here to link the client target to its host item.
        /// </summary>
        Hashtable mHostList = null;
        /// <summary>
        /// Client tree items keyed by client ID string. AddTreeItems rebuilds it, RegisterClient
        /// adds to it and UnregClient removes from it. AddClientSection skips writing the file when
        /// its ID is already a key here.
        /// </summary>
        Hashtable mClientList = null;

        /// <summary>
        /// Created and started only in AddTreeItems. Until then it is null, so client connects,
        /// saves, restarts and the access dialog all need the trees built first.
        /// </summary>
        WCFClient mClientWCFClient = null;
        /// <summary>
        /// Starts as Unkonwn; the DMZWizard property exposes it to the wizard and to
        /// AddHostInClientTarget.
        /// </summary>
        DMZWizardOption mDMZWizard = DMZWizardOption.Unkonwn;

        /// <summary>
        /// Constructor output = none.
        /// </summary>
        public UILogic()
        {

        }

        #endregion

        #region Tree Methods


        /// <summary>
        /// Method to add hosts and clients to the trees.
        /// </summary>
        public void AddTreeItems()
        {
            TreeViewWithIcons hostRoot = null;
            TreeViewWithIcons clientRoot = null;
            HostSection hostSec;
            ClientSection clientSec;

            try
            {
                // The table is replaced on every call, so its keys reflect only the entries read
                // in this pass; items created in an earlier pass are no longer found by ID.
                mHostList = new Hashtable();

                #region add hosts

                // Root items carry no Tag and are marked neither host nor parent. That sets them
                // apart from host and client items, which are parents, and from targets, which are
                // not parents but carry an XmlNode Tag.
                hostRoot = new TreeViewWithIcons();
                hostRoot.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                hostRoot.HeaderText = "Conciliator (Hosts)";
                hostRoot.TextBlock.FontSize = 13;
                hostRoot.Selected += this.mSelectedEvent;
                hostRoot.MouseLeftButtonUp += this.mMouseUpEvent;
                hostRoot.MouseRightButtonDown += this.mMouseUpEvent;

                hostRoot.IsParent = false;
                hostRoot.IsHost = false;

                HostMainTreeView.Items.Add(hostRoot);

                // RefreshSection makes GetSection re-read the config file, which this class
                // rewrites directly with XmlDocument.Save.
                ConfigurationManager.RefreshSection("HostSection");
                hostSec = (HostSection)ConfigurationManager.GetSection("HostSection");

                // Hosts are listed in file order but not connected here. AddHost leaves the Tag
                // empty, so a host's configuration and targets appear only after ConnectHost has
                // run for it.
                foreach (HostEntry entry in hostSec.HostEntries)
                {
                    // Entries carrying the placeholder GUID are skipped and never shown. The same
                    // check appears wherever Host or Client sections are read.
                    if (entry.HostID.ToString() != "12345678-1234-1234-1234-123456789012")
                    {
                        string hostID = entry.HostID.ToString();
                        string hostName = entry.Name.ToString();

                        // If the same ID appears twice in the config, only the first entry gets a
                        // tree item.
                        if (!mHostList.ContainsKey(hostID))
                        {
                            // AddHost logs its own failures and returns the item it had built, so
                            // a failure there does not stop this loop; whatever it returns is
                            // stored under the ID as is.
                            TreeViewWithIcons hostItem = AddHost(hostRoot, hostID, hostName);
                            mHostList.Add(hostID, hostItem);
                        }
                    }
                }
                #endregion

                #region add clients

                mClientList = new Hashtable();

                // The client root mirrors the host root: no Tag, not a host, not a parent, and the
                // same three event handlers.
                clientRoot = new TreeViewWithIcons();
                clientRoot.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                clientRoot.HeaderText = "Conciliator (Clients)";
                clientRoot.TextBlock.FontSize = 13;
                clientRoot.Selected += this.mSelectedEvent;
                clientRoot.MouseLeftButtonUp += this.mMouseUpEvent;
                clientRoot.MouseRightButtonDown += this.mMouseUpEvent;

                clientRoot.IsParent = false;
                clientRoot.IsHost = false;

                ClientMainTreeView.Items.Add(clientRoot);

                // One shared WCFClient serves all clients. Each host instead gets its own
                // WCFClient when it connects.
                mClientWCFClient = new WCFClient();
                // The shared client channel is started here and then handed to every client item.
                // ConnectClient, SaveCurrentClientConfig, RestartClient and ShowClientAccess all
                // work through it, so none of them can run before this point.
                mClientWCFClient.StartHost();

                ConfigurationManager.RefreshSection("ClientSection");
                clientSec = (ClientSection)ConfigurationManager.GetSection("ClientSection");

                // As with hosts, clients are added unconnected. Each item shows its stored name,
                // or its ID when the name is empty, until ConnectClient replaces the header with
                // the ClientPlace setting from the remote configuration.
                foreach (ClientEntry clientEntry in clientSec.ClientEntries)
                {
                    if (clientEntry.ClientID.ToString() != "12345678-1234-1234-1234-123456789012")
                    {
                        string clientID = clientEntry.ClientID.ToString();
                        string clientName = clientEntry.Name.ToString();

                        if (!mClientList.ContainsKey(clientID))
                        {
                            TreeViewWithIcons clientItem = AddClient(clientRoot, hostRoot, clientID, clientName, mClientWCFClient);
                            mClientList.Add(clientID, clientItem);
                        }
                    }
                }


                #endregion
            }
            catch (Exception e)
            {
                // Failures are rethrown as a new Exception whose message names assembly, class and
                // method and appends the original message, keeping the original as InnerException.
                // Most methods below repeat this. ClientContextMenu_Click, HostContextMenu_Click,
                // ClientTargetDblClick, AddHost and AddHostInClientTarget only log instead, and
                // GetAppPath only writes to the console.
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Method for AddClient.
        /// </summary>
        /// <param name="clientRoot">Treeview WPF Client.</param>
        /// <param name="hostRoot">Treeview WPF Host.</param>
        /// <param name="targetClientID">ClientID.</param>
        /// <param name="clientName">Description.</param>
        /// <param name="wcfClient">WCFClient connection.</param>
        /// <returns>TreeviewItem.</returns>
        private TreeViewWithIcons AddClient(TreeViewWithIcons clientRoot, TreeViewWithIcons hostRoot, string targetClientID, string clientName, WCFClient wcfClient)
        {
            TreeViewWithIcons clientItem = null;

            try
            {
                #region add client for host

                // The item is built completely before it is added under clientRoot, so if any step
                // throws, nothing has been added to the tree.
                clientItem = new TreeViewWithIcons();
                clientItem.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                clientItem.HeaderText = clientName;
                // An empty stored name falls back to the ID so the header is never blank. The ID
                // also goes into ToolTip, from which the reload handler, SaveCurrentClientConfig,
                // RestartClient and UnregClient later read the client ID back.
                if (clientName == "")
                {
                    clientItem.HeaderText = targetClientID;
                }

                clientItem.ToolTip = targetClientID;
                clientItem.TextBlock.FontSize = 13;
                clientItem.Selected += this.mSelectedEvent;
                clientItem.MouseLeftButtonUp += this.mMouseUpEvent;
                clientItem.MouseRightButtonDown += this.mMouseUpEvent;
                // Each client gets its own menu instance. Whether it contains the DMZ entry is
                // decided by IsDMZ when the item is created, so the menu does not change if the
                // DMZ tab is shown or hidden afterwards.
                clientItem.ContextMenu = this.CreateClientContextMenu();
                clientItem.IsHost = false;
                // IsParent marks client items as holders of targets. AddHostInClientTarget and
                // AddNewHostInClient refuse to add targets unless the current client item has this
                // flag set.
                clientItem.IsParent = true;
                // The shared channel is stored on the item so that SaveCurrentClientConfig can
                // take it from whichever client is current.
                clientItem.WCFClient = wcfClient;

                clientRoot.Items.Add(clientItem);


                #endregion
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return clientItem;
        }

        /// <summary>
        /// Connect Client.
        /// </summary>
        /// <param name="clientRoot">Treeview WPF Client.</param>
        /// <param name="clientItem">TreeviewItem client.</param>
        /// <param name="hostRoot">Treeview WPF Host.</param>
        /// <param name="targetClientID">ClientID.</param>
        public void ConnectClient(TreeViewWithIcons clientRoot, TreeViewWithIcons clientItem, TreeViewWithIcons hostRoot, string targetClientID)
        {
            XmlDocument[] xmlDoclist;
            XmlDocument xmlDoc;
            XmlNodeList tempList;
            XmlNode node;
            string description;
            TreeViewWithIcons item;
            WCFClient wcfClient;
            bool loginOk;

            try
            {
                // The wait cursor set here is reset on the normal path, before the empty-config
                // throw and in the catch, so every exit restores the arrow.
                MainGrid.Cursor = Cursors.Wait;

                wcfClient = mClientWCFClient;

                // Client access requires a DMZ logon for this client ID on the shared channel
                // before the configuration is fetched. A refusal only shows a message and leaves
                // the item as it was, without throwing.
                loginOk = LogonDMZForClientAccess(wcfClient, targetClientID);

                if (loginOk)
                {
                    string xmlconfig = wcfClient.WCFForwarder.GetClientConfig(ConfigType.Client, targetClientID);

                    // An empty string from the service is treated as "client not reachable" and
                    // raised as an error. The item is then left unchanged.
                    if (xmlconfig == "")
                    {
                        MainGrid.Cursor = Cursors.Arrow;
                        string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                        message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "The client is currently not connectable!");
                        throw (new Exception(message));
                    }

                    // Whitespace is preserved while loading, before decryption, so the encrypted
                    // payload and formatting are kept as received.
                    xmlDoc = new XmlDocument();
                    xmlDoc.PreserveWhitespace = true;
                    xmlDoc.LoadXml(xmlconfig);
                    SecurityHelper.CertDecryptXML(xmlDoc);

                    xmlDoclist = new XmlDocument[] { xmlDoc };

                    // Tag on a client or host item is always an XmlDocument array whose element 0
                    // is the decrypted application config. Tag on a target item is its TargetEntry
                    // XmlNode. Other methods cast on this basis.
                    clientItem.Tag = xmlDoclist;
                    string applicationGuid = targetClientID;
                    // Old target children are dropped before the rebuild, so a reconnect shows
                    // exactly the TargetEntry elements of the freshly fetched document, and each
                    // target's host link is resolved again.
                    clientItem.Items.Clear();
                    // The connected flag and ToolTip are set as soon as the document is attached,
                    // before ClientPlace and the targets are read.
                    clientItem.IsConnected = true;
                    clientItem.ToolTip = applicationGuid;
                    //Name der Plaztzierung
                    tempList = xmlDoc.SelectNodes("configuration/appSettings/add[@key = 'ClientPlace']");
                    // This assumes the config has a ClientPlace appSetting, and throws otherwise.
                    // A changed place name is written back to the local ClientSection as the
                    // display name.
                    string clientPlace = tempList.Item(0).Attributes.GetNamedItem("value").Value;

                    // A place name that differs from the header is written to the name attribute
                    // of this client's entry in the local file, so the next AddTreeItems shows the
                    // place name. Example: a newly registered client headed by its ID gets its
                    // place name on its first connect.
                    if (clientItem.HeaderText != clientPlace)
                    {
                        this.UpdateClientSection(applicationGuid, clientPlace);
                        clientItem.HeaderText = clientPlace;
                    }


                    #region Add ClientTarget-Item

                    // Each TargetEntry of the decrypted document becomes a child item whose Tag is
                    // the live XmlNode, so edits made through the detail panel change this
                    // document directly.
                    tempList = xmlDoc.SelectNodes("configuration/TargetSection/TargetEntries/TargetEntry");

                    foreach (XmlNode xmlnode in tempList)
                    {
                        node = xmlnode;
                        // Every TargetEntry needs description and hostID attributes. If either is
                        // absent, GetNamedItem returns null, the connect stops part-way through
                        // the targets and the error is rethrown wrapped.
                        description = node.Attributes.GetNamedItem("description").Value;
                        item = new TreeViewWithIcons();
                        item.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                        item.HeaderText = description;
                        item.TextBlock.FontSize = 13;
                        item.Tag = node;
                        item.IsHost = false;
                        item.IsParent = false;
                        item.Selected += this.mSelectedEvent;
                        item.MouseLeftButtonUp += this.mMouseUpEvent;
                        item.MouseRightButtonDown += this.mMouseUpEvent;
                        item.ContextMenu = this.CreateClientTargetContextMenu();
                        // Only client targets get a double-click handler. It launches a viewer
                        // through ConnectTarget, which relies on SelectedConnectionType from the
                        // last loaded target.
                        item.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(this.ClientTargetDblClick);
                        clientItem.Items.Add(item);

                        // The target's hostID is lowercased before lookup because mHostList keys
                        // are lowercase GUID strings. An unknown host starts host registration
                        // with that ID proposed.
                        description = node.Attributes.GetNamedItem("hostID").Value.ToLower();

                        if (!mHostList.ContainsKey(description))
                        {
                            // RegisterHost opens the add-host dialog, so a single connect can open
                            // one dialog for each unknown host in turn. A cancelled dialog makes
                            // RegisterHost return null, and the target then has no HostItem.
                            TreeViewWithIcons newHostItem = this.RegisterHost(description);
                            item.HostItem = newHostItem;
                        }
                        else
                        {
                            // A known host is linked whether or not that host is connected at this
                            // moment.
                            TreeViewWithIcons hostItem = (TreeViewWithIcons)mHostList[description];
                            item.HostItem = hostItem;
                        }
                    }

                    #endregion
                }
                else
                {
                    // A refused logon ends the method normally, so callers such as the reload
                    // handler go on as if the connect had succeeded.
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                // The cursor is reset here as well, because the exception skips the reset at the
                // end of the normal path.
                MainGrid.Cursor = Cursors.Arrow;
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Create Client Target contextmenu with items
        /// </summary>
        /// <returns>Contextmenu</returns>
        private ContextMenu CreateClientTargetContextMenu()
        {
            ContextMenu cm = null;

            try
            {
                // A fresh menu is built for every target item. ClientContextMenu_Click dispatches
                // on the MenuItem Name, so the names given here must match its switch cases
                // exactly.
                cm = new ContextMenu();

                MenuItem menuItem = new MenuItem();
                menuItem.Name = "mnuConnectItem";
                Image img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\connect.png");

                menuItem.Icon = img;
                menuItem.Header = "Connect Target";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);
                cm.Items.Add(menuItem);

                menuItem = new MenuItem();
                menuItem.Name = "mnuDisconnectItem";
                img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\disconnect.png");

                menuItem.Icon = img;
                menuItem.Header = "Disconnect Target";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);
                cm.Items.Add(menuItem);

                menuItem = new MenuItem();
                // The host target menu uses the same name, but each menu sends its clicks to its
                // own handler, so here it removes a client target and there a host target.
                menuItem.Name = "mnuRemoveTarget";
                img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\remove.png");

                menuItem.Icon = img;
                menuItem.Header = "Remove target";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);
                cm.Items.Add(menuItem);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return cm;
        }

        /// <summary>
        /// ContextMenu for Client Item
        /// </summary>
        /// <returns>Contextmenu</returns>
        private ContextMenu CreateClientContextMenu()
        {
            ContextMenu cm = null;

            try
            {
                cm = new ContextMenu();

                // Unregistering goes through UnregClient, which removes only the local
                // registration entry and the tree item; no call is made to the client.
                MenuItem menuItem = new MenuItem();
                menuItem.Name = "mnuUnregClient";
                Image img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\unregclient.png");

                menuItem.Icon = img;
                menuItem.Header = "Unregister client";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);
                cm.Items.Add(menuItem);

                menuItem = new MenuItem();
                // Client Accessibility opens the ClientAccess dialog with the current client item
                // and the shared client channel.
                menuItem.Name = "mnuClientAccess";
                img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\clientaccess.png");

                menuItem.Icon = img;
                menuItem.Header = "Client Accessibility";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);
                cm.Items.Add(menuItem);


                // Reload reconnects the current client and then redraws its configuration panel,
                // as handled in ClientContextMenu_Click.
                menuItem = new MenuItem();
                menuItem.Name = "mnuReload";
                img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\refresh.png");

                menuItem.Icon = img;
                menuItem.Header = "Reload";
                menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);

                cm.Items.Add(menuItem);


                // The add-to-configurator entry is offered only if the DMZ tab is visible while
                // this menu is being built.
                if (IsDMZ())
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuAddClientToConfig";
                    img = new Image();

                    img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\configurator.png");

                    menuItem.Icon = img;
                    menuItem.Header = "Add to configurator";
                    menuItem.Click += new RoutedEventHandler(this.ClientContextMenu_Click);

                    cm.Items.Add(menuItem);
                }

            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return cm;
        }

        /// <summary>
        /// Create Host Target contextmenu with items
        /// </summary>
        /// <returns>Contextmenu</returns>
        private ContextMenu CreateHostTargetContextMenu()
        {
            ContextMenu cm = null;

            try
            {
                cm = new ContextMenu();

                // Host targets reuse the add-to-client entry. With a target as the current host
                // item, AddHostInClientTarget copies just that one target into the selected client
                // instead of all of the host's targets.
                MenuItem menuItem = new MenuItem();
                menuItem.Name = "mnuAddHostInClientTarget";
                Image img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\client.png");

                menuItem.Icon = img;
                menuItem.Header = "add target to client";
                menuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);
                cm.Items.Add(menuItem);

                menuItem = new MenuItem();
                // Remove target here goes to HostContextMenu_Click and thus to DelHostTarget,
                // which changes only the in-memory host document.
                menuItem.Name = "mnuRemoveTarget";
                img = new Image();

                img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\remove.png");

                menuItem.Icon = img;
                menuItem.Header = "Remove target";
                menuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);
                cm.Items.Add(menuItem);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return cm;
        }

        /// <summary>
        /// ContextMenu for Host Item
        /// </summary>
        /// <returns>Contextmenu</returns>
        private ContextMenu CreateHostContextMenu(TreeViewWithIcons hostItem)
        {
            // ConnectHost rebuilds this menu after each successful connect, so the host's
            // connection state at build time decides which entries exist.
            ContextMenu cm = null;

            try
            {
                cm = new ContextMenu();

                // The add-target entries appear only on connected hosts, because they need the
                // loaded host document.
                if (hostItem.IsConnected)
                {
                    MenuItem menuItem = new MenuItem();
                    menuItem.Name = "mnuAddHostInClientTarget";
                    Image img = new Image();

                    img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\client.png");

                    menuItem.Icon = img;
                    menuItem.Header = "add target to client";
                    menuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);
                    cm.Items.Add(menuItem);

                    menuItem = new MenuItem();
                    menuItem.Name = "mnuAddNewTarget";
                    img = new Image();

                    img.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");

                    menuItem.Icon = img;
                    menuItem.Header = "Add new target";
                    menuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);
                    cm.Items.Add(menuItem);
                }

                // Unregister and Reload are offered in any connection state. Reload on an
                // unconnected host goes through ConnectHost exactly like a first connect, with a
                // new channel and an authorisation check.
                MenuItem hostMenuItem = new MenuItem();
                hostMenuItem.Name = "mnuUnregHost";
                Image hostMenuImage = new Image();

                hostMenuImage.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\unreghost.png");

                hostMenuItem.Icon = hostMenuImage;
                hostMenuItem.Header = "Unregister host";
                hostMenuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);
                cm.Items.Add(hostMenuItem);

                hostMenuItem = new MenuItem();
                hostMenuItem.Name = "mnuReload";
                hostMenuImage = new Image();

                hostMenuImage.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\refresh.png");

                hostMenuItem.Icon = hostMenuImage;
                hostMenuItem.Header = "Reload";
                hostMenuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);

                cm.Items.Add(hostMenuItem);


                // As on clients, the DMZ entry depends on whether the DMZ tab is visible at build
                // time.
                if (IsDMZ())
                {
                    hostMenuItem = new MenuItem();
                    hostMenuItem.Name = "mnuAddHostToConfig";
                    hostMenuImage = new Image();

                    hostMenuImage.Source = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\configurator.png");

                    hostMenuItem.Icon = hostMenuImage;
                    hostMenuItem.Header = "Add to configurator";
                    hostMenuItem.Click += new RoutedEventHandler(this.HostContextMenu_Click);

                    cm.Items.Add(hostMenuItem);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return cm;
        }

        /// <summary>
        /// ContextMenue hander for Client Target.
        /// </summary>
        /// <param name="sender">MenuItem.</param>
        /// <param name="e">Eventhandler.</param>
        private void ClientContextMenu_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The event is marked handled so the click does not bubble to parent menus or tree
                // items.
                e.Handled = true;
                // The cast holds because this handler is attached only to MenuItems built by the
                // menu methods above; the item's Name selects the action.
                switch (((MenuItem)sender).Name)
                {
                    case ("mnuConnectItem"):
                        this.ConnectTarget();
                        break;
                    case ("mnuDisconnectItem"):
                        this.DisconnectTarget();
                        break;
                    case ("mnuAddNewTarget"):
                        this.AddNewHostInClient(mSelectedEvent);
                        break;
                    case ("mnuRemoveTarget"):
                        this.DelClientTarget();
                        break;
                    case ("mnuUnregClient"):
                        this.UnregClient();
                        break;
                    case ("mnuAddClientToConfig"):
                        this.AddClientToConfig();
                        break;
                    case ("mnuClientAccess"):
                        this.ShowClientAccess();
                        break;
                    case ("mnuReload"):
                        try
                        {
                            // Reload re-fetches the config from the service and then redraws the
                            // config panel. Any failure is shown as "not connectable" instead of
                            // being rethrown.
                            this.ConnectClient((TreeViewWithIcons)ClientMainTreeView.Items[0], ClientCurrentItem, (TreeViewWithIcons)HostMainTreeView.Items[0], ClientCurrentItem.ToolTip.ToString());
                            this.LoadClientConfig(ClientCurrentItem);
                        }
                        catch
                        {
                            MessageBox.Show("The client is currently not connectable!");
                        }

                        break;
                }
            }
            catch (Exception exe)
            {
                // Errors from the actions are logged and swallowed here, so a failure the action
                // did not report itself leaves no trace beyond the log.
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, exe.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }
        #endregion

        #region Host Methods

        /// <summary>
        /// Method for AddHost.
        /// </summary>
        /// <param name="hostRoot">Treeview WPF Host.</param>
        /// <param name="hostID">HostID.</param>
        /// <param name="hostName">Description.</param>
        /// <returns>TreeviewItem.</returns>
        private TreeViewWithIcons AddHost(TreeViewWithIcons hostRoot, string hostID, string hostName)
        {
            TreeViewWithIcons hostItem = null;

            try
            {
                #region add host first only

                // Built completely before it is added under hostRoot, like client items.
                hostItem = new TreeViewWithIcons();
                hostItem.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                hostItem.HeaderText = hostName;
                if (hostName == "")
                {
                    hostItem.HeaderText = hostID;
                }

                // The host ID goes into ToolTip; the reload handler, RestartHost and UnregHost
                // read it back from there.
                hostItem.ToolTip = hostID;
                hostItem.TextBlock.FontSize = 13;
                hostItem.Selected += this.mSelectedEvent;
                hostItem.MouseLeftButtonUp += this.mMouseUpEvent;
                hostItem.MouseRightButtonDown += this.mMouseUpEvent;
                // The menu is created while the host is still unconnected, so it lacks the
                // add-target entries until ConnectHost replaces it.
                hostItem.ContextMenu = this.CreateHostContextMenu(hostItem);
                // Host items have IsHost and IsParent set; AddHostInClientTarget and AddHostTarget
                // use IsParent to tell a host from one of its targets.
                hostItem.IsHost = true;
                hostItem.IsParent = true;

                hostRoot.Items.Add(hostItem);

                #endregion
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                // Unlike most methods here, a failure is only logged, and the method returns
                // whatever item it had, which may be null or not yet in the tree.
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }

            return hostItem;
        }

        /// <summary>
        /// Connect Host.
        /// </summary>
        /// <param name="hostRoot">Treeview WPF Host.</param>
        /// <param name="hostItem">TreeviewItem host.</param>
        /// <param name="hostID">HostID.</param>
        public void ConnectHost(TreeViewWithIcons hostRoot, TreeViewWithIcons hostItem, string hostID)
        {
            XmlDocument[] xmlDoclist;
            XmlDocument xmlDoc;
            XmlNodeList tempList;
            XmlNode node;
            string description;
            TreeViewWithIcons item;
            WCFClient wcfClient;
            string xmlreceived;
            bool checkOk;
            bool loginOk;
            bool wasConnected;

            try
            {
                MainGrid.Cursor = Cursors.Wait;

                checkOk = false;
                // The flag is captured before anything changes it. The catch below clears
                // IsConnected, so after a failed reload the next attempt takes the first-connect
                // path again, with a new channel and an authorisation check.
                wasConnected = hostItem.IsConnected;

                // A host that is not yet connected gets a new channel and must pass the DMZ
                // authorisation check first. An already connected host reuses its channel and
                // skips the check, but still logs on.
                if (!hostItem.IsConnected)
                {
                    // Each new host channel carries its host ID, assigned before StartHost; the
                    // shared client channel gets no ID in this class.
                    wcfClient = new WCFClient();
                    wcfClient.HostID = hostID;
                    wcfClient.StartHost();
                    // The authorisation check and the logon are separate forwarder calls, and both
                    // must return true before the configuration is requested.
                    checkOk = this.CheckAuthDMZConfiguratorForHost(wcfClient, hostID);
                }
                else
                {
                    wcfClient = hostItem.WCFClient;
                    checkOk = true;
                }

                if (checkOk)
                {
                    loginOk = this.LogonDMZForHostAccess(wcfClient, hostID);
                }
                else
                {
                    loginOk = false;
                }

                if (loginOk)
                {
                    xmlDoc = null;
                    xmlreceived = "";

                    // An empty string is the only result treated as not connectable. Any other
                    // content is parsed as XML, and a parse or decryption failure reaches the
                    // catch below.
                    xmlreceived = wcfClient.WCFForwarder.GetConfig(ConfigType.Application);

                    if (xmlreceived != "")
                    {
                        // The channel and connected flag are stored only after a non-empty config
                        // arrives.
                        hostItem.WCFClient = wcfClient;
                        hostItem.IsConnected = true;

                        xmlDoc = new XmlDocument();
                        xmlDoc.PreserveWhitespace = true;
                        xmlDoc.LoadXml(xmlreceived);
                        SecurityHelper.CertDecryptXML(xmlDoc);

                        xmlDoclist = new XmlDocument[] { xmlDoc };

                        // Children are cleared before the Tag is replaced and the targets rebuilt,
                        // so a reload reflects exactly the fetched TargetEntry elements.
                        hostItem.Items.Clear();
                        hostItem.Tag = xmlDoclist;
                        // The context menu is rebuilt because the add-target entries are only
                        // included for connected hosts.
                        hostItem.ContextMenu = this.CreateHostContextMenu(hostItem);

                        // HostPlace must exist in the host configuration. It is read before the
                        // target loop, so if it is absent the connect stops before any target is
                        // added.
                        tempList = xmlDoc.SelectNodes("configuration/appSettings/add[@key = 'HostPlace']");
                        string hostPlace = tempList.Item(0).Attributes.GetNamedItem("value").Value;

                        #region Add HostTarget-Item
                        tempList = xmlDoc.SelectNodes("configuration/TargetSection/TargetEntries/TargetEntry");

                        foreach (XmlNode xmlnode in tempList)
                        {
                            node = xmlnode;
                            description = node.Attributes.GetNamedItem("description").Value;
                            item = new TreeViewWithIcons();
                            item.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                            item.HeaderText = description;
                            item.TextBlock.FontSize = 13;
                            item.Tag = node;
                            // Host targets are marked IsHost, get the host target menu and, unlike
                            // client targets, no double-click handler.
                            item.IsHost = true;
                            item.IsParent = false;
                            item.Selected += this.mSelectedEvent;
                            item.MouseLeftButtonUp += this.mMouseUpEvent;
                            item.MouseRightButtonDown += this.mMouseUpEvent;
                            item.ContextMenu = this.CreateHostTargetContextMenu();
                            hostItem.Items.Add(item);
                        }
                        #endregion

                        // The status bar holds the count of connected hosts as text. It is
                        // incremented when a host that was not connected connects; a reload of an
                        // already connected host leaves it.
                        if (!wasConnected)
                            BarConnectedHost.Content = (Convert.ToInt32(BarConnectedHost.Content) + 1).ToString();

                        // As for clients, a changed place name is written to the host's name
                        // attribute in the local file and then shown as the header.
                        if (hostItem.HeaderText != hostPlace)
                        {
                            this.UpdateHostSection(hostID, hostPlace);
                            hostItem.HeaderText = hostPlace;
                        }
                    }
                    else
                    {
                        MainGrid.Cursor = Cursors.Arrow;
                        string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                        message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, "The host is currently not connectable!");
                        // The flag is cleared before throwing; the catch below clears it again and
                        // rethrows, nesting the message built here inside its own.
                        hostItem.IsConnected = false;
                        throw (new Exception(message));
                    }
                }
                else
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                // Any failure marks the host as disconnected. The rethrown exception does not
                // carry the inner exception, so only the message survives.
                hostItem.IsConnected = false;
                MainGrid.Cursor = Cursors.Arrow;
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message));
            }
        }

        /// <summary>
        /// Get local system ip.
        /// </summary>
        /// <returns>string target path</returns>
        private string getLocalIP()
        {
            // The address found here is sent as the network address in the authorisation check and
            // in both logon calls. It is resolved again on every call from the DNS entry of the
            // local host name.
            string localIP = "";

            try
            {
                string hostName = System.Net.Dns.GetHostName();
                // GetHostEntry can also list IPv6 addresses. Those pass the filter below, so one
                // of them becomes the result if it comes last in the list.
                IPHostEntry ipEntry = Dns.GetHostEntry(hostName);
                {
                    foreach (IPAddress ipaddress in ipEntry.AddressList)
                    {
                        // Loopback and link-local ("169...") addresses are skipped. The last
                        // remaining address in the list wins, and the result is empty if none
                        // qualifies. An address string shorter than three characters would make
                        // Substring throw.
                        if (ipaddress.ToString() != "127.0.0.1" && ipaddress.ToString().Substring(0, 3) != "169")
                        {
                            localIP = ipaddress.ToString();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return localIP;
        }

        /// <summary>
        /// Method CreateImage to Images in Treeview.
        /// </summary>
        /// <param name="path">URI path of ImageFile.</param>
        /// <returns>BitmapImage of Control.</returns>
        public BitmapImage CreateImage(string path)
        {
            BitmapImage img = null;

            try
            {
                img = new BitmapImage();
                // UriSource has to be set between BeginInit and EndInit. new Uri rejects a
                // relative path, so callers pass an absolute one built from the application base
                // directory.
                img.BeginInit();
                img.UriSource = new Uri(path);
                img.EndInit();
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return img;
        }

        /// <summary>
        /// Load Client from treescroller.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void LoadClientItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                // The panel is emptied first, so a failure further down leaves it blank instead of
                // still showing the previous item.
                DetailPanel.Children.Clear();

                // The item becomes current even if it has no Tag; in that case the panel simply
                // stays empty.
                mClientCurrentItem = selectedItem;

                if (selectedItem.Tag != null)
                {
                    ClientItem detailPanelItem;
                    // The cast requires a client target, whose Tag is its TargetEntry node; a
                    // connected client item holds a document array and would fail this cast.
                    XmlNode currentXmlNode = (XmlNode)selectedItem.Tag;

                    string description = currentXmlNode.Attributes.GetNamedItem("description").Value;
                    string sourceIP = currentXmlNode.Attributes.GetNamedItem("sourceIP").Value;
                    // Ports and flags are parsed from attribute strings. An absent attribute or a
                    // value that does not parse throws, and the error is rethrown wrapped with the
                    // panel left empty.
                    int sourcePort = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("sourcePort").Value);
                    string targetIP = currentXmlNode.Attributes.GetNamedItem("targetIP").Value;
                    int targetPort = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("targetPort").Value);
                    bool targetSSL = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("targetSSL").Value);
                    bool isActive = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("active").Value);
                    // hostID must be a valid GUID string; placeholder targets from
                    // AddNewHostInClient carry the all-zero GUID, which parses.
                    Guid hostID = new Guid(currentXmlNode.Attributes.GetNamedItem("hostID").Value);

                    int sourceSSLPort = 0;

                    // sourceSSLPort is read only when targetSSL is true, so non-SSL entries may
                    // lack it.
                    if (targetSSL)
                    {
                        sourceSSLPort = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("sourceSSLPort").Value);
                    }

                    // The connection type is inferred only from the well-known target port: 5900
                    // VNC, 3389 RDP, 80 WEB, 1433 SQL, 5631 PCA. Other ports disable Connect
                    // Target.
                    switch (targetPort)
                    {
                        case 5900:
                            this.mSelectedConnectionType = ConnectionType.VNC;
                            break;
                        case 3389:
                            this.mSelectedConnectionType = ConnectionType.RDP;
                            break;
                        case 80:
                            this.mSelectedConnectionType = ConnectionType.WEB;
                            break;
                        case 1433:
                            this.mSelectedConnectionType = ConnectionType.SQL;
                            break;
                        case 5631:
                            this.mSelectedConnectionType = ConnectionType.PCA;
                            break;
                        default:
                            this.mSelectedConnectionType = ConnectionType.UNKNOWN;
                            break;
                    }

                    // Only SSL targets pass sourceSSLPort to the detail control, matching the
                    // conditional read above.
                    if (targetSSL)
                    {
                        detailPanelItem = new ClientItem(this, selectedItem, description, sourceIP, sourcePort, targetIP, targetPort, targetSSL, sourceSSLPort, hostID, isActive);
                    }
                    else
                    {
                        detailPanelItem = new ClientItem(this, selectedItem, description, sourceIP, sourcePort, targetIP, targetPort, targetSSL, hostID, isActive);
                    }

                    // The panel is cleared at the start, so the count here is 0, and the offset
                    // and margin stay unused for a single panel.
                    int iCorr = 0;
                    if (DetailPanel.Children.Count != 0)
                    {
                        iCorr += DetailPanel.Children.Count * (Convert.ToInt32(detailPanelItem.Height) + 2);
                    }

                    if (DetailPanel.Children.Count != 0)
                        detailPanelItem.Margin = new Thickness(0, iCorr, 0, 0);

                    DetailPanel.Children.Add(detailPanelItem);
                    DetailPanel.Height = detailPanelItem.Height;
                    DetailPanel.Width = detailPanelItem.Width;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Load Client config.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void LoadClientConfig(TreeViewWithIcons selectedItem)
        {
            try
            {
                DetailPanel.Children.Clear();

                mClientCurrentItem = selectedItem;

                if (selectedItem.Tag != null)
                {
                    // Requires a connected client item, whose Tag is the document array set by
                    // ConnectClient; a target's XmlNode Tag would fail this cast.
                    XmlDocument[] xmldoclist = (XmlDocument[])selectedItem.Tag;
                    XmlDocument xmlClientDoc = xmldoclist[0];

                    // configuration/appsettings initialize
                    XmlNode currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='ServiceInterval']");
                    // Each setting is looked up by key and assumed to exist. An absent key makes
                    // SelectSingleNode return null, and the load is rethrown wrapped.
                    int serviceInterval = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                    string wcfForwarderBrokerHost = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                    bool wcfForwarderBrokerModus = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientPlace']");
                    string clientPlace = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientID']");
                    string clientID = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                    int keepAliveInterval = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                    string certDMZThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlClientDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    string certThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    // Although called on the CertThumb node, the path begins with //, so it still
                    // searches the whole document for ServerName.
                    currentXmlNode = currentXmlNode.SelectSingleNode("//configuration/appSettings/add[@key='ServerName']");
                    string serverName = currentXmlNode.Attributes.GetNamedItem("value").Value;

                    ClientConfig detailPanelItem = null;
                    xmldoclist = (XmlDocument[])selectedItem.Tag;

                    // Create DetailPanel with informations
                    detailPanelItem = new ClientConfig(this, selectedItem, serviceInterval, wcfForwarderBrokerHost, wcfForwarderBrokerModus, clientPlace, new Guid(clientID), keepAliveInterval, serverName, certDMZThumb, certThumb);

                    int iCorr = 0;
                    if (DetailPanel.Children.Count != 0)
                    {
                        iCorr += DetailPanel.Children.Count * (iCorr + 2);
                    }

                    if (DetailPanel.Children.Count != 0)
                        detailPanelItem.Margin = new Thickness(0, iCorr, 0, 0);

                    DetailPanel.Children.Add(detailPanelItem);
                    // The panel takes the detail control's size; every Load method ends with the
                    // same sizing.
                    DetailPanel.Height = detailPanelItem.Height;
                    DetailPanel.Width = detailPanelItem.Width;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Load Host from treescroller.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void LoadHostItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                DetailPanel.Children.Clear();

                mHostCurrentItem = selectedItem;

                if (selectedItem.Tag != null)
                {
                    XmlDocument[] xmlDoc;
                    HostItem detailPanelItem;
                    // The cast requires a host target, whose Tag is its TargetEntry node; a
                    // connected host item holds a document array and would fail here.
                    XmlNode currentXmlNode = (XmlNode)selectedItem.Tag;
                    string description = currentXmlNode.Attributes.GetNamedItem("description").Value;
                    string targetIP = currentXmlNode.Attributes.GetNamedItem("targetIP").Value;
                    int targetPort = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("targetPort").Value);
                    bool targetSSL = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("targetSSL").Value);
                    // Host targets carry no sourceIP, sourcePort or hostID, so only description,
                    // target side and the two flags are read.
                    bool isActive = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("active").Value);

                    detailPanelItem = null;
                    // This assumes a host target's parent item carries the host document array.
                    xmlDoc = (XmlDocument[])((TreeViewWithIcons)selectedItem.Parent).Tag;

                    int sourceSSLPort = 0;

                    if (targetSSL)
                    {
                        sourceSSLPort = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("sourceSSLPort").Value);
                    }

                    if (targetSSL)
                    {
                        // As on the client side, only the SSL constructor takes sourceSSLPort.
                        detailPanelItem = new HostItem(this, selectedItem, description, targetIP, targetPort, sourceSSLPort, targetSSL, isActive);
                    }
                    else
                    {
                        detailPanelItem = new HostItem(this, selectedItem, description, targetIP, targetPort, targetSSL, isActive);
                    }

                    int iCorr = 0;
                    if (DetailPanel.Children.Count != 0)
                    {
                        iCorr += DetailPanel.Children.Count * (iCorr + 2);
                    }

                    if (DetailPanel.Children.Count != 0)
                        detailPanelItem.Margin = new Thickness(0, iCorr, 0, 0);

                    DetailPanel.Children.Add(detailPanelItem);
                    DetailPanel.Height = detailPanelItem.Height;
                    DetailPanel.Width = detailPanelItem.Width;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Load Host config.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void LoadHostConfig(TreeViewWithIcons selectedItem)
        {
            try
            {
                DetailPanel.Children.Clear();

                mHostCurrentItem = selectedItem;

                if (selectedItem.Tag != null)
                {
                    // Requires a connected host item, whose Tag is the document array set by
                    // ConnectHost.
                    XmlDocument[] xmldoclist = (XmlDocument[])selectedItem.Tag;
                    XmlDocument xmlHostDoc = xmldoclist[0];

                    // configuration/appsettings initialize
                    XmlNode currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='ServiceInterval']");
                    int serviceInterval = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                    string wcfForwarderBrokerHost = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                    bool wcfForwarderBrokerModus = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostID']");
                    Guid hostID = new Guid(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostPlace']");
                    string hostPlace = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                    int keepAliveInterval = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                    string certDMZThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    string certThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;
                    // SSLCertThumb exists only in host configurations; the client load reads
                    // ServerName instead.
                    currentXmlNode = xmlHostDoc.SelectSingleNode("//configuration/appSettings/add[@key='SSLCertThumb']");
                    string certSSLThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;

                    HostConfig detailPanelItem = null;
                    xmldoclist = (XmlDocument[])((TreeViewWithIcons)selectedItem.Parent).Tag;

                    // Create DetailPanel with informations
                    detailPanelItem = new HostConfig(this, selectedItem, serviceInterval, wcfForwarderBrokerHost, wcfForwarderBrokerModus, hostID, hostPlace, keepAliveInterval, certDMZThumb, certThumb, certSSLThumb);

                    int iCorr = 0;
                    if (DetailPanel.Children.Count != 0)
                    {
                        iCorr += DetailPanel.Children.Count * (iCorr + 2);
                    }

                    if (DetailPanel.Children.Count != 0)
                        detailPanelItem.Margin = new Thickness(0, iCorr, 0, 0);

                    DetailPanel.Children.Add(detailPanelItem);
                    DetailPanel.Height = detailPanelItem.Height;
                    DetailPanel.Width = detailPanelItem.Width;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Load Configurator config.
        /// </summary>
        public void LoadConfiguratorConfig()
        {
            try
            {
                DetailPanel.Children.Clear();

                // The configurator's own config file is read from disk on every call rather than
                // through ConfigurationManager, so values written by SaveConfiguratorConfig appear
                // at once.
                string configpathconfigfile = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                XmlDocument configuratorDoc = new XmlDocument();
                configuratorDoc.Load(configpathconfigfile);

                XmlNode currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                string wcfForwarderBrokerHost = currentXmlNode.Attributes.GetNamedItem("value").Value;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                bool wcfForwarderBrokerModus = Boolean.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientPlace']");
                string clientPlace = currentXmlNode.Attributes.GetNamedItem("value").Value;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientID']");
                // ClientID here is this configurator's own ID, the same setting the logon and
                // authorisation methods send as the caller's identity.
                string clientID = currentXmlNode.Attributes.GetNamedItem("value").Value;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                int keepAliveInterval = Int32.Parse(currentXmlNode.Attributes.GetNamedItem("value").Value);
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                string certDMZThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                string certThumb = currentXmlNode.Attributes.GetNamedItem("value").Value;

                ConfiguratorConfig detailPanelItem = null;

                // Create DetailPanel with informations
                detailPanelItem = new ConfiguratorConfig(this, wcfForwarderBrokerHost, wcfForwarderBrokerModus, clientPlace, new Guid(clientID), keepAliveInterval, certDMZThumb, certThumb);

                int iCorr = 0;
                if (DetailPanel.Children.Count != 0)
                {
                    iCorr += DetailPanel.Children.Count * (iCorr + 2);
                }

                if (DetailPanel.Children.Count != 0)
                    detailPanelItem.Margin = new Thickness(0, iCorr, 0, 0);

                DetailPanel.Children.Add(detailPanelItem);
                DetailPanel.Height = detailPanelItem.Height;
                DetailPanel.Width = detailPanelItem.Width;
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Client Item xmlConfig.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void SaveClientItem(ClientItem detailItem, TreeViewWithIcons selectedItem)
        {
            XmlNode currentXmlNode;
            string oldDescription;
            string bufferSize;
            string message;

            try
            {
                if (selectedItem.Tag != null)
                {
                    // Only a target with a Tag is saved. Its node is the live element inside the
                    // parent client's document, so every assignment below edits that document in
                    // place.
                    currentXmlNode = (XmlNode)selectedItem.Tag;

                    // The tree header follows the new description at once, before the remote save
                    // is attempted, so it stays changed even if the logon is refused.
                    selectedItem.HeaderText = detailItem.Description;
                    oldDescription = currentXmlNode.Attributes.GetNamedItem("description").Value;
                    currentXmlNode.Attributes.GetNamedItem("description").Value = detailItem.Description;
                    currentXmlNode.Attributes.GetNamedItem("sourceIP").Value = detailItem.SourceIP;
                    currentXmlNode.Attributes.GetNamedItem("sourcePort").Value = detailItem.SourcePort.ToString();
                    currentXmlNode.Attributes.GetNamedItem("targetIP").Value = detailItem.TargetIP;
                    currentXmlNode.Attributes.GetNamedItem("targetPort").Value = detailItem.TargetPort.ToString();
                    currentXmlNode.Attributes.GetNamedItem("targetSSL").Value = detailItem.TargetSSL.ToString();
                    // active is stored in lower case, while targetSSL keeps the capitalised form
                    // of Boolean.ToString; Boolean.Parse accepts both forms on the next load.
                    currentXmlNode.Attributes.GetNamedItem("active").Value = detailItem.IsActive.ToString().ToLower();
                    currentXmlNode.Attributes.GetNamedItem("hostID").Value = detailItem.HostID.ToString();
                    bufferSize = currentXmlNode.Attributes.GetNamedItem("bufferSize").Value;

                    if (detailItem.TargetSSL)
                    {
                        if (detailItem.TargetSSL)
                        {
                            // Entries built by CreateClientTargetEntry always carry sourceSSLPort,
                            // so the attribute is found; with SSL off the stored value is left
                            // unchanged.
                            currentXmlNode.Attributes.GetNamedItem("sourceSSLPort").Value = detailItem.SSLSourcePort.ToString();
                        }
                    }

                    // Target edits change a node inside the parent client's document. The parent
                    // therefore becomes the current item, because SaveCurrentClientConfig reads
                    // the document and ID from mClientCurrentItem.
                    mClientCurrentItem = (TreeViewWithIcons)selectedItem.Parent;
                    this.SaveCurrentClientConfig();
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Client Config xmlConfig.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void SaveClientConfig(ClientConfig detailItem, TreeViewWithIcons selectedItem)
        {
            XmlDocument[] xmllist;
            XmlDocument xmlAppDoc;
            XmlNode currentXmlNode;
            string message;

            try
            {
                if (selectedItem.Tag != null)
                {
                    // Requires a connected client item; the settings are written into the document
                    // held in its Tag.
                    xmllist = (XmlDocument[])selectedItem.Tag;
                    xmlAppDoc = xmllist[0];

                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='ServiceInterval']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ServiceInterval.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerHost;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerModus.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientPlace']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ClientPlace;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientID']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ClientID.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.KeepAliveInterval.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertDMZThumb;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertThumb;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='ServerName']");
                    // ServerName takes the dialog's SSLServername value. Only these nine keys are
                    // written, and all other settings stay as fetched.
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.SSLServername;

                    // The client item itself holds the document array, so it is used directly as
                    // the save source.
                    mClientCurrentItem = selectedItem;
                    this.SaveCurrentClientConfig();
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Client xmlConfig.
        /// </summary>
        public void SaveCurrentClientConfig()
        {
            XmlDocument[] xmllist;
            XmlDocument xmlAppDoc;
            string clientID;
            TreeViewWithIcons parentItem;
            WCFClient wcfClient;
            bool loginOk;

            ClientSection clientSec;

            string certThumb;
            string message;

            try
            {
                MainGrid.Cursor = Cursors.Wait;

                // mClientCurrentItem must be a connected client item here, not a target, because
                // its Tag is read as the document array and its ToolTip as the client ID.
                parentItem = mClientCurrentItem;
                xmllist = (XmlDocument[])parentItem.Tag;
                xmlAppDoc = xmllist[0];
                clientID = parentItem.ToolTip.ToString().ToLower();
                wcfClient = parentItem.WCFClient;

                // Every save needs a fresh DMZ logon. A refusal shows a message, and the in-memory
                // edits remain but are not sent.
                loginOk = LogonDMZForClientAccess(wcfClient, clientID);

                if (loginOk)
                {

                    // The section is refreshed so that entries written by AddClientSection since
                    // startup are seen.
                    ConfigurationManager.RefreshSection("ClientSection");
                    clientSec = (ClientSection)ConfigurationManager.GetSection("ClientSection");

                    certThumb = "";

                    // This finds the certificate thumb registered locally for this client ID. The
                    // match is case-insensitive. certThumb is reset after each non-matching entry,
                    // so it stays empty if the client is not registered. Entries with the
                    // placeholder ID are ignored.
                    foreach (ClientEntry clientEntry in clientSec.ClientEntries)
                    {
                        if (clientEntry.ClientID.ToString() != "12345678-1234-1234-1234-123456789012")
                        {
                            string clientIDNow = clientEntry.ClientID.ToString();
                            certThumb = clientEntry.CertThumb.ToString();


                            // Check if Client is in configuration asign with one in crosslist
                            if (clientID.ToLower() == clientIDNow.ToLower())
                            {
                                break;
                            }

                            certThumb = "";

                        }
                    }

                    // A clone is encrypted so that the document in the tree's Tag stays decrypted
                    // for further editing and display.
                    XmlDocument xmlDoc = (XmlDocument)xmlAppDoc.Clone();
                    SecurityHelper.CertEncryptXML(xmlDoc, certThumb);
                    // The encrypted clone is sent with the lowercase client ID on the client's
                    // channel; the document in the tree is left as it was.
                    wcfClient.WCFForwarder.SaveClientConfig(xmlDoc.OuterXml, ConfigType.Client, clientID);

                    message = "New xml configuration was saved";
                    message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                    ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);

                    // The user is told the client service must restart before the new
                    // configuration takes effect; RestartClient requests that restart separately.
                    MessageBox.Show("Changes are applied to configuration.\nNew configuration will not take effect until service is restarted!");
                }
                else
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Host Item xmlConfig.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void SaveHostItem(HostItem detailItem, TreeViewWithIcons selectedItem)
        {
            XmlDocument[] xmllist;
            XmlDocument xmlAppDoc;
            XmlNode currentXmlNode;
            string oldDescription;
            string bufferSize;
            TreeViewWithIcons parentItem;
            WCFClient wcfClient;
            string hostID;
            string certThumb;

            string xmlDoc;
            string message;

            try
            {
                if (selectedItem.Tag != null)
                {
                    // The TargetEntry node lives in the parent host's document, so the assignments
                    // below edit that document in place.
                    currentXmlNode = (XmlNode)selectedItem.Tag;
                    oldDescription = currentXmlNode.Attributes.GetNamedItem("description").Value;
                    currentXmlNode.Attributes.GetNamedItem("description").Value = detailItem.Description;
                    currentXmlNode.Attributes.GetNamedItem("targetIP").Value = detailItem.TargetIP;
                    currentXmlNode.Attributes.GetNamedItem("targetPort").Value = detailItem.TargetPort.ToString();
                    currentXmlNode.Attributes.GetNamedItem("targetSSL").Value = detailItem.TargetSSL.ToString();
                    currentXmlNode.Attributes.GetNamedItem("active").Value = detailItem.IsActive.ToString().ToLower();
                    bufferSize = currentXmlNode.Attributes.GetNamedItem("bufferSize").Value;
                    // As on the client side, the header changes before any logon or send is
                    // attempted.
                    selectedItem.HeaderText = detailItem.Description;

                    xmllist = (XmlDocument[])((TreeViewWithIcons)selectedItem.Parent).Tag;
                    xmlAppDoc = xmllist[0];

                    if (detailItem.TargetSSL)
                    {
                        // The dialog's SSLTargetPort is stored in sourceSSLPort, the attribute
                        // LoadHostItem reads back.
                        currentXmlNode.Attributes.GetNamedItem("sourceSSLPort").Value = detailItem.SSLTargetPort.ToString();
                    }

                    parentItem = (TreeViewWithIcons)selectedItem.Parent;
                    wcfClient = parentItem.WCFClient;

                    // As in SaveHostConfig: after the DMZ logon, a clone encrypted with the thumb
                    // of the host's HostEntry is sent.
                    hostID = GetHostID(xmlAppDoc).ToLower();
                    // A refusal returns early; the in-memory edits stay but nothing is sent. This
                    // method sets no wait cursor, so none needs resetting.
                    if (!LogonDMZForHostAccess(wcfClient, hostID))
                    {
                        MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                        return;
                    }
                    ConfigurationManager.RefreshSection("HostSection");
                    certThumb = "";
                    // Unlike the loop in SaveHostConfig, this one does not stop at the first
                    // match, so if an ID were listed twice the thumb of the last matching entry
                    // would be used.
                    foreach (HostEntry hostEntry in ((HostSection)ConfigurationManager.GetSection("HostSection")).HostEntries)
                    {
                        if (hostEntry.HostID.ToString() != "12345678-1234-1234-1234-123456789012" && hostEntry.HostID.ToString().ToLower() == hostID)
                        {
                            certThumb = hostEntry.CertThumb.ToString();
                        }
                    }
                    XmlDocument encryptedDoc = (XmlDocument)xmlAppDoc.Clone();
                    SecurityHelper.CertEncryptXML(encryptedDoc, certThumb);
                    xmlDoc = encryptedDoc.OuterXml;
                    // Hosts are saved with SaveConfig on the host's own channel and without an ID,
                    // while clients use SaveClientConfig with their ID on the shared channel.
                    wcfClient.WCFForwarder.SaveConfig(xmlDoc, ConfigType.Application);



                    message = "Send new xml configuration to Host: " + parentItem.HeaderText;
                    message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                    ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Host Config xmlConfig.
        /// </summary>
        /// <param name="selectedItem">TreeViewWithIcons.</param>
        public void SaveHostConfig(HostConfig detailItem, TreeViewWithIcons selectedItem)
        {
            XmlDocument[] xmllist;
            XmlDocument xmlAppDoc;
            XmlNode currentXmlNode;
            TreeViewWithIcons parentItem;
            WCFClient wcfClient;
            string xmlDoc;
            bool loginOk;

            HostSection hostSec;

            string certThumb;
            string message;

            try
            {
                // Unlike SaveHostItem, this method shows the wait cursor and resets it on every
                // exit.
                MainGrid.Cursor = Cursors.Wait;

                if (selectedItem.Tag != null)
                {
                    xmllist = (XmlDocument[])selectedItem.Tag;
                    xmlAppDoc = xmllist[0];

                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='ServiceInterval']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ServiceInterval.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerHost;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerModus.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostID']");
                    // HostID is written from the dialog, and the logon and thumb lookup below use
                    // that new value rather than the item's ToolTip.
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.HostID.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostPlace']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.HostPlace;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.KeepAliveInterval.ToString();
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertDMZThumb;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertThumb;
                    currentXmlNode = xmlAppDoc.SelectSingleNode("//configuration/appSettings/add[@key='SSLCertThumb']");
                    currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertSSLThumb;

                    // The host item is both the edited item and the owner of the channel; its
                    // header is used only in the log message.
                    parentItem = selectedItem;
                    wcfClient = parentItem.WCFClient;
                    xmlDoc = xmlAppDoc.OuterXml;

                    // The host ID is lowercased for the logon, and the thumb comparison below
                    // lowercases both sides.
                    loginOk = LogonDMZForHostAccess(wcfClient, detailItem.HostID.ToString().ToLower());

                    if (loginOk)
                    {

                        ConfigurationManager.RefreshSection("HostSection");
                        hostSec = (HostSection)ConfigurationManager.GetSection("HostSection");

                        string hostID;
                        certThumb = "";

                        // This uses the same lookup as for clients. The thumb of the matching
                        // HostEntry encrypts the outgoing config, and it stays empty when there is
                        // no match.
                        foreach (HostEntry hostEntry in hostSec.HostEntries)
                        {
                            if (hostEntry.HostID.ToString() != "12345678-1234-1234-1234-123456789012")
                            {
                                hostID = hostEntry.HostID.ToString();
                                certThumb = hostEntry.CertThumb.ToString();

                                // Check if Host is in configuration asign with one in crosslist
                                if (detailItem.HostID.ToString().ToLower() == hostID.ToLower())
                                {
                                    break;
                                }
                                certThumb = "";

                            }
                        }

                        // The clone keeps the in-memory host document readable after the encrypted
                        // copy is sent.
                        XmlDocument encryptedDoc = (XmlDocument)xmlAppDoc.Clone();
                        SecurityHelper.CertEncryptXML(encryptedDoc, certThumb);
                        wcfClient.WCFForwarder.SaveConfig(encryptedDoc.OuterXml, ConfigType.Application);

                        message = "Send new xml configuration to Host: " + parentItem.HeaderText;
                        message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                        ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                    }
                    else
                    {
                        MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                    }
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Save Configurator Config xmlConfig.
        /// </summary>
        /// <param name="detailItem">ConfiguratorConfig.</param>
        public void SaveConfiguratorConfig(ConfiguratorConfig detailItem)
        {
            XmlNode currentXmlNode;
            string message;

            try
            {
                // Edits the configurator's own file directly. Only the seven keys below are
                // changed, and every other setting is saved back as loaded.
                string configpathconfigfile = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                XmlDocument configuratorDoc = new XmlDocument();
                configuratorDoc.Load(configpathconfigfile);

                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerHost']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerHost;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='WCFForwarderBrokerModus']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.WCFForwarderBrokerModus.ToString();
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientPlace']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ClientPlace;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='KeepAliveInterval']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.KeepAliveInterval.ToString();
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientID']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.ClientID.ToString();
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertDMZThumb']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertDMZThumb;
                currentXmlNode = configuratorDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                currentXmlNode.Attributes.GetNamedItem("value").Value = detailItem.CertThumb;

                // Save overwrites the file in place. ConfigurationManager keeps appSettings cached
                // once read, and this class refreshes only the host and client sections, so code
                // in this process that reads ClientID through AppSettings keeps the earlier value.
                configuratorDoc.Save(configpathconfigfile);

                message = "New xml configuration was saved";
                message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Get the application path
        /// </summary>
        /// <returns>Application path</returns>
        public static string GetAppPath()
        {
            string apppath = "";

            try
            {
                // The application domain's base directory anchors the config file path built by
                // callers.
                apppath = Thread.GetDomain().BaseDirectory;
                // The path is guaranteed to end in a backslash, so file names can be appended
                // directly.
                if (apppath.Substring(apppath.Length - 1, 1) != @"\")
                    apppath += @"\";
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                // On failure the message goes to the console and an empty string is returned, so
                // callers then open the bare file name relative to the current directory.
                Console.WriteLine(message);
            }

            return apppath;
        }

        /// <summary>
        /// Restart application and all targets.
        /// </summary>
        public void RestartHost()
        {
            WCFClient wcfClient;
            string applicationGuid;
            bool loginOk;

            string message;

            try
            {
                MainGrid.Cursor = Cursors.Wait;

                // The current host must be connected: its channel comes from the item, and its
                // ToolTip supplies the host ID for the logon.
                wcfClient = mHostCurrentItem.WCFClient;
                applicationGuid = mHostCurrentItem.ToolTip.ToString().ToLower();
                loginOk = LogonDMZForHostAccess(wcfClient, applicationGuid);

                if (loginOk)
                {
                    // The restart is requested through the host's own channel; the message below
                    // follows the fixed wait without querying the host again.
                    wcfClient.WCFForwarder.RestartHost();

                    // These sleeps run on the calling thread and hold it for 45 seconds after the
                    // restart request.
                    System.Threading.Thread.Sleep(15000); // wait 15 secounds
                    System.Threading.Thread.Sleep(30000); // wait 30 secounds
                    message = "Request Restart of Host: " + mHostCurrentItem.HeaderText;
                    message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                    ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                    MessageBox.Show("The Service was restarted!");
                }
                else
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// This returns false only when the instance is not named and the service
        /// "Conciliator.Client" is not in the Running state. A named instance always counts as
        /// running.
        /// </summary>
        private bool IsClientRunning()
        {
            bool clientRunning = true;

            try
            {
                if (!GetNamedInstance())
                {
                    // A ServiceController with only ServiceName set addresses the local machine.
                    // If no service of that name is installed, reading Status throws and the call
                    // is rethrown wrapped.
                    ServiceController service = new ServiceController();
                    service.ServiceName = "Conciliator.Client";
                    service.Refresh();

                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        clientRunning = false;
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return clientRunning;
        }

        /// <summary>
        /// Reads the NamedInstance appSetting; when it is true, IsClientRunning skips the service
        /// check entirely.
        /// </summary>
        private bool GetNamedInstance()
        {
            try
            {
                string ret;
                bool isNamed = false;
                ret = ConfigurationManager.AppSettings["NamedInstance"].ToString();

                // An empty setting counts as not named. A missing key makes ToString throw, and so
                // does any value other than "true" or "false".
                if (ret != string.Empty)
                {
                    isNamed = Boolean.Parse(ret);
                }

                return isNamed;
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }


        /// <summary>
        /// Restart only local conciliator Client Service.
        /// </summary>
        public void RestartLocalClient()
        {
            try
            {
                #region restart
                MainGrid.Cursor = Cursors.Wait;

                // Controls the local client service directly, with no DMZ logon; ConnectTarget
                // calls this when IsClientRunning reports the service as not running.
                ServiceController service = new ServiceController();
                service.ServiceName = "Conciliator.Client";
                service.Refresh();

                // A running service is stopped and awaited, then a stopped one is started. Any
                // other state, such as a pending one, is neither stopped nor started, and only the
                // final wait runs.
                if (service.Status == ServiceControllerStatus.Running)
                {
                    service.Stop();
                    // 600000000 ticks are 60 seconds. WaitForStatus throws a timeout exception if
                    // the service does not reach the status in time.
                    service.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(600000000));
                }

                if (service.Status == ServiceControllerStatus.Stopped)
                {
                    service.Start();
                    // The start is awaited for up to 60 seconds as well; a timeout throws and is
                    // rethrown wrapped after the cursor is reset.
                    service.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(600000000));

                }


                // This waits 3 seconds per item under the client tree root. Example: 4
                // items wait 12 seconds.
                int targetCount = ((TreeViewWithIcons)ClientMainTreeView.Items[0]).Items.Count;
                System.Threading.Thread.Sleep(targetCount * 3 * 1000);

                MainGrid.Cursor = Cursors.Arrow;
                MessageBox.Show("The Service was restarted!");
                #endregion
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Restart application and all targets.
        /// </summary>
        public void RestartClient()
        {
            WCFClient wcfClient;
            string clientID;
            bool loginOk;

            string message;
            int targetCount;

            try
            {

                MainGrid.Cursor = Cursors.Wait;

                // The client ID comes from the current item's ToolTip, so the current item must be
                // the client itself; this class sets no ToolTip on targets.
                clientID = ClientCurrentItem.ToolTip.ToString().ToLower();

                loginOk = LogonDMZForClientAccess(this.mClientWCFClient, clientID);

                if (loginOk)
                {
                    // The restart is requested for this client ID over the shared client channel.
                    this.mClientWCFClient.WCFForwarder.RestartClient(clientID);

                    // The wait scales with the number of targets, at 3 seconds each, plus a fixed
                    // 30 seconds. Example: 5 targets block the UI thread for 45 seconds in total.
                    targetCount = ClientCurrentItem.Items.Count;

                    // wait for restarting all targets
                    System.Threading.Thread.Sleep(targetCount * 3 * 1000);

                    System.Threading.Thread.Sleep(30000); // wait 30 secounds

                    MainGrid.Cursor = Cursors.Arrow;

                    message = "Request Restart of Client: " + ClientCurrentItem.HeaderText;
                    message = string.Format("Info from Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, message);
                    ZENRETIX.Conciliator.UtilityLayer.Logging.WriteInfo(Assembly.GetExecutingAssembly().ManifestModule.Name, message);

                    MessageBox.Show("The Service was restarted!");
                }
                else
                {
                    MessageBox.Show("You don't have de corresponding authorisation!\nPlease contact the DMZ Administrator");
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

        }

        /// <summary>
        /// Remove selected Client Target.
        /// </summary>
        public void DelClientTarget()
        {
            XmlDocument[] xmlDoc;
            XmlDocument xmlAppDoc;

            try
            {

                // The panel is cleared first so it no longer shows the target being removed.
                this.DetailPanel.Children.Clear();

                if (mClientCurrentItem.Tag != null)
                {
                    // The parent client must be connected, since its document array supplies the
                    // XML the target belongs to.
                    TreeViewWithIcons parentItem = (TreeViewWithIcons)mClientCurrentItem.Parent;
                    xmlDoc = (XmlDocument[])parentItem.Tag;
                    xmlAppDoc = xmlDoc[0];

                    // This removes the node from the first TargetEntries element, which must be
                    // the target's XML parent or RemoveChild throws. The change is not saved here.
                    XmlNodeList currentXmlNodes = xmlAppDoc.SelectNodes("configuration/TargetSection/TargetEntries");
                    XmlNode xmlSubNode = currentXmlNodes.Item(0);

                    XmlNode removeNode = (XmlNode)mClientCurrentItem.Tag;
                    string removeNodeName = removeNode.Attributes.GetNamedItem("description").Value;

                    xmlSubNode.RemoveChild(removeNode);
                    // The tree item is removed only after the XML removal has succeeded, and focus
                    // then moves to the parent client.
                    parentItem.Items.Remove(mClientCurrentItem);
                    parentItem.Focus();
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        #region Disconnect and Connect Clients Method



        /// <summary>
        /// Remove selected Host Target.
        /// </summary>
        public void DelHostTarget()
        {
            XmlDocument[] xmlDoc;
            XmlDocument xmlAppDoc;

            try
            {
                this.DetailPanel.Children.Clear();

                // Same steps as DelClientTarget on the host side: the target's node leaves the
                // parent host's in-memory document, and nothing is sent until a host save runs.
                if (mHostCurrentItem.Tag != null)
                {
                    TreeViewWithIcons parentItem = (TreeViewWithIcons)mHostCurrentItem.Parent;
                    xmlDoc = (XmlDocument[])parentItem.Tag;
                    xmlAppDoc = xmlDoc[0];

                    XmlNodeList currentXmlNodes = xmlAppDoc.SelectNodes("configuration/TargetSection/TargetEntries");
                    XmlNode xmlSubNode = currentXmlNodes.Item(0);

                    XmlNode removeNode = (XmlNode)mHostCurrentItem.Tag;
                    string removeNodeName = removeNode.Attributes.GetNamedItem("description").Value;

                    xmlSubNode.RemoveChild(removeNode);
                    parentItem.Items.Remove(this.mHostCurrentItem);
                    parentItem.Focus();
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Connect Target.
        /// </summary>
        public void ConnectTarget()
        {
            try
            {
                // A stopped local client is restarted through the service before a viewer is
                // launched.
                if (!IsClientRunning())
                {
                    this.RestartLocalClient();
                }

                // An UNKNOWN type, from a port outside the known list, returns without launching
                // anything and without telling the user.
                if (this.SelectedConnectionType != ConnectionType.UNKNOWN)
                {
                    MainGrid.Cursor = Cursors.Wait;
                    this.ConnectTargetAsProcess(this.SelectedConnectionType);
                    MainGrid.Cursor = Cursors.Arrow;
                }
            }
            catch (Exception e)
            {
                MainGrid.Cursor = Cursors.Arrow;
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Connect Target as MouseButtonEventHandler.
        /// </summary>
        /// <param name="sender">Treeviewitem as object.</param>
        /// <param name="args">MouseButtonEventArgs.</param>
        private void ClientTargetDblClick(object sender, System.Windows.Input.MouseButtonEventArgs args)
        {
            try
            {
                // Failures are logged, not shown, so a double-click that cannot launch a viewer
                // ends silently apart from the log entry.
                this.ConnectTarget();
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Start NetworkShell Application for connection.
        /// </summary>
        /// <param name="connectionType">ConnectionType.</param>
        public void ConnectTargetAsProcess(ConnectionType connectionType)
        {
            XmlNode node;
            string description;
            string sourceIP;
            int sourcePort;
            string targetIP;
            int targetPort;
            bool targetSSL;
            Guid hostID;
            int sourceSSLPort;

            string cmd = "";
            string para = "";
            string message;

            try
            {
                // get all informations from clientTarget Item
                node = (XmlNode)mClientCurrentItem.Tag;
                description = node.Attributes.GetNamedItem("description").Value;
                sourceIP = node.Attributes.GetNamedItem("sourceIP").Value;
                sourcePort = Int32.Parse(node.Attributes.GetNamedItem("sourcePort").Value);
                targetIP = node.Attributes.GetNamedItem("targetIP").Value;
                targetPort = Int32.Parse(node.Attributes.GetNamedItem("targetPort").Value);
                targetSSL = Boolean.Parse(node.Attributes.GetNamedItem("targetSSL").Value);
                // All these attributes must parse, although only sourceIP and the chosen source
                // port end up on the command line.
                hostID = new Guid(node.Attributes.GetNamedItem("hostID").Value);

                // For SSL targets, the viewer connects to the local SSL port instead of the plain
                // source port.
                if (targetSSL)
                {
                    sourceSSLPort = 0;
                    sourceSSLPort = Int32.Parse(node.Attributes.GetNamedItem("sourceSSLPort").Value);

                    sourcePort = sourceSSLPort;
                }

                // VNC uses the "host::port" form for a raw port. SQL and PCA start their tools
                // without arguments.
                switch (connectionType)
                {
                    case ConnectionType.RDP:
                        cmd = "mstsc.exe";
                        para = "/v:" + sourceIP + ":" + sourcePort;
                        break;
                    case ConnectionType.VNC:
                        // The VNC viewer path is built from the Program Files folder reported for
                        // the running process; if the executable is absent, Start throws and the
                        // error is rethrown wrapped.
                        cmd = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) + "\\TightVNC\\vncviewer.exe";
                        para = sourceIP + "::" + sourcePort;
                        break;
                    case ConnectionType.WEB:
                        cmd = "IEXPLORE.EXE";
                        para = "http://" + sourceIP + ":" + sourcePort;
                        break;
                    case ConnectionType.SQL:
                        cmd = "SqlWb.exe";
                        para = "";
                        break;
                    case ConnectionType.PCA:
                        cmd = "Winaw32.exe";
                        para = "";
                        break;
                }

                // Only the most recently started viewer is remembered, so Disconnect can kill only
                // that one.
                mExternalProc = new Process();
                mExternalProc.StartInfo.Arguments = para;
                mExternalProc.StartInfo.FileName = cmd;
                // With UseShellExecute, bare names such as mstsc.exe are resolved by the shell
                // rather than needing a full path. An UNKNOWN type would leave cmd empty;
                // ConnectTarget does not call this method in that case.
                mExternalProc.StartInfo.UseShellExecute = true;
                mExternalProc.Start();
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Kills the external process executing the vnc component or native rdp connection.
        /// </summary>
        public void DisconnectTargetAsProcess()
        {
            try
            {
                // A null reference means no viewer has been launched by this instance, and the
                // call does nothing.
                if (mExternalProc != null)
                {
                    mExternalProc.Kill();
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Diconnect selected Target.
        /// </summary>
        public void DisconnectTarget()
        {
            try
            {
                this.DisconnectTargetAsProcess();
                // Reloading the current target redraws its panel and derives
                // SelectedConnectionType again from its port.
                this.LoadClientItem(mClientCurrentItem);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        #endregion

        /// <summary>
        /// Add new Host target to existing TreeView item.
        /// </summary>
        /// <param name="ev">RoutedEventHandler.</param>
        public void AddHostTarget(RoutedEventHandler ev)
        {
            XmlDocument[] xmlDoc;
            XmlDocument xmlAppDoc = null;

            try
            {
                DetailPanel.Children.Clear();

                // A host item without a Tag is not connected, so the call silently does nothing.
                if (mHostCurrentItem.Tag != null)
                {
                    // A host item holds the document itself, while a host target's document comes
                    // from its parent host.
                    if (mHostCurrentItem.IsParent)
                    {
                        xmlDoc = (XmlDocument[])mHostCurrentItem.Tag;
                        xmlAppDoc = xmlDoc[0];
                    }
                    else
                    {
                        // find the host xmldoc.
                        xmlDoc = (XmlDocument[])((TreeViewWithIcons)mHostCurrentItem.Parent).Tag;
                        xmlAppDoc = xmlDoc[0];
                    }

                    // The new host target is a local-only entry with port "0" and SSL off. The
                    // host document is changed in memory, and nothing is sent until a save.
                    TreeViewWithIcons newTargetItem = this.CreateHostTargetEntry(xmlAppDoc, "New Target", "127.0.0.1", "0", false, true);
                    // CreateHostTargetEntry never looks up "New Target", so it always returns a
                    // new item here; that item then becomes current and takes focus.
                    mHostCurrentItem.Items.Add(newTargetItem);
                    mHostCurrentItem = newTargetItem;
                    newTargetItem.Focus();
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Create Host Target TreeViewItem
        /// </summary>
        /// <param name="xmlDoc">XmlDocument of host config.</param>
        /// <param name="description">Description.</param>
        /// <param name="targetIP">XmlDocument Target IP-Address.</param>
        /// <param name="targetPort">XmlDocument Target TCP/IP Portnumber.</param>
        /// <param name="targetSSL">SSL encryption flag.</param>
        /// <param name="isActive">Active-Flag.</param>
        /// <returns>New TreeView Item</returns>
        public TreeViewWithIcons CreateHostTargetEntry(XmlDocument xmlDoc, string description, string targetIP, string targetPort, bool targetSSL, bool isActive)
        {
            XmlNode firstNode;
            XmlNode entryNode;
            XmlAttribute entryAttr;

            TreeViewWithIcons targetItem = null;

            try
            {
                // Wenn Node bereits existert wird kein neuer TreeViewItem hinzugefügt
                firstNode = null;

                // "New Target" is never looked up, so repeated "Add new target" clicks each append
                // a fresh entry. Any other description returns null if it already exists.
                if (description != "New Target")
                {
                    firstNode = xmlDoc.SelectSingleNode("//configuration/TargetSection/TargetEntries/TargetEntry[@description='" + description + "']");
                }

                // A null firstNode, whether found null or never looked up, leads to a new entry;
                // otherwise the method returns null without touching the document.
                if (firstNode == null)
                {
                    // The new element is appended to the first TargetEntries element, which must
                    // exist or AppendChild is called on null.
                    firstNode = xmlDoc.SelectSingleNode("configuration/TargetSection/TargetEntries");

                    entryNode = xmlDoc.CreateElement("TargetEntry");

                    entryAttr = xmlDoc.CreateAttribute("description");
                    entryAttr.Value = description;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("targetIP");
                    entryAttr.Value = targetIP;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("targetPort");
                    entryAttr.Value = targetPort;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("targetSSL");
                    entryAttr.Value = targetSSL.ToString();
                    entryNode.Attributes.Append(entryAttr);

                    // Host entries get fixed defaults: sourceSSLPort "0", compression off and a
                    // bufferSize of 65536. Unlike client entries they carry no sourceIP,
                    // sourcePort or hostID.
                    entryAttr = xmlDoc.CreateAttribute("sourceSSLPort");
                    entryAttr.Value = "0";
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("targetCompress");
                    entryAttr.Value = "false";
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("bufferSize");
                    entryAttr.Value = "65536";
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlDoc.CreateAttribute("active");
                    // Flags are stored with Boolean.ToString, giving "True" or "False";
                    // Boolean.Parse reads either case back.
                    entryAttr.Value = isActive.ToString();
                    entryNode.Attributes.Append(entryAttr);


                    firstNode.AppendChild(entryNode);

                    targetItem = new TreeViewWithIcons();
                    targetItem.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                    targetItem.HeaderText = description;
                    targetItem.TextBlock.FontSize = 13;
                    targetItem.Selected += this.mSelectedEvent;
                    targetItem.MouseLeftButtonUp += mMouseUpEvent;
                    targetItem.MouseRightButtonDown += mMouseUpEvent;
                    targetItem.ContextMenu = this.CreateHostTargetContextMenu();
                    // The item's Tag is the new element itself, so later edits through the detail
                    // panel change this document.
                    targetItem.Tag = entryNode;
                    targetItem.IsHost = true;
                    targetItem.IsParent = false;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return targetItem;
        }

        /// <summary>
        /// Host ContextMenu Click Event Handler
        /// </summary>
        /// <param name="sender">MenuItem</param>
        /// <param name="e">RoutedEvent Args</param>
        private void HostContextMenu_Click(object sender, RoutedEventArgs e)
        {
            string controlname;
            string message;

            try
            {
                e.Handled = true;

                controlname = ((MenuItem)sender).Name;

                // Only names from the host and host target menus are handled; any other name does
                // nothing.
                switch (controlname)
                {
                    case ("mnuAddHostInClientTarget"):
                        this.AddHostInClientTarget();
                        break;
                    case ("mnuAddNewTarget"):
                        this.AddHostTarget(this.mSelectedEvent);
                        break;
                    case ("mnuRemoveTarget"):
                        this.DelHostTarget();
                        break;
                    case ("mnuUnregHost"):
                        this.UnregHost();
                        break;
                    case ("mnuAddHostToConfig"):
                        this.AddHostToConfig();
                        break;
                    case ("mnuReload"):
                        try
                        {
                            // Reload passes the current host's ToolTip as the host ID. A connected
                            // host reuses its channel and skips the authorisation check, and
                            // LoadHostConfig then redraws the panel.
                            this.ConnectHost((TreeViewWithIcons)HostMainTreeView.Items[0], HostCurrentItem, HostCurrentItem.ToolTip.ToString());
                            this.LoadHostConfig(HostCurrentItem);
                        }
                        catch
                        {
                            // Any exception from the reconnect or redraw ends in this one message;
                            // nothing is logged here, so the cause is not recorded.
                            MessageBox.Show("The host is currently not connectable!");
                        }

                        break;
                }
            }
            catch (Exception exe)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, exe.Message);
                ZENRETIX.Conciliator.UtilityLayer.Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Add Host informations to Client.
        /// </summary>
        private void AddHostInClientTarget()
        {
            /*
             * Host XML Struktur
             * <configuration>                  <--  parent node
             *     <TargetSection>              <--  Childnode
             *         <TargetEntries>          <--  Childnode
             *             <TargetEntry>        <--  xmlLastItem
             *             </TargetEntry>       <--  xmlLastItem
             *         </TargetEntries>         <--  Childnode
             *     </TargetSection>             <--  Childnode
             * </configuration>                 <--  parent node
             * 
             * Client XML Struktur
             * <configuration>                        <--  parent node
             *     <TargetSection>                    <--  Childnode
             *         <TargetEntries>                <--  Childnode
             *             <TargetEntry hostID=''>    <--  xmlNode           
             *             </TargetEntry>             <--  xmlNode
             *             <TargetEntry hostID=''>    <--  xmlNode
             *             </TargetEntry>             <--  xmlNode
             *         </TargetEntries>               <--  Childnode
             *     </TargetSection>                   <--  Childnode
             * </configuration>                       <--  parent node
             *  for each
             */

            XmlDocument[] xmlDoc;
            XmlDocument xmlHostDoc;

            XmlNode xmlNode;
            string hostId;
            string hostDesc;
            TreeViewWithIcons childItem;

            string checkTargetIp;
            string checkTargetPort;
            frmMain frmMainForm = null;

            DMZWizard dmzWizardForm = null;
            bool dmzWizardOpened = false;

            checkTargetIp = "";
            checkTargetPort = "";

            try
            {
                // Targets go into ClientCurrentItem, which must be a client item; a selected
                // client target has IsParent false and gets the same prompt as no selection.
                if (mClientCurrentItem != null)
                {
                    if (mClientCurrentItem.IsParent)
                    {
                        frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                        // The DMZ wizard is shown only while the DMZ tab is visible; otherwise the
                        // targets are copied without any DMZ step.
                        if (frmMainForm.tabDMZ.Visibility == Visibility.Visible)
                        {
                            dmzWizardOpened = true;

                            dmzWizardForm = new DMZWizard(this);
                            dmzWizardForm.ShowDialog();
                        }

                        // If the wizard was shown but no option was chosen (the value is still
                        // Unkonwn), the whole add is abandoned without touching either config.
                        if (dmzWizardOpened && this.DMZWizard == DMZWizardOption.Unkonwn)
                        {
                            return;
                        }

                        // The host side decides the scope: a host target copies just that target,
                        // while a host item copies all of its targets.
                        if (!mHostCurrentItem.IsParent)
                        {
                            //1. Host Item gewählt
                            xmlNode = (XmlNode)mHostCurrentItem.Tag;   // -> Target
                            // The host's display text becomes the prefix of the new client target
                            // descriptions, as built in AddNewHostInClientOverNode.
                            hostDesc = ((TreeViewWithIcons)mHostCurrentItem.Parent).TextBlock.Text;
                            xmlDoc = (XmlDocument[])((TreeViewWithIcons)mHostCurrentItem.Parent).Tag;
                            xmlHostDoc = xmlDoc[0];
                            // hostId comes from the HostID setting of the host document and is
                            // written into the new client entries, linking them to that host.
                            hostId = GetHostID(xmlHostDoc);

                            childItem = this.AddNewHostInClientOverNode(xmlDoc, xmlNode, hostId, hostDesc);

                            // A null item means a target with this description already exists in
                            // the client. In that case the existing client target with the same
                            // hostID, targetIP and targetPort is looked up so it can still be
                            // saved, focused and authorised.
                            if (childItem != null)
                            {
                                childItem.HostItem = (TreeViewWithIcons)mHostCurrentItem.Parent;
                            }
                            else
                            {
                                checkTargetIp = xmlNode.Attributes.GetNamedItem("targetIP").Value;
                                checkTargetPort = xmlNode.Attributes.GetNamedItem("targetPort").Value;

                                foreach (TreeViewWithIcons item in mClientCurrentItem.Items)
                                {
                                    TreeViewWithIcons cTargetItem = item;

                                    XmlNode cTargetNode = (XmlNode)cTargetItem.Tag;
                                    string cTargetIP = cTargetNode.Attributes.GetNamedItem("targetIP").Value;
                                    string cTargetPort = cTargetNode.Attributes.GetNamedItem("targetPort").Value;
                                    string cHostID = cTargetNode.Attributes.GetNamedItem("hostID").Value;

                                    // The match uses exact string comparison, so a hostID stored
                                    // with different letter case from the host's HostID setting is
                                    // not found.
                                    if (cHostID == hostId && cTargetIP == checkTargetIp && cTargetPort == checkTargetPort)
                                    {
                                        childItem = cTargetItem;
                                        break;
                                    }
                                }
                            }

                            // This assumes either a new item was created or a matching existing
                            // one was found. If neither holds, childItem is null here, and the
                            // surrounding catch logs the failure and tells the user.
                            mClientCurrentItem = (TreeViewWithIcons)childItem.Parent;
                            this.SaveCurrentClientConfig();
                            childItem.Focus();

                            // With the DMZAndClient option, the target is also registered as a new
                            // authorisation in the DMZ tree.
                            if (dmzWizardOpened
                                && this.DMZWizard == DMZWizardOption.DMZAndClient)
                            {
                                //In den DMZ tree hinzufügen
                                frmMainForm.UIDMZLogic.AddNewAuthorisation(childItem);
                            }
                        }
                        else
                        {
                            //All targets list

                            xmlDoc = (XmlDocument[])mHostCurrentItem.Tag;
                            hostDesc = mHostCurrentItem.TextBlock.Text;
                            xmlHostDoc = xmlDoc[0];
                            hostId = GetHostID(xmlHostDoc);

                            childItem = null;

                            // Every target of the selected host is copied into the client. Only
                            // the last resolved item decides which client is saved and focused
                            // after the loop.
                            for (int i = 0; i < mHostCurrentItem.Items.Count; i++)
                            {
                                // Every child of the host item is taken to be a target with an
                                // XmlNode Tag.
                                TreeViewWithIcons hostChildItem = (TreeViewWithIcons)mHostCurrentItem.Items[i];

                                xmlNode = (XmlNode)hostChildItem.Tag;   // -> Target

                                // mClientCurrentItem keeps pointing at the chosen client for the
                                // whole loop, since it is reassigned only after the loop, so every
                                // target lands in the same client.
                                childItem = this.AddNewHostInClientOverNode(xmlDoc, xmlNode, hostId, hostDesc);

                                if (childItem != null)
                                {
                                    childItem.HostItem = mHostCurrentItem;
                                }
                                else
                                {
                                    checkTargetIp = xmlNode.Attributes.GetNamedItem("targetIP").Value;
                                    checkTargetPort = xmlNode.Attributes.GetNamedItem("targetPort").Value;

                                    foreach (TreeViewWithIcons item in mClientCurrentItem.Items)
                                    {
                                        TreeViewWithIcons cTargetItem = item;

                                        XmlNode cTargetNode = (XmlNode)cTargetItem.Tag;
                                        string cTargetIP = cTargetNode.Attributes.GetNamedItem("targetIP").Value;
                                        string cTargetPort = cTargetNode.Attributes.GetNamedItem("targetPort").Value;
                                        string cHostID = cTargetNode.Attributes.GetNamedItem("hostID").Value;

                                        if (cHostID == hostId && cTargetIP == checkTargetIp && cTargetPort == checkTargetPort)
                                        {
                                            childItem = cTargetItem;
                                            break;
                                        }
                                    }
                                }

                                // In the all-targets case each resolved target gets its own DMZ
                                // authorisation inside the loop, before the single save.
                                if (childItem != null && dmzWizardOpened != false &&
                                    this.DMZWizard == DMZWizardOption.DMZAndClient)
                                {
                                    //In den DMZ tree hinzufügen
                                    frmMainForm.UIDMZLogic.AddNewAuthorisation(childItem);
                                }
                            }

                            // Saving runs once after the loop, so all added targets go out in one
                            // encrypted config upload.
                            if (childItem != null)
                            {
                                // After the loop childItem holds the last target's result; when it
                                // is set, its parent is the chosen client, which is made current
                                // for the save.
                                mClientCurrentItem = (TreeViewWithIcons)childItem.Parent;
                                this.SaveCurrentClientConfig();
                                childItem.Focus();
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Please select a client first in wich you want to add the targets!");
                    }
                }
                else
                {
                    MessageBox.Show("Please select a client first in wich you want to add the targets!");
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                // Errors are logged and reported to the user instead of rethrown, so
                // HostContextMenu_Click sees a normal return.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                MessageBox.Show("The targets could not be saved in the client!");
            }
        }

        /// <summary>
        /// Get the HostID from Host config.
        /// </summary>
        /// <param name="xmlHostDoc">XmlDocument.</param>
        /// <returns>HostID as string.</returns>
        private string GetHostID(XmlDocument xmlHostDoc)
        {
            XmlNode hostIDNode;
            string hostId = "";

            try
            {
                // The path is relative to the document node. An absent HostID setting yields an
                // empty string rather than an exception.
                hostIDNode = xmlHostDoc.SelectSingleNode("configuration/appSettings/add[@key = 'HostID']");
                if (hostIDNode != null)
                {
                    hostId = hostIDNode.Attributes.GetNamedItem("value").Value;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return hostId;
        }

        /// <summary>
        /// Add new Node over XmlNode to Client TreeViewItem.
        /// </summary>
        /// <param name="configList">XmlDocument</param>
        /// <param name="xmlNode">XmlNode host".</param>
        /// <param name="hostId">HostID.</param>
        /// <param name="hostDesc">HostDescription.</param>
        /// <returns>New TreeViewWithIcons item</returns>
        public TreeViewWithIcons AddNewHostInClientOverNode(XmlDocument[] configList, XmlNode xmlNode, string hostId, string hostDesc)
        {
            TreeViewWithIcons clientItem = null;

            try
            {
                // All seven attributes must be present on the host target; entries made by
                // CreateHostTargetEntry have every one of them.
                string description = xmlNode.Attributes.GetNamedItem("description").Value;
                string targetIP = xmlNode.Attributes.GetNamedItem("targetIP").Value;
                int targetPort = Int32.Parse(xmlNode.Attributes.GetNamedItem("targetPort").Value);
                bool targetSSL = Boolean.Parse(xmlNode.Attributes.GetNamedItem("targetSSL").Value);
                int bufferSize = Int32.Parse(xmlNode.Attributes.GetNamedItem("bufferSize").Value);
                bool isActive = Boolean.Parse(xmlNode.Attributes.GetNamedItem("active").Value);
                bool targetCompress = Boolean.Parse(xmlNode.Attributes.GetNamedItem("targetCompress").Value);
                // Client target descriptions are prefixed with the host description, for example
                // "Host1_Web". This keeps the same host target name unique per host inside the
                // client's description-keyed list.
                description = hostDesc + "_" + description;

                // Add TargetEntry to configuration and TargetItem 
                if (ClientMainTreeView != null)
                {
                    // The entry goes into the current client item; if there is no client tree,
                    // nothing is created and null is returned.
                    TreeViewWithIcons parentItem = this.mClientCurrentItem;
                    // Passing sourcePort "0" and sslPort "0" lets CreateClientTargetEntry choose
                    // free local ports. Example: if the client's highest sourcePort is 20003, the
                    // copy gets 20004, and an SSL copy in a client without SSL entries gets 30000.
                    clientItem = CreateClientTargetEntry(parentItem, description, "127.0.0.1", "0", targetIP, targetPort.ToString(), "0", targetSSL, targetCompress, hostId, bufferSize.ToString(), isActive);
                    if (clientItem != null)
                    {
                        // A null item means an entry with the prefixed description already exists;
                        // nothing is added, and the caller falls back to matching existing
                        // targets.
                        parentItem.Items.Add(clientItem);
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return clientItem;
        }

        /// <summary>
        /// Add new Host to Client list.
        /// </summary>
        public void AddNewHostInClient(RoutedEventHandler ev)
        {
            TreeViewWithIcons parentItem;
            TreeViewWithIcons childItem;

            string message;

            try
            {
                DetailPanel.Children.Clear();

                if (mClientCurrentItem != null)
                {
                    if (mClientCurrentItem.IsParent)
                    {
                        // The placeholder has empty IPs, target port "0", the all-zero GUID as
                        // hostID and SSL off; only sourcePort is assigned, for example 20000 in a
                        // client without targets.
                        parentItem = mClientCurrentItem;

                        // First Create a target entry in config-file
                        childItem = this.CreateClientTargetEntry(parentItem, "New Target", "", "0", "", "0", "0", false, false, new Guid().ToString(), "65536", true);

                        // Unlike CreateHostTargetEntry, the client lookup does not exempt "New
                        // Target", so while an unrenamed placeholder exists in this client the
                        // create returns null.
                        mClientCurrentItem.Items.Add(childItem);
                        mClientCurrentItem = childItem;

                        childItem.Focus();
                    }
                    else
                    {
                        MessageBox.Show("Please select a client first in wich you want to add the targets!"); 
                    }
                }
                else
                {
                    MessageBox.Show("Please select a client first in wich you want to add the targets!");
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Create Client Target entry and TreeView item
        /// </summary>
        public TreeViewWithIcons CreateClientTargetEntry(TreeViewWithIcons clientRoot, string description, string sourceIP, string sourcePort, string targetIP, string targetPort, string sslPort, bool targetSSL, bool targetCompress, string hostId, string bufferSize, bool isActive)
        {
            XmlDocument[] xmlDoc;
            TreeViewWithIcons targetItem = null;

            XmlDocument xmlAppDoc;
            XmlNodeList tempList;
            XmlNode firstNode, entryNode;
            XmlAttribute entryAttr;
            string message;

            try
            {

                // find the application xmldoc.
                xmlDoc = (XmlDocument[])clientRoot.Tag;
                // clientRoot must be a connected client item; its Tag supplies the document the
                // entry is added to.
                xmlAppDoc = xmlDoc[0];

                // Wenn Node bereits existert wird kein neuer TreeViewItem hinzugefügt
                firstNode = null;

                if (xmlAppDoc != null)
                {
                    // A target is identified by its description. If an entry with the same
                    // description already exists, nothing is added and the method returns null, so
                    // callers must check for null before using the item.
                    firstNode = xmlAppDoc.SelectSingleNode("//configuration/TargetSection/TargetEntries/TargetEntry[@description='" + description + "']");
                }

                if (firstNode == null)
                {
                    // A source port of "0" means "pick one". The next port is one above the
                    // highest sourcePort already in this client's targets. With no targets it
                    // starts at 20000. Example: existing ports 20000 and 20004 give 20005.
                    if (sourcePort == "0")
                    {
                        sourcePort = GetHighestPort(xmlAppDoc).ToString();
                    }

                    if (sourcePort == "0")
                    {
                        sourcePort = "20000";
                    }
                    else
                    {
                        sourcePort = (Convert.ToInt32(sourcePort) + 1).ToString();
                    }

                    tempList = xmlAppDoc.SelectNodes("configuration/TargetSection/TargetEntries");
                    // The first TargetEntries element receives the entry and must exist.
                    firstNode = tempList.Item(0);

                    entryNode = xmlAppDoc.CreateElement("TargetEntry");

                    entryAttr = xmlAppDoc.CreateAttribute("description");
                    entryAttr.Value = description;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("sourceIP");
                    entryAttr.Value = sourceIP;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("sourcePort");
                    entryAttr.Value = sourcePort;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("targetIP");
                    entryAttr.Value = targetIP;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("targetPort");
                    entryAttr.Value = targetPort;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("targetSSL");
                    entryAttr.Value = targetSSL.ToString();
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("targetCompress");
                    entryAttr.Value = targetCompress.ToString();
                    entryNode.Attributes.Append(entryAttr);

                    // hostID links the client target to a host; ConnectClient uses it to find that
                    // host or to start registering it.
                    entryAttr = xmlAppDoc.CreateAttribute("hostID");
                    entryAttr.Value = hostId;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("bufferSize");
                    entryAttr.Value = bufferSize;
                    entryNode.Attributes.Append(entryAttr);

                    entryAttr = xmlAppDoc.CreateAttribute("active");
                    entryAttr.Value = isActive.ToString();
                    entryNode.Attributes.Append(entryAttr);

                    if (targetSSL)
                    {
                        // SSL ports follow the same rule in their own range. An sslPort of "0"
                        // takes the highest sourceSSLPort plus one, or 30000 when none is above
                        // zero. Example: highest 30002 gives 30003.
                        if (sslPort == "0")
                        {
                            sslPort = GetHighestSSLPort(xmlAppDoc).ToString();
                        }
                        if (sslPort == "0")
                        {
                            sslPort = "30000";
                        }
                        else
                        {
                            sslPort = (Convert.ToInt32(sslPort) + 1).ToString();
                        }

                        entryAttr = xmlAppDoc.CreateAttribute("sourceSSLPort");
                        entryAttr.Value = sslPort.ToString();
                        entryNode.Attributes.Append(entryAttr);
                    }
                    else
                    {
                        // Non-SSL entries still get sourceSSLPort "0", so every client entry has
                        // the attribute that SaveClientItem and GetHighestSSLPort expect.
                        entryAttr = xmlAppDoc.CreateAttribute("sourceSSLPort");
                        entryAttr.Value = "0";
                        entryNode.Attributes.Append(entryAttr);
                    }

                    firstNode.AppendChild(entryNode);

                    targetItem = new TreeViewWithIcons();
                    targetItem.Icon = CreateImage(Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                    targetItem.HeaderText = description;
                    targetItem.TextBlock.FontSize = 13;
                    targetItem.Selected += this.mSelectedEvent;
                    targetItem.MouseLeftButtonUp += this.mMouseUpEvent;
                    targetItem.MouseRightButtonDown += this.mMouseUpEvent;
                    targetItem.ContextMenu = this.CreateClientTargetContextMenu();
                    // The Tag is the new element; the caller adds the item to the tree, and
                    // nothing is saved remotely here.
                    targetItem.Tag = entryNode;
                    targetItem.IsHost = false;
                    targetItem.IsParent = false;
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return targetItem;
        }

        /// <summary>
        /// Register a new Host.
        /// </summary>
        public TreeViewWithIcons RegisterHost()
        {
            TreeViewWithIcons hostItem = null;

            try
            {
                // The empty proposal leaves the dialog's host ID field blank.
                hostItem = this.RegisterHost("");

            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return hostItem;
        }

        /// <summary>
        /// Register a new Host.
        /// </summary>
        /// <param name="targetHostID">Proposed HostID.</param>
        public TreeViewWithIcons RegisterHost(string targetHostID)
        {
            TreeViewWithIcons rootHostItem;  // Host root item
            TreeViewWithIcons childItem = null;

            AddNewHost addHostForm;
            Guid hostGuid;

            string hostID;
            bool useDMZWizard;
            frmMain frmMainForm;
            string certificateThumb;
            string clientID;
            Exception ec;
            string message;

            try
            {
                useDMZWizard = false;
                MainGrid.Cursor = Cursors.Wait;
                frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                // Whether the DMZ tab is visible is passed to the dialog as its DMZ wizard flag.
                if (frmMainForm.tabDMZ.Visibility == Visibility.Visible)
                {
                    useDMZWizard = true;
                }

                addHostForm = new AddNewHost(this, useDMZWizard);
                // The proposed ID, for instance a target's hostID coming from ConnectClient, is
                // prefilled in the dialog's ID field.
                addHostForm.txtHostID.Text = targetHostID;
                addHostForm.ShowDialog();

                hostGuid = NewHost;
                // An all-zero GUID means the dialog was cancelled or no ID was entered, so nothing
                // is registered.
                if (hostGuid.ToString() != new Guid().ToString())
                {
                    // The ID is lowercased so it matches the table keys and the hostID attributes
                    // written to the local file.
                    hostID = hostGuid.ToString().ToLower();

                    // An ID that is already listed registers nothing, and the method returns null.
                    if (!mHostList.ContainsKey(hostID))
                    {
                        rootHostItem = (TreeViewWithIcons)HostMainTreeView.Items[0];

                        certificateThumb = NewCertificate;
                        // The local registration is written to the file before the tree item
                        // exists, so the host stays registered even if the connect below fails.
                        this.AddHostSection(hostID, certificateThumb);
                        clientID = ConfigurationManager.AppSettings["ClientID"].ToString();

                        // The DMZ authorisation node is added twice: before connecting with an
                        // empty name, and after connecting with the header text, which may by then
                        // be the host's place name.
                        if (AddDMZ)
                        {
                            frmMainForm.UIDMZLogic.AddNewConfigHostAuthorisationNode(clientID, "", hostID, certificateThumb);
                        }

                        // The host is added with an empty name, so its header is the ID until
                        // ConnectHost replaces it with HostPlace.
                        childItem = this.AddHost(rootHostItem, hostID, "");
                        mHostList.Add(hostID, childItem);


                        // Load Host config
                        try
                        {
                            // A failed connect is logged and reported but does not undo the
                            // registration; the item stays listed as unconnected.
                            this.ConnectHost(rootHostItem, childItem, hostID);
                        }
                        catch (Exception e)
                        {
                            ec = e;
                            message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                            message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                            MessageBox.Show("The host is currently not connectable!");
                        }

                        if (AddDMZ)
                        {
                            // By now the header is the host place if the connect succeeded,
                            // otherwise still the ID, and that text becomes the name of the DMZ
                            // node.
                            frmMainForm.UIDMZLogic.AddNewConfigHostAuthorisationNode(clientID, childItem.HeaderText, hostID, certificateThumb);
                        }
                    }
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                ec = e;
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return childItem;
        }

        /// <summary>
        /// Add a Host Section into the local config file.
        /// </summary>
        /// <param name="hostID">HostID.</param>
        /// <param name="hostThumb">Thumbprint of certification to connect.</param>
        private void AddHostSection(string hostID, string hostThumb)
        {
            XmlDocument xmlAppDoc;
            XmlNode entriesNode;
            XmlNode entryNode;
            XmlAttribute entryAttr;

            try
            {
                // If the ID is already in the in-memory list, nothing is written. An existing XML
                // entry has its thumb replaced and its name cleared.
                if (!mHostList.ContainsKey(hostID))
                {
                    // The file is written with XmlDocument; AddTreeItems and the save methods call
                    // RefreshSection before reading, so they see this change on their next call.
                    string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                    xmlAppDoc = new XmlDocument();
                    xmlAppDoc.Load(xmlappconfig);

                    // if node is find then do not add to List
                    entryNode = xmlAppDoc.SelectSingleNode("//configuration/HostSection/HostEntries/HostEntry[@hostID='" + hostID + "']");

                    // Matching is exact on the ID string passed in, which RegisterHost lowercases.
                    if (entryNode == null)
                    {
                        entriesNode = xmlAppDoc.SelectSingleNode("//configuration/HostSection/HostEntries");

                        entryNode = xmlAppDoc.CreateElement("HostEntry");

                        entryAttr = xmlAppDoc.CreateAttribute("hostID");
                        entryAttr.Value = hostID;
                        entryNode.Attributes.Append(entryAttr);

                        entryAttr = xmlAppDoc.CreateAttribute("certThumb");
                        entryAttr.Value = hostThumb;
                        entryNode.Attributes.Append(entryAttr);

                        entryAttr = xmlAppDoc.CreateAttribute("name");
                        entryAttr.Value = "";
                        entryNode.Attributes.Append(entryAttr);

                        entriesNode.AppendChild(entryNode);
                    }
                    else
                    {
                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("hostID");
                        entryAttr.Value = hostID;

                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("certThumb");
                        entryAttr.Value = hostThumb;

                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("name");
                        entryAttr.Value = "";
                    }


                    xmlAppDoc.Save(xmlappconfig);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Update a Host Secrion name, added from service.
        /// </summary>
        /// <param name="hostID">HostID.</param>
        /// <param name="hostName">HostName.</param>
        private void UpdateHostSection(string hostID, string hostName)
        {
            XmlDocument xmlAppDoc;
            XmlNode xmlNode;
            XmlAttribute xmlAttr;

            try
            {
                // Called by ConnectHost when the fetched HostPlace differs from the item's header.
                string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                xmlAppDoc = new XmlDocument();
                xmlAppDoc.Load(xmlappconfig);

                // if node is find then do not add to List
                xmlNode = xmlAppDoc.SelectSingleNode("//configuration/HostSection/HostEntries/HostEntry[@hostID='" + hostID + "']");

                // An unknown ID leaves the file untouched.
                if (xmlNode != null)
                {
                    // The name attribute is assumed to exist; entries written by AddHostSection
                    // always have one.
                    xmlAttr = (XmlAttribute)xmlNode.Attributes.GetNamedItem("name");
                    xmlAttr.Value = hostName;

                    xmlAppDoc.Save(xmlappconfig);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Unregister a host; remove from config file of configurator.
        /// </summary>
        private void UnregHost()
        {
            XmlDocument xmlAppDoc;
            XmlNode xmlNode;
            XmlNode xmlParent;
            string hostID;
            string message;

            try
            {
                // The ToolTip holds the host ID. The XML match is case-sensitive against the
                // stored lowercase ID.
                hostID = mHostCurrentItem.ToolTip.ToString();

                string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                xmlAppDoc = new XmlDocument();
                xmlAppDoc.Load(xmlappconfig);

                // if node is find then do not add to List
                xmlNode = xmlAppDoc.SelectSingleNode("//configuration/HostSection/HostEntries/HostEntry[@hostID='" + hostID + "']");

                // Only the local registration is removed; no forwarder call is made, and any DMZ
                // authorisation for this host remains.
                if (xmlNode != null)
                {
                    xmlParent = xmlNode.ParentNode;
                    xmlParent.RemoveChild(xmlNode);

                    // The file is saved before the tree and table change, so if the save throws,
                    // the host stays in the tree.
                    xmlAppDoc.Save(xmlappconfig);
                    ((TreeViewWithIcons)HostMainTreeView.Items[0]).Items.Remove(mHostCurrentItem);
                    // The table key is the ToolTip text, which for registered hosts is the same
                    // lowercase ID.
                    if (mHostList.ContainsKey(hostID))
                    {
                        mHostList.Remove(hostID);
                    }

                    // Refresh StatusBar
                    if (mHostCurrentItem.IsConnected)
                        BarConnectedHost.Content = (Convert.ToInt32(BarConnectedHost.Content) - 1).ToString();
                }
            }
            catch (Exception e)
            {
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        #endregion

        #region RegisterClient Methodes

        /// <summary>
        /// Register a new Client.
        /// </summary>
        public void RegisterClient()
        {
            TreeViewWithIcons rootHostItem;  // Host root item
            TreeViewWithIcons rootClientItem;   // Client root item
            TreeViewWithIcons childItem;          // New Client child
            AddNewClient addClientForm;
            Guid clientGuid;

            string clientID;
            bool useDMZWizard;
            frmMain frmMainForm;
            string certificateThumb;
            string configuratorID;

            Exception ec;

            string message;

            try
            {
                useDMZWizard = false;
                MainGrid.Cursor = Cursors.Wait;
                frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                if (frmMainForm.tabDMZ.Visibility == Visibility.Visible)
                {
                    useDMZWizard = true;
                }

                // Open the AddNew Form.
                this.NewClient = new Guid();
                // As with hosts, the dialog is told whether the DMZ tab is visible.
                addClientForm = new AddNewClient(this, useDMZWizard);
                addClientForm.ShowDialog();

                // If this.NewClient is set and not the initial guid then try to register new client
                clientGuid = NewClient;
                if (clientGuid.ToString() != new Guid().ToString())
                {
                    // Lowercased to match the table keys and the clientID attributes in the local
                    // file.
                    clientID = clientGuid.ToString().ToLower();

                    // Only if client is not yet in the list
                    if (!mClientList.ContainsKey(clientID))
                    {
                        rootHostItem = (TreeViewWithIcons)HostMainTreeView.Items[0];
                        rootClientItem = (TreeViewWithIcons)ClientMainTreeView.Items[0];

                        certificateThumb = NewCertificate;
                        // The local registration is written before the tree item exists and
                        // survives a failed connect.
                        this.AddClientSection(clientID, certificateThumb);
                        configuratorID = ConfigurationManager.AppSettings["ClientID"].ToString();

                        if (AddDMZ)
                        {
                            // The local configurator's own ClientID is passed as the authorising
                            // config ID and as its name.
                            frmMainForm.UIDMZLogic.AddNewConfigClientAuthorisationNode(configuratorID, configuratorID, clientID, certificateThumb);
                            // Before connecting, the client's own ID serves as its name in both
                            // DMZ nodes; after the connect both are added again with the header
                            // text.
                            frmMainForm.UIDMZLogic.AddNewClientNode(clientID, clientID, certificateThumb);
                        }

                        // The client is added with its ID as its name and with the shared client
                        // channel.
                        childItem = this.AddClient(rootClientItem, rootHostItem, clientID, clientID, mClientWCFClient);
                        mClientList.Add(clientID, childItem);


                        // Load Client config
                        try
                        {
                            this.ConnectClient(rootClientItem, childItem, rootHostItem, clientID);
                        }
                        catch (Exception e)
                        {
                            ec = e;
                            message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                            message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                            Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
                            MessageBox.Show("The client is currently not connectable!");
                        }

                        if (AddDMZ)
                        {
                            // The header is the ClientPlace if the connect succeeded, otherwise
                            // still the ID.
                            frmMainForm.UIDMZLogic.AddNewConfigClientAuthorisationNode(configuratorID, childItem.HeaderText, clientID, certificateThumb);
                            frmMainForm.UIDMZLogic.AddNewClientNode(childItem.HeaderText, clientID, certificateThumb);
                        }
                    }
                }

                MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception e)
            {
                ec = e;
                MainGrid.Cursor = Cursors.Arrow;
                message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Add a Client Section into the local config file.
        /// </summary>
        public void AddClientSection(string clientID, string clientThumb)
        {
            XmlDocument xmlAppDoc;
            XmlNode entriesNode;
            XmlNode entryNode;
            XmlAttribute entryAttr;

            try
            {
                // Public counterpart of AddHostSection: it skips when the ID is already a client
                // table key, otherwise it adds or updates the ClientEntry and saves the file.
                if (!mClientList.ContainsKey(clientID))
                {
                    string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                    xmlAppDoc = new XmlDocument();
                    xmlAppDoc.Load(xmlappconfig);

                    // if node is find then do not add to List
                    entryNode = xmlAppDoc.SelectSingleNode("//configuration/ClientSection/ClientEntries/ClientEntry[@clientID='" + clientID + "']");

                    if (entryNode == null)
                    {
                        entriesNode = xmlAppDoc.SelectSingleNode("//configuration/ClientSection/ClientEntries");

                        entryNode = xmlAppDoc.CreateElement("ClientEntry");

                        entryAttr = xmlAppDoc.CreateAttribute("clientID");
                        entryAttr.Value = clientID;
                        entryNode.Attributes.Append(entryAttr);

                        entryAttr = xmlAppDoc.CreateAttribute("certThumb");
                        entryAttr.Value = clientThumb;
                        entryNode.Attributes.Append(entryAttr);

                        entryAttr = xmlAppDoc.CreateAttribute("name");
                        entryAttr.Value = "";
                        entryNode.Attributes.Append(entryAttr);

                        entriesNode.AppendChild(entryNode);
                    }
                    else
                    {
                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("clientID");
                        entryAttr.Value = clientID;

                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("certThumb");
                        entryAttr.Value = clientThumb;

                        entryAttr = (XmlAttribute)entryNode.Attributes.GetNamedItem("name");
                        // An existing entry has its thumb replaced and its name cleared, so the
                        // next connect writes the place name again.
                        entryAttr.Value = "";
                    }


                    xmlAppDoc.Save(xmlappconfig);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Update a Client Section name, added from service.
        /// </summary>
        private void UpdateClientSection(string clientID, string clientName)
        {
            XmlDocument xmlAppDoc;
            XmlNode xmlNode;
            XmlAttribute xmlAttr;

            try
            {
                string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                xmlAppDoc = new XmlDocument();
                xmlAppDoc.Load(xmlappconfig);

                // if node is find then do not add to List
                xmlNode = xmlAppDoc.SelectSingleNode("//configuration/ClientSection/ClientEntries/ClientEntry[@clientID='" + clientID + "']");

                // An unknown ID leaves the file untouched; otherwise only the name attribute
                // changes.
                if (xmlNode != null)
                {
                    xmlAttr = (XmlAttribute)xmlNode.Attributes.GetNamedItem("name");
                    xmlAttr.Value = clientName;

                    xmlAppDoc.Save(xmlappconfig);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Unregister a Client; remove from config file of configurator.
        /// </summary>
        private void UnregClient()
        {
            XmlDocument xmlAppDoc;
            XmlNode childNode;
            XmlNode parentNode;

            try
            {
                // The ToolTip holds the client ID, and the XML match against the stored clientID
                // is exact.
                string clientID = mClientCurrentItem.ToolTip.ToString();

                string xmlappconfig = UILogic.GetAppPath() + "ZENRETIX.Conciliator.Configurator.exe.config";

                xmlAppDoc = new XmlDocument();
                xmlAppDoc.Load(xmlappconfig);

                // if node is find then do not add to List
                childNode = xmlAppDoc.SelectSingleNode("//configuration/ClientSection/ClientEntries/ClientEntry[@clientID='" + clientID + "']");

                if (childNode != null)
                {
                    parentNode = childNode.ParentNode;
                    parentNode.RemoveChild(childNode);

                    // Saved before the tree and table change; no call reaches the client, and DMZ
                    // nodes stay.
                    xmlAppDoc.Save(xmlappconfig);
                    ((TreeViewWithIcons)ClientMainTreeView.Items[0]).Items.Remove(mClientCurrentItem);
                    if (mClientList.ContainsKey(clientID))
                    {
                        mClientList.Remove(clientID);
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }
        #endregion

        #region private helper methodes

        /// <summary>
        /// Return highest port from different Target enries for new target port
        /// </summary>
        /// <param name="xmlDoc">XmlDocument for Client.</param>
        /// <returns>hightest port</returns>
        private int GetHighestPort(XmlDocument xmlDoc)
        {
            XmlNodeList nodeList;
            XmlNode portNode;
            XmlAttribute portAttr;

            int result = 0;

            try
            {
                // Scans every TargetEntry of the client document. Example: sourcePort values
                // 20000, 20004 and 20002 give 20004, and a document without targets gives 0.
                nodeList = xmlDoc.SelectNodes("//configuration/TargetSection/TargetEntries/TargetEntry");

                if (nodeList != null)
                {
                    foreach (XmlNode xmlnode in nodeList)
                    {
                        portNode = xmlnode;

                        portAttr = (XmlAttribute)portNode.Attributes.GetNamedItem("sourcePort");

                        if (portAttr != null)
                        {
                            // Entries without sourcePort are ignored. A non-numeric value makes
                            // Convert throw, which is rethrown wrapped.
                            if (Convert.ToInt32(portAttr.Value) > result)
                            {
                                result = Convert.ToInt32(portAttr.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Return highest SSL port from different Target enries for new target SSL port
        /// </summary>
        /// <param name="xmlDoc">XmlDocument for Client.</param>
        /// <returns>hightest port</returns>
        private int GetHighestSSLPort(XmlDocument xmlDoc)
        {
            XmlNodeList nodeList;
            XmlNode portNode;
            XmlAttribute portAttr;

            int result = 0;

            try
            {
                nodeList = xmlDoc.SelectNodes("//configuration/TargetSection/TargetEntries/TargetEntry");

                if (nodeList != null)
                {
                    foreach (XmlNode xmlnode in nodeList)
                    {
                        portNode = xmlnode;
                        // Non-SSL entries carry "0" and never raise the result, so only SSL ports
                        // count. Example: values 0, 30000 and 30002 give 30002.
                        portAttr = (XmlAttribute)portNode.Attributes.GetNamedItem("sourceSSLPort");

                        if (portAttr != null)
                        {
                            if (Convert.ToInt32(portAttr.Value) > result)
                            {
                                result = Convert.ToInt32(portAttr.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Return highest port from different Target enries for new target port
        /// </summary>
        /// <param name="xmlDoc">XmlDocument for Client.</param>
        /// <returns>hightest port</returns>
        public int GetHighestHostPort(XmlDocument xmlDoc)
        {
            XmlNodeList nodeList;
            XmlNode portNode;
            XmlAttribute portAttr;

            int result = 0;

            try
            {
                // Only SSL entries are considered here, and the highest targetPort among them is
                // returned, or 0 when there are none.
                nodeList = xmlDoc.SelectNodes("//configuration/TargetSection/TargetEntries/TargetEntry[@targetSSL='true']");

                if (nodeList != null)
                {
                    foreach (XmlNode xmlnode in nodeList)
                    {
                        portNode = xmlnode;
                        portAttr = (XmlAttribute)portNode.Attributes.GetNamedItem("targetPort");

                        if (portAttr != null)
                        {
                            // Example: SSL entries with targetPort 443 and 8443 give 8443.
                            if (Convert.ToInt32(portAttr.Value) > result)
                            {
                                result = Convert.ToInt32(portAttr.Value);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Check if configurator can authenticate over DMZ clients
        /// </summary>
        /// <returns>True if yes</returns>
        private bool CheckAuthDMZConfiguratorForHost(WCFClient wcfClient, string hostID)
        {
            bool result = false;

            try
            {
                // The caller's identity is the machine name, the local address from getLocalIP,
                // the Windows account name and the configurator's ClientID.
                string machineName = System.Net.Dns.GetHostName();
                string networkAddress = getLocalIP();
                string logonName = "";

                // When there is no Windows identity, an empty logon name is sent.
                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    logonName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
                }

                string clientID = ConfigurationManager.AppSettings["ClientID"].ToString();
                // The result is the forwarder's answer for this host ID; ConnectHost asks for it
                // only when opening a new channel.
                result = wcfClient.WCFForwarder.CheckAuthDMZConfiguratorForHost(clientID, networkAddress, machineName, logonName, hostID);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Try to login into DMZ area.
        /// </summary>
        /// <returns>True if is login is successful.</returns>
        private bool LogonDMZForHostAccess(WCFClient wcfClient, string hostID)
        {
            bool result = false;

            try
            {
                string machineName = System.Net.Dns.GetHostName();
                string networkAddress = getLocalIP();
                string logonName = "";

                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    logonName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
                }

                string clientID = ConfigurationManager.AppSettings["ClientID"].ToString();
                // Sends the same identity as the authorisation check; ConnectHost, SaveHostItem,
                // SaveHostConfig and RestartHost all call this before acting.
                result = wcfClient.WCFForwarder.LogonDMZConfiguratorForHost(clientID, networkAddress, machineName, logonName, hostID);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Try to login into DMZ area.
        /// </summary>
        /// <returns>True if is login is successful.</returns>
        public bool LogonDMZForClientAccess(WCFClient wcfClient, string targetClientID)
        {
            bool result = false;

            try
            {
                string machineName = System.Net.Dns.GetHostName();
                string networkAddress = getLocalIP();
                string logonName = "";

                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    logonName = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
                }

                // The local ClientID is lowercased here but not in the host logon calls.
                string clientID = ConfigurationManager.AppSettings["ClientID"].ToString().ToLower();
                // Within this class, ConnectClient, SaveCurrentClientConfig and RestartClient call
                // this, always on the shared channel.
                result = wcfClient.WCFForwarder.LogonDMZConfiguratorForClient(clientID, networkAddress, machineName, logonName, targetClientID);
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Check Program is DMZ enabled
        /// </summary>
        /// <returns>True if DMZ Visible.</returns>
        private bool IsDMZ()
        {
            bool result = false;

            try
            {
                // This assumes MainGrid sits in a Grid whose parent is frmMain. DMZ mode is read
                // from whether the DMZ tab is visible.
                frmMain frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                // Called while the client and host menus are built, so the result reflects the tab
                // state at that moment.
                if (frmMainForm.tabDMZ.Visibility == Visibility.Visible)
                {
                    result = true;
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }

            return result;
        }

        /// <summary>
        /// Add the host information in configurator
        /// </summary>
        private void AddHostToConfig()
        {
            try
            {
                // The host is captured before the dialog opens, so the choice applies to the item
                // that was current when the menu was clicked.
                TreeViewWithIcons hostItem = this.HostCurrentItem;
                this.ShowConfigSelection();

                // Configurator is set by the selection dialog. If it is null, the dialog was
                // closed without a choice, and nothing is added.
                if (this.Configurator != null && hostItem != null)
                {
                    XmlAttribute configIdAttr = (XmlAttribute)this.Configurator.Attributes.GetNamedItem("id");
                    string targetConfigId = configIdAttr.Value;

                    frmMain frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;
                    // The host must be connected, since HostPlace, HostID and CertThumb are read
                    // from the fetched document in its Tag.
                    XmlDocument[] doclist = (XmlDocument[])hostItem.Tag;
                    XmlDocument hostDoc = doclist[0];
                    XmlNode settingNode = hostDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostPlace']");
                    string hostPlace = settingNode.Attributes.GetNamedItem("value").Value;
                    settingNode = hostDoc.SelectSingleNode("//configuration/appSettings/add[@key='HostID']");
                    string sourceHostID = settingNode.Attributes.GetNamedItem("value").Value;
                    settingNode = hostDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    string certificateThumb = settingNode.Attributes.GetNamedItem("value").Value;

                    // The selected configurator's id becomes the authorising config, and the
                    // host's place, ID and thumb describe the new node.
                    frmMainForm.UIDMZLogic.AddNewConfigHostAuthorisationNode(targetConfigId, hostPlace, sourceHostID, certificateThumb);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        private void ShowClientAccess()
        {
            try
            {
                TreeViewWithIcons clientItem = this.ClientCurrentItem;
                frmMain frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                // The dialog works with the current client item and the shared client channel; it
                // runs modally, so this method returns only after it closes.
                ClientAccess caForm = new ClientAccess(this, clientItem, this.mClientWCFClient);
                caForm.ShowDialog();
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        /// <summary>
        /// Add the client information in configurator
        /// </summary>
        private void AddClientToConfig()
        {
            try
            {
                TreeViewWithIcons clientItem = this.ClientCurrentItem;
                this.ShowConfigSelection();

                if (this.Configurator != null && clientItem != null)
                {
                    XmlAttribute configIdAttr = (XmlAttribute)this.Configurator.Attributes.GetNamedItem("id");
                    string targetConfigId = configIdAttr.Value;

                    frmMain frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;
                    // As in AddHostToConfig, the client must be connected, because ClientPlace,
                    // ClientID and CertThumb come from its fetched document.
                    XmlDocument[] doclist = (XmlDocument[])clientItem.Tag;
                    XmlDocument clientDoc = doclist[0];
                    XmlNode settingNode = clientDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientPlace']");
                    string clientPlace = settingNode.Attributes.GetNamedItem("value").Value;
                    settingNode = clientDoc.SelectSingleNode("//configuration/appSettings/add[@key='ClientID']");
                    string sourceClientID = settingNode.Attributes.GetNamedItem("value").Value;
                    settingNode = clientDoc.SelectSingleNode("//configuration/appSettings/add[@key='CertThumb']");
                    string certificateThumb = settingNode.Attributes.GetNamedItem("value").Value;

                    // The selected configurator's id becomes the authorising config for this
                    // client's place, ID and thumb.
                    frmMainForm.UIDMZLogic.AddNewConfigClientAuthorisationNode(targetConfigId, clientPlace, sourceClientID, certificateThumb);
                }
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }

        private void ShowConfigSelection()
        {
            frmMain frmMainForm;
            SelectConfigurator scForm;

            TreeViewWithIcons treeRootItem;

            try
            {
                frmMainForm = (frmMain)((Grid)this.MainGrid.Parent).Parent;
                // The dialog receives this instance and the DMZ logic object; callers read the
                // choice from Configurator once ShowDialog returns.
                scForm = new SelectConfigurator(this, frmMainForm.UIDMZLogic);

                // The DMZ client list is taken from the second root of the DMZ client tree. Each
                // child's Tag must be its XmlNode.
                treeRootItem = (TreeViewWithIcons)frmMainForm.UIDMZLogic.ClientMainTreeView.Items[1];

                foreach (TreeViewWithIcons configuratorItem in treeRootItem.Items)
                {
                    scForm.AddClient((XmlNode)configuratorItem.Tag);
                }

                // ShowDialog blocks until the dialog closes, which is why callers can read
                // Configurator right after this method returns.
                scForm.ShowDialog();
            }
            catch (Exception e)
            {
                string message = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                message = string.Format(message, Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, e.Message);
                throw (new Exception(message, e));
            }
        }
        #endregion
    }
}
