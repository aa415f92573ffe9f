/*
 * Connects to the DMZ service through a WCF client, logs on, downloads the authorisation XML and
 * decrypts it into one shared in-memory document, then shows it as two trees. The left tree has
 * four fixed roots (Clients, Configurators, Updaters, Hosts) whose positions 0 to 3 are used
 * throughout to tell item kinds apart. Selecting a left entry rebuilds the right tree with that
 * entry's Host, Client and DMZ children and their target entries. Most entry items carry their
 * XmlNode in Tag, so edits, additions and deletions change mXMLAuthDoc directly, and SaveAuthXML
 * encrypts a clone and sends it back. AddTreeItems must run first, because it creates the WCF
 * client, the document and the roots that every other method relies on.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Collections;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Xml;
using System.Configuration;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using ZENRETIX.Conciliator.Shared;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// All collaborators (trees, grid, detail panel, tab and event handlers) are supplied by the
    /// owning window through the public properties, and AddTreeItems reads them, so they must be
    /// assigned before it runs.
    /// </summary>
    public class UIDMZLogic
    {
        #region Variable declaration

        /// <summary>
        /// Left tree; AddTreeItems adds its roots in the order Clients, Configurators, Updaters,
        /// Hosts, and later code finds roots by Items[0..3], so that order must not change.
        /// </summary>
        private TreeView mClientMainTreeView = null;
        /// <summary>
        /// Right tree; LoadDMZAuthorisationItems clears it and refills it with up to three groups,
        /// always in the order Hosts, Clients, DMZ, which GetDMZAuthRoot depends on.
        /// </summary>
        private TreeView mAuthorisationMainTreeView = null;
        private Grid mMainGrid;
        private Canvas mDetailPanel;

        /// <summary>
        /// Left-tree item the owner marks as current; Reload, ReloadSessionItem, KickClient,
        /// DelClientItem, the session checks and the host-item menu choice all read it instead of
        /// taking a parameter.
        /// </summary>
        private TreeViewWithIcons mClientCurrentItem;
        /// <summary>
        /// Right-tree item the owner marks as current; DelAuthItem removes it and AddTarget treats
        /// it as the host that receives a new target.
        /// </summary>
        private TreeViewWithIcons mAuthorisationCurrentItem;

        /// <summary>
        /// Hidden until a DMZ logon succeeds in AddTreeItems.
        /// </summary>
        private TabItem mDMZTab;

        /// <summary>
        /// Selection handler for left-tree items. Its value is copied into each item's Selected
        /// event when the item is built, so it must be set before items are created; reassigning it
        /// later does not reach existing items.
        /// </summary>
        private RoutedEventHandler mSelectedEvent;
        /// <summary>
        /// Selection handler for right-tree items, copied into each item when it is built, like
        /// mSelectedEvent.
        /// </summary>
        private RoutedEventHandler mSelectedEventAuth;
        /// <summary>
        /// Mouse handler for left-tree items, wired to both left button up and right button down on
        /// each item.
        /// </summary>
        private MouseButtonEventHandler mMouseUpEvent;
        private MouseButtonEventHandler mMouseUpEventAuth;

        /// <summary>
        /// Created in AddTreeItems; every DMZ call (logon, reading and saving the authorisation
        /// XML, session lists, kicks) goes through its WCFForwarder, so no other method works
        /// before AddTreeItems has run.
        /// </summary>
        private WCFClient mDMZWCFClient;

        //Statusbar
        private StatusBarItem mBarConnectedHost;

        /// <summary>
        /// Decrypted authorisation document. Tree items hold references to its nodes in Tag, so
        /// changing those nodes changes this document, and SaveAuthXML sends a copy of it.
        /// </summary>
        private XmlDocument mXMLAuthDoc = null;

        /// <summary>
        /// Chosen in AddMainClient from the root an entry is added under and passed to
        /// CreateClientItemContextMenu to pick the menu entries.
        /// </summary>
        public enum ItemType { Client = 0, Configurator = 1, Updater = 2, Host = 3, DMZ = 4 };

        #endregion

        #region Public Properties

        /// <summary>
        /// Handler wired to left-tree items for left button up and right button down; it must be
        /// set before AddTreeItems.
        /// </summary>
        public MouseButtonEventHandler MouseUpEvent
        {
            get { return mMouseUpEvent; }
            set { mMouseUpEvent = value; }
        }

        /// <summary>
        /// Handler wired to right-tree items for left button up and right button down.
        /// </summary>
        public MouseButtonEventHandler MouseUpEventAuth
        {
            get { return mMouseUpEventAuth; }
            set { mMouseUpEventAuth = value; }
        }

        public RoutedEventHandler SelectedEvent
        {
            get { return mSelectedEvent; }
            set { mSelectedEvent = value; }
        }

        public RoutedEventHandler SelectedEventAuth
        {
            get { return mSelectedEventAuth; }
            set { mSelectedEventAuth = value; }
        }

        public StatusBarItem BarConnectedHost
        {
            get { return mBarConnectedHost; }
            set { mBarConnectedHost = value; }
        }

        /// <summary>
        /// Its Cursor shows the wait state during DMZ calls. The dialogs reach the main window
        /// through MainGrid.Parent.Parent, so the grid must sit inside another Grid whose parent is
        /// the frmMain window.
        /// </summary>
        public Grid MainGrid
        {
            get { return mMainGrid; }
            set { mMainGrid = value; }
        }

        /// <summary>
        /// Must hold the four roots from AddTreeItems; most methods index Items[0] to Items[3]
        /// without checking the count.
        /// </summary>
        public TreeView ClientMainTreeView
        {
            get
            {
                return mClientMainTreeView;
            }
            set
            {
                mClientMainTreeView = value;
            }
        }

        /// <summary>
        /// Shown only when the logon in AddTreeItems succeeds.
        /// </summary>
        public TabItem DMZTab
        {
            get { return mDMZTab; }
            set { mDMZTab = value; }
        }

        /// <summary>
        /// Rebuilt on every LoadDMZAuthorisationItems call.
        /// </summary>
        public TreeView AuthorisationMainTreeView
        {
            get
            {
                return mAuthorisationMainTreeView;
            }
            set
            {
                mAuthorisationMainTreeView = value;
            }
        }

        /// <summary>
        /// The owner must keep this in sync with the left-tree selection; the context-menu actions
        /// act on it, not on the item that was clicked.
        /// </summary>
        public TreeViewWithIcons ClientCurrentItem
        {
            get
            {
                return mClientCurrentItem;
            }
            set
            {
                mClientCurrentItem = value;
            }
        }

        /// <summary>
        /// The owner must keep this in sync with the right-tree selection; DelAuthItem and
        /// AddTarget act on it.
        /// </summary>
        public TreeViewWithIcons AuthorisationCurrentItem
        {
            get
            {
                return mAuthorisationCurrentItem;
            }
            set
            {
                mAuthorisationCurrentItem = value;
            }
        }

        /// <summary>
        /// Holds a single detail control at a time; the loaders clear it and then copy the
        /// control's Height and Width onto the panel.
        /// </summary>
        public Canvas DetailPanel
        {
            get
            {
                return mDetailPanel;
            }

            set
            {
                mDetailPanel = value;
            }
        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Logs on to the dmz and loads the authorisation root items and their entries.
        /// </summary>
        public void AddTreeItems()
        {
            try
            {
                // Wait cursor for the duration of the WCF calls; both the success path and the
                // catch block set it back to Arrow.
                this.MainGrid.Cursor = Cursors.Wait; 
                // A new client replaces any earlier one, so calling this method again starts a
                // fresh connection.
                mDMZWCFClient = new WCFClient();
                mDMZWCFClient.StartHost();

                // If logon fails, the tab stays hidden, no document is loaded and no roots are
                // added, so later calls that index the roots will fail.
                bool logon = LogonDMZ();

                if (logon)
                {
                    // The tab is only made visible after the logon check, so a user never sees an
                    // empty DMZ tab for a refused configurator.
                    DMZTab.Visibility = Visibility.Visible;

                    //load the original authorisation xml file 
                    string authxml = this.mDMZWCFClient.WCFForwarder.GetDMZAuth();
                    // The forwarder returns the document as a string; it is parsed here and kept
                    // for the rest of the session.
                    mXMLAuthDoc = new XmlDocument();
                    // Whitespace is kept so that when the document is encrypted and saved, its
                    // layout round-trips unchanged.
                    mXMLAuthDoc.PreserveWhitespace = true;
                    mXMLAuthDoc.LoadXml(authxml);
                    // Decrypts the document in place; every later XPath query and attribute read
                    // relies on plain nodes.
                    SecurityHelper.CertDecryptXML(mXMLAuthDoc);

                    // The Clients root has no Tag and no context menu, so LoadAuthItem shows
                    // nothing for it and right-clicking offers no actions.
                    TreeViewWithIcons treeClientRoot = new TreeViewWithIcons();
                    treeClientRoot.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                    treeClientRoot.HeaderText = "Authorisation (Clients)";
                    treeClientRoot.TextBlock.FontSize = 13;
                    // The handler fields are added here, so they must already hold their final
                    // values when AddTreeItems runs.
                    treeClientRoot.Selected += mSelectedEvent;
                    treeClientRoot.MouseLeftButtonUp += mMouseUpEvent;
                    treeClientRoot.MouseRightButtonDown += mMouseUpEvent;
                    // IsParent false marks a root; Reload only acts on items with IsParent true.
                    treeClientRoot.IsParent = false;
                    treeClientRoot.IsHost = false;                
                    this.ClientMainTreeView.Items.Add(treeClientRoot);

                    TreeViewWithIcons treeConfigRoot = new TreeViewWithIcons();
                    treeConfigRoot.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\configurator.png");
                    treeConfigRoot.HeaderText = "Authorisation (Configurators)";
                    treeConfigRoot.TextBlock.FontSize = 13;
                    treeConfigRoot.Selected += mSelectedEvent;
                    treeConfigRoot.MouseLeftButtonUp += mMouseUpEvent;
                    treeConfigRoot.MouseRightButtonDown += mMouseUpEvent;
                    treeConfigRoot.IsParent = false;
                    treeConfigRoot.IsHost = false;
                    // Only the Configurators root gets a menu, which offers Add Configurator
                    // through AuthItemContextMenu_Click.
                    treeConfigRoot.ContextMenu = CreateConfigAuthItemContextMenu();
                    this.ClientMainTreeView.Items.Add(treeConfigRoot);

                    TreeViewWithIcons treeUpdaterRoot = new TreeViewWithIcons();
                    treeUpdaterRoot.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\updater.png");
                    treeUpdaterRoot.HeaderText = "Authorisation (Updaters)";
                    treeUpdaterRoot.TextBlock.FontSize = 13;
                    treeUpdaterRoot.Selected += mSelectedEvent;
                    treeUpdaterRoot.MouseLeftButtonUp += mMouseUpEvent;
                    treeUpdaterRoot.MouseRightButtonDown += mMouseUpEvent;
                    treeUpdaterRoot.IsParent = false;
                    treeUpdaterRoot.IsHost = false;                
                    this.ClientMainTreeView.Items.Add(treeUpdaterRoot);

                    // Added fourth, so it is Items[3]; AddMainClient identifies host entries by
                    // this position.
                    TreeViewWithIcons treeHostRoot = new TreeViewWithIcons();
                    treeHostRoot.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    treeHostRoot.HeaderText = "Authorisation (Hosts)";
                    treeHostRoot.TextBlock.FontSize = 13;
                    treeHostRoot.Selected += mSelectedEvent;
                    treeHostRoot.MouseLeftButtonUp += mMouseUpEvent;
                    treeHostRoot.MouseRightButtonDown += mMouseUpEvent;
                    treeHostRoot.IsParent = false;
                    treeHostRoot.IsHost = false;
                    this.ClientMainTreeView.Items.Add(treeHostRoot);

                    //Add all clients with type client
                    foreach(XmlNode clientNode in mXMLAuthDoc.SelectNodes("Authorisation/Client[@type='Client']"))
                    {
                        // AddMainClient uses the root's position to pick the icon and menu type,
                        // and reuses an existing child with the same id instead of adding a
                        // duplicate.
                        AddMainClient(treeClientRoot, clientNode); 
                    }

                    //Add all clients with type configurator
                    foreach (XmlNode clientNode in mXMLAuthDoc.SelectNodes("Authorisation/Client[@type='Configurator']"))
                    {
                        // The Configurators root is Items[1], so these entries get the
                        // configurator icon and the Add Host and Add Client menu entries.
                        AddMainClient(treeConfigRoot, clientNode);
                    }

                    //Add all clients with type updater
                    foreach (XmlNode clientNode in mXMLAuthDoc.SelectNodes("Authorisation/Client[@type='Updater']"))
                    {
                        // Updater entries are normally created by AddNewUpdaterNode, which mirrors
                        // every client and host certificate into a top-level Updater Client.
                        AddMainClient(treeUpdaterRoot, clientNode);
                    }

                    //Add all hosts for this configurator
                    string configID = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString();
                    // The id comes from the ClientID app setting, lower-cased before being placed
                    // into the XPath, so only a configurator entry stored with a lower-case id
                    // matches. The Host children of this configurator fill the Hosts root.
                    foreach (XmlNode clientNode in mXMLAuthDoc.SelectNodes("Authorisation/Client[@type='Configurator' and @id='" + configID.ToLower() + "']/Host"))
                    {
                        AddMainClient(treeHostRoot, clientNode);
                    }
                }

                // Reached on both a successful and a refused logon.
                this.MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                // Reset before rethrowing so the grid does not stay in the wait cursor after a
                // failure.
                this.MainGrid.Cursor = Cursors.Arrow;
                // Builds a message naming the module, class and method; the same pattern appears
                // in every method of this class.
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                // The original exception is kept as InnerException, so its stack trace stays
                // available to whoever catches this.
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Adds one entry under a root, or refreshes the existing one, and returns the tree item.
        /// For example, with an item whose ToolTip is "ab12" already present and an XML node with
        /// id "ab12", no item is created and only the header changes.
        /// </summary>
        public TreeViewWithIcons AddMainClient(TreeViewWithIcons treeRoot, XmlNode clientNode)
        {
            TreeViewWithIcons authTree = null;

            try
            {
                bool itemfound = false;

                // The name and id attributes are required; a missing one gives a null attribute
                // and a NullReferenceException, which the catch block wraps.
                XmlAttribute attr = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                string clientName = attr.Value;
                attr = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                string clientID = attr.Value;

                // Every child of the root must be a TreeViewWithIcons with a ToolTip, or the cast
                // or ToString throws.
                foreach (TreeViewWithIcons treeItem in treeRoot.Items)
                {
                    // Only the ToolTip side is lower-cased, so the match needs the id attribute to
                    // be stored in lower case; an id such as "AB12" never matches "ab12".
                    if (treeItem.ToolTip.ToString().ToLower() == clientID)
                    {
                        itemfound = true;
                        authTree = treeItem;
                        break;
                    }
                }

                // The new item's kind comes from which root it goes under, compared by reference
                // with positions 0 to 3.
                if (!itemfound)
                {
                    //create a treeitem for authorisation
                    authTree = new TreeViewWithIcons();
                    ItemType type = ItemType.Client;

                    // Reference comparison with the Clients root; if treeRoot is none of the four
                    // roots, type stays Client and no icon is set.
                    if (treeRoot == ((TreeViewWithIcons)this.ClientMainTreeView.Items[0]))
                    {
                        type = ItemType.Client;
                        authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                    }
                    else if (treeRoot == ((TreeViewWithIcons)this.mClientMainTreeView.Items[1]))
                    {
                        type = ItemType.Configurator;
                        authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\configurator.png");
                    }
                    else if (treeRoot == ((TreeViewWithIcons)this.mClientMainTreeView.Items[2]))
                    {
                        type = ItemType.Updater;
                        authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\updater.png");
                    }
                    else if (treeRoot == ((TreeViewWithIcons)this.mClientMainTreeView.Items[3]))
                    {
                        // Host entries get the Client context menu variant without extra entries,
                        // because CreateClientItemContextMenu only adds entries for the Client and
                        // Configurator types.
                        type = ItemType.Host;
                        authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    }

                    // The header shows the name attribute, but the ToolTip holds the id and serves
                    // as the key for the duplicate check above and for the XPath queries in the
                    // right-tree loaders.
                    authTree.HeaderText = clientName;
                    // The id is the lookup key: LoadDMZHostItems, LoadDMZClientItems and
                    // LoadDMZDMZItems read it from the ToolTip to query this entry's children.
                    authTree.ToolTip = clientID;
                    // Keeping the node in Tag lets LoadAuthItem, SaveAuthItem and DelClientItem
                    // read and change the document through the tree item.
                    authTree.Tag = clientNode;
                    authTree.TextBlock.FontSize = 13;
                    authTree.Selected += mSelectedEvent;
                    authTree.MouseLeftButtonUp += mMouseUpEvent;
                    authTree.MouseRightButtonDown += mMouseUpEvent;
                    // The own configurator's id gets no Remove Item entry, because the menu
                    // builder compares the id with the ClientID setting.
                    authTree.ContextMenu = CreateClientItemContextMenu(clientID, type);
                    authTree.IsHost = false;
                    // IsParent true with IsHost false is what Reload checks for before it rebuilds
                    // the right tree.
                    authTree.IsParent = true;

                    treeRoot.Items.Add(authTree);
                    // Refresh makes the ItemsControl redraw after the new child has been added.
                    treeRoot.Items.Refresh();
                }
                else
                {
                    // An empty name leaves the current header, so callers that pass "" do not
                    // blank out an existing label.
                    if (clientName != "")
                    {
                        authTree.HeaderText = clientName;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                   Assembly.GetExecutingAssembly().ManifestModule.Name,
                   MethodInfo.GetCurrentMethod().DeclaringType.Name,
                   MethodInfo.GetCurrentMethod().Name,
                   ex.Message);
                // Wrapped with the method name and rethrown; the inner exception keeps the
                // original cause.
                throw new Exception(message, ex);
            }

            return authTree;
        }

        /// <summary>
        /// Returns one local IPv4 or IPv6 address as text for the logon call, or "" when none
        /// passes the filter.
        /// </summary>
        private String getLocalIP()
        {
            String result = "";

            try
            {
                // Resolves this machine's own name to get all of its addresses.
                string hostName = System.Net.Dns.GetHostName();
                System.Net.IPHostEntry ipHostEntry = System.Net.Dns.GetHostEntry(hostName);

                foreach (System.Net.IPAddress ip in ipHostEntry.AddressList)
                {
                    if (ip.ToString() != "127.0.0.1" && ip.ToString().Substring(0, 3) != "169")
                    {
                        // No break, so later addresses win over earlier ones.
                        result = ip.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

            // Stays "" if every address was filtered out, and LogonDMZ sends that empty string.
            return result;
        }

        /// <summary>
        /// Loads an icon from an absolute file path; every caller passes the application base
        /// directory plus an Images file name.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapImage CreateImage(string path)
        {
            BitmapImage icon = null;
            try
            {
                icon = new BitmapImage();
                // The BitmapImage init block is required when UriSource is set after construction;
                // EndInit starts the load.
                icon.BeginInit();
                // new Uri needs an absolute path; a relative one throws UriFormatException, which
                // the catch block wraps.
                icon.UriSource = new Uri(path);
                icon.EndInit();
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                // A missing or unreadable image aborts the whole tree build, because every caller
                // lets this exception propagate.
                throw new Exception(message, ex);
            }
            return icon;
        }

        /// <summary>
        /// Adds treeviewitems for the dmz authorisation for each client.
        /// </summary>
        /// <param name="clientItem">selected treeviewitem</param>
        public void LoadDMZAuthorisationItems(TreeViewWithIcons clientItem)
        {
            // Rebuilds the right tree for one left-tree entry: it clears the tree and then adds
            // the Host, Client and DMZ groups in that order. GetDMZAuthRoot relies on this order
            // to find the DMZ group by position.
            try
            {
                // Stays "" for entries under the Hosts root (Items[3]); the XPath @type='' then
                // matches nothing, so only the untyped Updater lookup in LoadDMZDMZItems can add
                // items.
                string type = "";

                //determine the correct configuration object from the authorisation xml
                this.AuthorisationMainTreeView.Items.Clear();
                // The parent is compared by reference with the root items, so the entry must be a
                // direct child of a left-tree root.
                if (clientItem.Parent == this.ClientMainTreeView.Items[0])
                {
                    type = "Client";
                }
                else if (clientItem.Parent == this.ClientMainTreeView.Items[1])
                {
                    type = "Configurator";
                }
                else if (clientItem.Parent == this.ClientMainTreeView.Items[2])
                {
                    type = "Updater";
                }

                //add all the host items for every type
                LoadDMZHostItems(clientItem, type);

                //add all the client items for every type
                LoadDMZClientItems(clientItem, type);

                //add all the dmz items for every type
                LoadDMZDMZItems(clientItem, type);


            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", 
                Assembly.GetExecutingAssembly().ManifestModule.Name,
                MethodInfo.GetCurrentMethod().DeclaringType.Name,
                MethodInfo.GetCurrentMethod().Name,
                ex.Message);
                // Wrapped and rethrown; Reload catches it and logs it.
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Adds the "Authorisation (Hosts)" group and one item per Host child of the entry, each
        /// with its target entries below it. For an entry with two Host children the group gets two
        /// host items, each holding its own TargetEntry leaves.
        /// </summary>
        private void LoadDMZHostItems(TreeViewWithIcons clientItem, string type)
        {
            try
            {
                TreeViewWithIcons authTree = null;
                XmlNodeList xmlList;
                // The id is taken from the ToolTip as stored and inserted into the XPath without
                // lower-casing, unlike AddMainClient.
                string clientID = clientItem.ToolTip.ToString();
                
                // Both id and type must match, so a Configurator and a Client with the same id are
                // kept apart.
                xmlList = mXMLAuthDoc.SelectNodes("Authorisation/Client[@id = '" + clientID + "' and @type='" + type + "']/Host");
                // With no Host children no group is added and authTree stays null; the loop below
                // then has nothing to iterate.
                if (xmlList.Count != 0)
                {
                    //create the parent treeviewitem
                    TreeViewWithIcons parentItem = new TreeViewWithIcons();
                    parentItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    parentItem.HeaderText = "Authorisation (Hosts)";
                    parentItem.TextBlock.FontSize = 13;
                    parentItem.Selected += mSelectedEventAuth;
                    parentItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    parentItem.MouseRightButtonDown += mMouseUpEventAuth;
                    parentItem.IsParent = false;
                    parentItem.IsHost = false;

                    // Added first, so when it exists it is Items[0] of the right tree.
                    this.AuthorisationMainTreeView.Items.Add(parentItem);
                    authTree = parentItem;
                    authTree.Items.Clear();
                }

                //iterate thru all hosts
                foreach (XmlNode hostNode in xmlList)
                {
                    //create the item for each found host
                    string hostName = hostNode.Attributes.GetNamedItem("name").Value;
                    // The name and thumb attributes are required on every Host node; a missing one
                    // throws, and the whole right-tree load stops.
                    string hostThumb = hostNode.Attributes.GetNamedItem("thumb").Value;

                    TreeViewWithIcons treeHostItem = new TreeViewWithIcons();
                    treeHostItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    treeHostItem.HeaderText = hostName;
                    // Right-tree host items show the certificate thumbprint as ToolTip, unlike
                    // left-tree entries, which show the id; code that needs the host id reads it
                    // from the Tag node.
                    treeHostItem.ToolTip = hostThumb;
                    treeHostItem.TextBlock.FontSize = 13;
                    treeHostItem.Tag = hostNode;
                    // IsHost true sends SaveAuthItem to CheckOpenSessionForAuthItem when the host
                    // is deactivated.
                    treeHostItem.IsHost = true;
                    // IsParent true marks a host that owns target children.
                    treeHostItem.IsParent = true;

                    //hostItem Add Context Menu
                    TreeViewWithIcons configRoot = (TreeViewWithIcons)ClientCurrentItem.Parent;
                    // Decided by ClientCurrentItem rather than clientItem, so ClientCurrentItem
                    // must be the entry being loaded. Hosts under a Clients entry (root Items[0])
                    // get the Add Target entry; hosts under a Configurator get only Remove Item.
                    if (this.ClientMainTreeView.Items[0] == configRoot)
                    {
                        // checkOwnLic false means Remove Item is offered even if clientID equals
                        // this configurator's own id.
                        treeHostItem.ContextMenu = CreateAuthItemContextMenu(clientID, false, true);
                    }
                    else
                    {
                        treeHostItem.ContextMenu = CreateAuthItemContextMenu(clientID, false, false);
                    }

                    // The right-tree handlers are used here, so selecting a host opens its detail
                    // through the owner's auth handler.
                    treeHostItem.Selected += mSelectedEventAuth;
                    treeHostItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    treeHostItem.MouseRightButtonDown += mMouseUpEventAuth;

                    //add it to the authorisation tree
                    authTree.Items.Add(treeHostItem);

                    //add all the targets
                    LoadDMZHostTargetItems(treeHostItem);
                }

            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

        }

        /// <summary>
        /// Adds one leaf per TargetEntry below a host or client item, taken from the XML node in
        /// the item's Tag; with no TargetEntries element nothing is added.
        /// </summary>
        private void LoadDMZHostTargetItems(TreeViewWithIcons hostItem)
        {
            try
            {
                XmlNodeList xmlList;
                // The item's Tag must be the XmlNode set by the caller; an item without a Tag
                // throws here.
                XmlNode hostNode = (XmlNode)hostItem.Tag;

                // The path is relative to the Host or Client node, so only that node's own targets
                // are listed.
                xmlList = hostNode.SelectNodes("TargetEntries/TargetEntry");

                //iterate thru all targets
                foreach (XmlNode targetNode in xmlList)
                {
                    //create the item for each found target
                    string targetIP = targetNode.Attributes.GetNamedItem("targetIP").Value;
                    // The targetIP and targetPort attributes are required; a missing one gives a
                    // null attribute and throws.
                    string targetPort = targetNode.Attributes.GetNamedItem("targetPort").Value;

                    TreeViewWithIcons treeTargetItem = new TreeViewWithIcons();
                    treeTargetItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                    treeTargetItem.HeaderText = targetIP + ":" + targetPort;
                    treeTargetItem.ToolTip = targetIP + ":" + targetPort;
                    treeTargetItem.TextBlock.FontSize = 13;
                    treeTargetItem.Tag = targetNode;
                    // IsHost true on targets makes SaveAuthTargetItem run the open-session check
                    // when a target is deactivated.
                    treeTargetItem.IsHost = true;
                    // IsParent false marks a leaf.
                    treeTargetItem.IsParent = false;

                    treeTargetItem.Selected += mSelectedEventAuth;
                    treeTargetItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    treeTargetItem.MouseRightButtonDown += mMouseUpEventAuth;
                    // With clientID "" and checkOwnLic false the menu has just Remove Item;
                    // addTargetContext false keeps Add Target off leaves.
                    treeTargetItem.ContextMenu = CreateAuthItemContextMenu("", false, false);

                    //add it to the authorisation tree
                    hostItem.Items.Add(treeTargetItem);
                }

            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

        }

        /// <summary>
        /// Same steps as LoadDMZHostItems, for Client children of the entry: it adds an
        /// "Authorisation (Clients)" group, one item per child Client and each child's target
        /// entries.
        /// </summary>
        private void LoadDMZClientItems(TreeViewWithIcons clientItem ,string type)
        {
            try
            {
                TreeViewWithIcons authTree = null;
                XmlNodeList xmlList;
                string clientID = clientItem.ToolTip.ToString();

                // Added after the Host group, so this group is Items[0] or Items[1] depending on
                // whether hosts exist.
                xmlList = mXMLAuthDoc.SelectNodes("Authorisation/Client[@id = '" + clientID + "' and @type='" + type + "']/Client");
                if (xmlList.Count != 0)
                {
                    //create the parent treeviewitem
                    TreeViewWithIcons parentItem = new TreeViewWithIcons();
                    parentItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                    parentItem.HeaderText = "Authorisation (Clients)";
                    parentItem.TextBlock.FontSize = 13;
                    parentItem.Selected += mSelectedEventAuth;
                    parentItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    parentItem.MouseRightButtonDown += mMouseUpEventAuth;
                    parentItem.IsParent = false;
                    parentItem.IsHost = false;

                    this.AuthorisationMainTreeView.Items.Add(parentItem);
                    authTree = parentItem;
                    authTree.Items.Clear();

                }

                //iterate thru all clients
                foreach (XmlNode clientNode in xmlList)
                {
                    //create the item for each found client
                    string clientName = clientNode.Attributes.GetNamedItem("name").Value;
                    // The thumb attribute is required; its value becomes the ToolTip.
                    string clientCert = clientNode.Attributes.GetNamedItem("thumb").Value;

                    TreeViewWithIcons treeClientItem = new TreeViewWithIcons();
                    treeClientItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                    treeClientItem.HeaderText = clientName;
                    // As with hosts, the ToolTip holds the thumbprint rather than the id.
                    treeClientItem.ToolTip = clientCert;
                    treeClientItem.TextBlock.FontSize = 13;
                    treeClientItem.Tag = clientNode;
                    // IsHost false sends SaveAuthItem to the client-item branch, which only acts
                    // on left-tree entries.
                    treeClientItem.IsHost = false;
                    // The menu below is built with checkOwnLic false and no Add Target, so client
                    // items only offer Remove Item.
                    treeClientItem.IsParent = true;



                    //clientItem Add Context Menu
                    treeClientItem.ContextMenu = CreateAuthItemContextMenu(clientID, false, false);

                    treeClientItem.Selected += mSelectedEventAuth;
                    treeClientItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    treeClientItem.MouseRightButtonDown += mMouseUpEventAuth;

                    //add it to the authorisation tree
                    authTree.Items.Add(treeClientItem);

                    //add all the Client Targets
                    LoadDMZHostTargetItems(treeClientItem);
                }

            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

        }

        /// <summary>
        /// Adds the "Authorisation (DMZ)" group with the entry's DMZ children, then adds the
        /// Updater children of any Client with the same id into the same group, creating the group
        /// if the DMZ pass did not.
        /// </summary>
        private void LoadDMZDMZItems(TreeViewWithIcons clientItem, string type)
        {
            try
            {
                // These stay null when the entry has no DMZ children; the Updater pass below tests
                // them to decide whether it must create or find the group itself.
                TreeViewWithIcons parentItem = null;
                TreeViewWithIcons rootAuthTree = null;
                TreeViewWithIcons authTree = null;
                XmlNodeList xmlList;
                string clientID = clientItem.ToolTip.ToString();

                // Same id and type filter as the Host and Client queries.
                xmlList = mXMLAuthDoc.SelectNodes("Authorisation/Client[@id = '" + clientID + "' and @type='" + type + "']/DMZ");
                if (xmlList.Count != 0)
                {
                    //create the parent treeviewitem
                    parentItem = new TreeViewWithIcons();
                    parentItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\dmz.png");
                    parentItem.HeaderText = "Authorisation (DMZ)";
                    parentItem.TextBlock.FontSize = 13;
                    parentItem.Selected += mSelectedEventAuth;
                    parentItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    parentItem.MouseRightButtonDown += mMouseUpEventAuth;
                    parentItem.IsParent = false;
                    parentItem.IsHost = false;

                    this.AuthorisationMainTreeView.Items.Add(parentItem);

                    // For an Updater entry the first right-tree group is used, which is the DMZ
                    // group just added when the entry has no Host or Client children, as the nodes
                    // from AddNewUpdaterNode have.
                    if (type == "Updater")
                    {
                        rootAuthTree = (TreeViewWithIcons)(this.AuthorisationMainTreeView.Items[0]);
                    }
                    else
                    {
                        // Finds the DMZ group by the count of groups and its header.
                        rootAuthTree = this.GetDMZAuthRoot();
                    }

                    // The group was just created, so this leaves it empty before items are added.
                    rootAuthTree.Items.Clear();

                    //iterate thru all dmzs
                    foreach (XmlNode dmzNode in xmlList)
                    {
                        //create the item for each found dmz
                        string dmzName = dmzNode.Attributes.GetNamedItem("name").Value;
                        // The name and thumb attributes are required on each DMZ node.
                        string dmzCert = dmzNode.Attributes.GetNamedItem("thumb").Value;

                        authTree = new TreeViewWithIcons();
                        authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\dmz.png");
                        authTree.HeaderText = dmzName;
                        authTree.ToolTip = dmzCert;
                        authTree.TextBlock.FontSize = 13;
                        authTree.Tag = dmzNode;
                        authTree.IsHost = false;
                        // The DMZ menu is built with checkOwnLic true, so for this configurator's
                        // own entry (clientID equal to the lower-cased ClientID setting) the menu
                        // is empty and the DMZ item cannot be removed from it.
                        authTree.IsParent = true;

                        //dmzItem Add Context Menu
                        authTree.ContextMenu = CreateAuthItemContextMenu(clientID, true, false);


                        authTree.Selected += mSelectedEventAuth;
                        authTree.MouseLeftButtonUp += mMouseUpEventAuth;
                        authTree.MouseRightButtonDown += mMouseUpEventAuth;

                        //add it to the authorisation tree
                        rootAuthTree.Items.Add(authTree);
                    }
                }

                // No type filter here: any Client element with this id contributes its Updater
                // children, whatever kind the selected entry is.
                xmlList = mXMLAuthDoc.SelectNodes("Authorisation/Client[@id = '" + clientID + "']/Updater");
                // A group is created only when Updater children exist and the DMZ pass did not
                // already make one.
                if (xmlList.Count != 0 && parentItem == null)
                {
                    //create the parent treeviewitem
                    parentItem = new TreeViewWithIcons();
                    parentItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\dmz.png");
                    parentItem.HeaderText = "Authorisation (DMZ)";
                    parentItem.TextBlock.FontSize = 13;
                    parentItem.Selected += mSelectedEventAuth;
                    parentItem.MouseLeftButtonUp += mMouseUpEventAuth;
                    parentItem.MouseRightButtonDown += mMouseUpEventAuth;
                    parentItem.IsParent = false;
                    parentItem.IsHost = false;

                    this.AuthorisationMainTreeView.Items.Add(parentItem);
                }

                // Finds the group when the DMZ pass did not set rootAuthTree.
                if (xmlList.Count != 0 && rootAuthTree == null)
                {
                    // The group is cleared only when the DMZ list above did not fill it; else the
                    // updaters join the DMZ entries just added.
                    rootAuthTree = this.GetDMZAuthRoot();
                    rootAuthTree.Items.Clear();
                }


                //iterate thru all updaters
                foreach (XmlNode dmzNode in xmlList)
                {
                    //create the item for each found updater
                    string dmzName = dmzNode.Attributes.GetNamedItem("name").Value;
                    // The Updater nodes need name and thumb attributes like the DMZ nodes.
                    string dmzCert = dmzNode.Attributes.GetNamedItem("thumb").Value;

                    authTree = new TreeViewWithIcons();
                    authTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\dmz.png");
                    authTree.HeaderText = dmzName;
                    authTree.ToolTip = dmzCert;
                    authTree.TextBlock.FontSize = 13;
                    authTree.Tag = dmzNode;
                    authTree.IsHost = false;
                    authTree.IsParent = true;

                    // Updater items get no context menu, so they cannot be removed from the right
                    // tree.
                    authTree.Selected += mSelectedEventAuth;
                    authTree.MouseLeftButtonUp += mMouseUpEventAuth;
                    authTree.MouseRightButtonDown += mMouseUpEventAuth;

                    //add it to the authorisation tree
                    rootAuthTree.Items.Add(authTree);
                }



            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

        }

        /// <summary>
        /// Shows a DMZAuthItem editor for an entry, choosing the constructor by whether the node
        /// has an id attribute and a TargetEntries child.
        /// </summary>
        public void LoadAuthItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                // Cleared before the Tag check, so selecting a root or group header (no Tag)
                // leaves the panel empty.
                this.DetailPanel.Children.Clear();

                // Only items built from XML nodes have a Tag of type XmlNode; session items hold
                // an ISessionItem and must go to LoadDMZSessionItem instead.
                if (selectedItem.Tag != null)
                {
                    DMZAuthItem authItem;

                    XmlNode clientNode = (XmlNode)selectedItem.Tag;
                    string name = clientNode.Attributes.GetNamedItem("name").Value;
                    string cert = clientNode.Attributes.GetNamedItem("thumb").Value;
                    // Host, DMZ and Updater nodes from the builders may lack an id; in that case
                    // the overloads without an id are used.
                    XmlNode temp = clientNode.Attributes.GetNamedItem("id");
                    Guid id = Guid.NewGuid();
                    if (temp != null)
                    {
                        // The id must be GUID text; anything else throws FormatException, which is
                        // wrapped.
                        id = new Guid(temp.Value);
                    }
                    XmlNode targetEntriesNode = clientNode.SelectSingleNode("TargetEntries");

                    // Stays false when there is no TargetEntries element; that value is then not
                    // passed to the editor.
                    bool alowTargets = false;
                    if (targetEntriesNode != null)
                    {
                        // bool.Parse accepts "true" and "false" in any case and throws on anything
                        // else.
                        alowTargets = bool.Parse(targetEntriesNode.Attributes.GetNamedItem("defaultAllow").Value);
                    }
                    // The active attribute is required on every node shown here.
                    bool isActive = bool.Parse(clientNode.Attributes.GetNamedItem("active").Value);

                    // Four cases: id with targets, id only, targets only, neither; each maps to
                    // one DMZAuthItem constructor.
                    if (temp != null)
                    {
                        if (targetEntriesNode != null)
                        {
                            authItem = new DMZAuthItem(this, selectedItem, name, cert, id, isActive, alowTargets);
                        }
                        else
                        {
                            authItem = new DMZAuthItem(this, selectedItem, name, cert, id, isActive);
                        }
                        
                    }
                    else
                    {
                        if (targetEntriesNode != null)
                        {
                            authItem = new DMZAuthItem(this, selectedItem, name, cert, isActive, alowTargets);
                        }
                        else
                        {
                            authItem = new DMZAuthItem(this, selectedItem, name, cert, isActive);
                        }
                    }
                    // With positionY starting at 0 the offset works out to 2 times the child
                    // count, for example 3 children give 6; with the panel just cleared the count
                    // is 0 unless the editor's constructor added children.
                    int positionY = 0;

                    if (this.DetailPanel.Children.Count != 0)
                    {
                        // (0 + 2) * n, so each existing child pushes the new control down by 2
                        // units.
                        positionY = positionY + (positionY + 2) * this.DetailPanel.Children.Count;
                    }

                    if (this.DetailPanel.Children.Count != 0)
                    {
                        // The top margin is only set when the panel already has children.
                        authItem.Margin = new System.Windows.Thickness(0, (positionY), 0, 0);
                    }
                    this.DetailPanel.Children.Add(authItem);
                    // The panel takes the editor's size so the panel fits it.
                    this.DetailPanel.Height = authItem.Height;
                    this.DetailPanel.Width = authItem.Width;
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the connected host sessions from the dmz.
        /// </summary>
        /// <param name="selectedItem">selected authorisation treeviewitem</param>
        public void LoadDMZHostSessions(TreeViewWithIcons selectedItem)
        {
            // Lists the live host sessions of a host entry below it in the left tree, logging on
            // again first.
            bool logon = false;
            try
            {
                // Wait cursor while the forwarder is called; both exit paths reset it.
                this.MainGrid.Cursor = Cursors.Wait;
                //logon to dmz
                logon = LogonDMZ();

                // A refused logon leaves the existing session children in place.
                if (logon)
                {
                    //clear current sessionlist
                    selectedItem.Items.Clear();

                    // The host id is lower-cased so it matches the key text of the connected-hosts
                    // table.
                    string hostID = selectedItem.ToolTip.ToString().ToLower();

                    //get connected host sessionids
                    Hashtable hostSession = this.mDMZWCFClient.WCFForwarder.GetConnectedHosts();
                    // Every key that contains the host id as a substring produces one child, with
                    // the entry value as the session id.
                    foreach (DictionaryEntry entry in hostSession)
                    {
                        ISessionItem sessionItem = null;

                        // Substring match: a key holding the host id anywhere in its text counts.
                        if (entry.Key.ToString().Contains(hostID))
                        {
                            // The value is the session id that the detail lookup and KickClient
                            // take.
                            string sessionID = entry.Value.ToString();
                            // May return null, in which case the item is still added with the
                            // header "Default" and a null Tag.
                            byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForHostSession(sessionID);
                            if (serialized != null)
                            {
                                // The byte array is turned back into a session object whose fields
                                // are used to build the header.
                                sessionItem = SharedInfos.Deserialize(serialized);
                            }

                            TreeViewWithIcons sessTree = new TreeViewWithIcons();
                            sessTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\signal.png");
                            if (sessionItem != null)
                            {
                                if (selectedItem.Parent == this.ClientMainTreeView.Items[0])
                                {
                                    sessTree.HeaderText = "" + sessionItem.TargetName
                                        + " (to " + sessionItem.TargetIP + ":" + sessionItem.TargetPort + ")";
                                }
                                else
                                {
                                    // A non-empty TargetID means the session goes to a target, so
                                    // the target name is shown; otherwise the client name is.
                                    if (sessionItem.TargetID != "")
                                    {
                                        sessTree.HeaderText = "" + sessionItem.TargetName +
                                            " (from " + sessionItem.ClientIP + ")";
                                    }
                                    else
                                    {
                                        sessTree.HeaderText = "" + sessionItem.ClientName +
                                            " (from " + sessionItem.ClientIP + ")";
                                    }
                                }
                            }
                            else
                            {
                                // Shown when the forwarder returned no session data.
                                sessTree.HeaderText = "Default";
                            }

                            sessTree.Tag = sessionItem;
                            // The session id is kept in the ToolTip, where KickClient,
                            // ReloadSessionItem and the kill loops in SaveAuthItem read it.
                            sessTree.ToolTip = "" + sessionID;
                            sessTree.TextBlock.FontSize = 13;
                            sessTree.Selected += mSelectedEvent;
                            sessTree.MouseLeftButtonUp += mMouseUpEvent;
                            sessTree.MouseRightButtonDown += mMouseUpEvent;
                            // false leaves out Kick&Clean, so host sessions offer only Reload.
                            sessTree.ContextMenu = CreateSessionItemContextMenu(false);
                            sessTree.IsParent = true;
                            sessTree.IsHost = false;
                            // IsSession marks items that CheckOpenSessionForAuthItem and the other
                            // session checks count.
                            sessTree.IsSession = true;
                            selectedItem.Items.Add(sessTree);
                        }
                    }
                }
                // Also reached when logon fails, so the cursor is reset in both cases.
                this.MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.MainGrid.Cursor = Cursors.Arrow;
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the logged on clients from the dmz.
        /// </summary>
        /// <param name="selectedItem">selected authorisation treeviewitem</param>
        public void LoadDMZClientSessions(TreeViewWithIcons selectedItem)
        {
            bool logon = false;
            try
            {
                // Same pattern as LoadDMZHostSessions, but lists clients logged on under this
                // entry's id.
                this.MainGrid.Cursor = Cursors.Wait;
                //logon to dmz
                logon = LogonDMZ();

                if (logon)
                {
                    //clear current sessionlist
                    selectedItem.Items.Clear();

                    // The entry's id, lower-cased, identifies the instance whose logged-on clients
                    // are requested.
                    string configInstance = selectedItem.ToolTip.ToString().ToLower();

                    // Each element of the returned list must be a string session id, or the
                    // foreach cast throws.
                    ArrayList loggedOnClients = this.mDMZWCFClient.WCFForwarder.GetConnectedLoggedOnClients(configInstance);
                    // One child is added per session, with no filtering.
                    foreach (string sessionID in loggedOnClients)
                    {
                        ISessionItem sessionItem = null;
                        byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForSession(sessionID);
                        if (serialized != null)
                        {
                            sessionItem = SharedInfos.Deserialize(serialized);
                        }

                        TreeViewWithIcons sessTree = new TreeViewWithIcons();
                        sessTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\signal.png");

                        if (sessionItem != null)
                        {
                            if (selectedItem.Parent == this.ClientMainTreeView.Items[0])
                            {
                                sessTree.HeaderText = "" + sessionItem.TargetName
                                    + " (to " + sessionItem.TargetIP + ":" + sessionItem.TargetPort + ")";
                            }
                            else
                            {
                                if (sessionItem.TargetID != "")
                                {
                                    sessTree.HeaderText = "" + sessionItem.TargetName +
                                        " (from " + sessionItem.ClientIP + ")";
                                }
                                else
                                {
                                    sessTree.HeaderText = "" + sessionItem.ClientName +
                                        " (from " + sessionItem.ClientIP + ")";
                                }
                            }
                        }
                        else
                        {
                            // Without session data the session id itself becomes the header.
                            sessTree.HeaderText = "" + sessionID;
                        }
                        sessTree.Tag = sessionItem;
                        sessTree.ToolTip = "" + sessionID;
                        sessTree.TextBlock.FontSize = 13;
                        sessTree.Selected += mSelectedEvent;
                        sessTree.MouseLeftButtonUp += mMouseUpEvent;
                        sessTree.MouseRightButtonDown += mMouseUpEvent;
                        // true adds Kick&Clean, which KickClient handles for client sessions.
                        sessTree.ContextMenu = CreateSessionItemContextMenu(true);
                        sessTree.IsParent = true;
                        sessTree.IsHost = false;
                        sessTree.IsSession = true;
                        selectedItem.Items.Add(sessTree);
                    }

                }
                this.MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.MainGrid.Cursor = Cursors.Arrow;
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the logged on updaters from the dmz.
        /// </summary>
        /// <param name="selectedItem">selected authorisation treeviewitem</param>
        public void LoadDMZUpdaterSessions(TreeViewWithIcons selectedItem)
        {
            bool logon = false;
            try
            {
                this.MainGrid.Cursor = Cursors.Wait;
                //logon to dmz
                logon = LogonDMZ();

                if (logon)
                {
                    //clear current sessionlist
                    selectedItem.Items.Clear();

                    // Lower-cased entry id, as for client sessions.
                    string configInstance = selectedItem.ToolTip.ToString().ToLower();

                    // Updater sessions come from their own list and their details from
                    // GetSessionItemForUpdaterSession.
                    ArrayList loggedOnClients = this.mDMZWCFClient.WCFForwarder.GetConnectedLoggedOnUpdaters(configInstance);
                    foreach (string sessionID in loggedOnClients)
                    {
                        ISessionItem sessionItem = null;
                        // The updater lookup is used, so ReloadSessionItem must use the same call
                        // for items under the Updaters root.
                        byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForUpdaterSession(sessionID);
                        if (serialized != null)
                        {
                            sessionItem = SharedInfos.Deserialize(serialized);
                        }

                        TreeViewWithIcons sessTree = new TreeViewWithIcons();
                        sessTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\signal.png");

                        if (sessionItem != null)
                        {
                            // Updater sessions always show the client name and IP when data
                            // exists; no target branch applies.
                            sessTree.HeaderText = "" + sessionItem.ClientName +
                                        " (from " + sessionItem.ClientIP + ")";
                        }
                        else
                        {
                            sessTree.HeaderText = "" + sessionID;
                        }
                        sessTree.Tag = sessionItem;
                        sessTree.ToolTip = "" + sessionID;
                        sessTree.TextBlock.FontSize = 13;
                        sessTree.Selected += mSelectedEvent;
                        sessTree.MouseLeftButtonUp += mMouseUpEvent;
                        sessTree.MouseRightButtonDown += mMouseUpEvent;
                        // Updater sessions get only Reload; KickClient skips items under the
                        // Updaters root.
                        sessTree.ContextMenu = CreateSessionItemContextMenu(false);
                        sessTree.IsParent = true;
                        sessTree.IsHost = false;
                        sessTree.IsSession = true;
                        selectedItem.Items.Add(sessTree);
                    }

                }
                this.MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.MainGrid.Cursor = Cursors.Arrow;
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the open client sockets from the dmz.
        /// </summary>
        /// <param name="selectedItem">selected session treeviewitem</param>
        public void LoadDMZClientSockets(TreeViewWithIcons selectedItem)
        {
            bool logon = false;
            try
            {
                this.MainGrid.Cursor = Cursors.Wait;
                //logon to dmz
                logon = LogonDMZ();
                if (logon)
                {
                    //clear current sessionlist
                    selectedItem.Items.Clear();

                    // The selected item is a session item, so its ToolTip holds the session id.
                    string clientID = selectedItem.ToolTip.ToString();

                    // Each element of the returned list must be a boxed Guid, or the foreach cast
                    // throws.
                    ArrayList openClientList = this.mDMZWCFClient.WCFForwarder.GetOpenSocketList(clientID);
                    // One leaf per open socket, keyed by the socket Guid.
                    foreach (Guid socketID in openClientList)
                    {
                        ISessionItem sessionItem = null;
                        // Socket details are looked up by Guid, the same call ReloadSessionItem
                        // uses for socket leaves.
                        byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForGuid(socketID);
                        if (serialized != null)
                        {
                            sessionItem = SharedInfos.Deserialize(serialized);
                        }

                        TreeViewWithIcons sessTree = new TreeViewWithIcons();
                        sessTree.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\socket.png");

                        if (sessionItem != null)
                        {
                            // The header is "machine / ip" from the session data.
                            sessTree.HeaderText = "" + sessionItem.ClientMachine
                                + " / " + sessionItem.ClientIP;
                        }
                        else
                        {
                            sessTree.HeaderText = "" + socketID.ToString();
                        }
                        sessTree.Tag = sessionItem;
                        // The ToolTip keeps the Guid text; ReloadSessionItem parses it back with
                        // new Guid.
                        sessTree.ToolTip = "" + socketID.ToString();
                        sessTree.TextBlock.FontSize = 13;
                        sessTree.Selected += mSelectedEvent;
                        sessTree.MouseLeftButtonUp += mMouseUpEvent;
                        sessTree.MouseRightButtonDown += mMouseUpEvent;
                        sessTree.ContextMenu = CreateSessionItemContextMenu(false);
                        // IsParent false is what ReloadSessionItem and KickClient use to tell
                        // socket leaves from session items.
                        sessTree.IsParent = false;
                        sessTree.IsHost = false;
                        sessTree.IsSession = true;
                        selectedItem.Items.Add(sessTree);
                    }

                }
                this.MainGrid.Cursor = Cursors.Arrow;
            }
            catch (Exception ex)
            {
                this.MainGrid.Cursor = Cursors.Arrow;
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Save the authorisation item
        /// </summary>
        /// <param name="authItem">authorisation value object from the ui</param>
        /// <param name="selectedItem">selected treeviewitem</param>
        public void SaveAuthItem(
            DMZAuthItem authItem,
            TreeViewWithIcons selectedItem)
        {
            try
            {
                // Only items built from XML nodes are saved; items without a Tag are ignored.
                if (selectedItem.Tag != null)
                {
                    bool killSession = false;
                    XmlNode clientNode = (XmlNode)selectedItem.Tag;
                    // The values are written into the shared document node, so the tree and the
                    // document agree before saving.
                    clientNode.Attributes.GetNamedItem("name").Value = authItem.ItemName;
                    clientNode.Attributes.GetNamedItem("thumb").Value = authItem.Certificate;
                    // Set only on a change to inactive: stored "true" with new false sets it;
                    // stored "false" with new false, or any change to true, does not.
                    if (clientNode.Attributes.GetNamedItem("active").Value.ToLower() != authItem.IsActive.ToString().ToLower()
                        && authItem.IsActive.ToString().ToLower() == "false")
                    {
                        killSession = true;
                    }
                    // Stored lower-case as "true" or "false".
                    clientNode.Attributes.GetNamedItem("active").Value = authItem.IsActive.ToString().ToLower();

                    // Only nodes that already have an id get the new licence; nodes without one
                    // never gain an id here.
                    XmlNode temp = clientNode.Attributes.GetNamedItem("id");
                    if (temp != null)
                    {
                        // The ToolTip is updated too, because the right-tree loaders read the id
                        // from it.
                        temp.Value = authItem.Licence.ToString();
                        selectedItem.ToolTip = authItem.Licence.ToString();
                    }

                    // Turning defaultAllow from true to false also triggers the session check,
                    // using the same rule as active.
                    XmlNode targetEntriesNode = clientNode.SelectSingleNode("TargetEntries");
                    if (targetEntriesNode != null)
                    {
                        // Compared lower-case on both sides so "True" and "true" count as equal.
                        if (targetEntriesNode.Attributes.GetNamedItem("defaultAllow").Value.ToLower() != authItem.IsAlowTargets.ToString().ToLower()
                            && authItem.IsAlowTargets.ToString().ToLower() == "false")
                        {
                            killSession = true;
                        }
                        targetEntriesNode.Attributes.GetNamedItem("defaultAllow").Value = authItem.IsAlowTargets.ToString().ToLower();
                    }

                    // An empty name leaves the header unchanged, though the node's name attribute
                    // above is still overwritten.
                    if (authItem.ItemName != "")
                    {
                        selectedItem.HeaderText = authItem.ItemName;
                    }

                    // The document is saved before any session is offered for kicking, so the DMZ
                    // already holds the new settings.
                    SaveAuthXML();

                    if (killSession)
                    {
                        //if authorisation for a host then it should kill all open sessions
                        if (selectedItem.IsHost)
                        {
                            // Right-tree host items carry IsHost; the check finds sessions under
                            // ClientCurrentItem whose TargetID equals this host's id.
                            ArrayList trees = CheckOpenSessionForAuthItem(selectedItem);
                            if (trees.Count != 0)
                            {
                                // Asks the user before kicking; on No the sessions stay and the
                                // saved settings still apply.
                                MessageBoxResult result = System.Windows.MessageBox.Show("There are active sessions. Would you like to kill them?", "Conciliator", MessageBoxButton.YesNo);
                                if (result == MessageBoxResult.Yes)
                                {
                                    foreach (TreeViewWithIcons tree in trees)
                                    {
                                        string sessionID = tree.ToolTip.ToString();
                                        // Kicks by the session id held in the ToolTip of the
                                        // session item.
                                        this.mDMZWCFClient.WCFForwarder.KickClient(sessionID);
                                        TreeViewWithIcons parent = (TreeViewWithIcons)tree.Parent;
                                        // The kicked session item is also removed from its parent
                                        // so the tree matches the DMZ.
                                        parent.Items.Remove(tree);
                                        parent.Items.Refresh();
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Non-host items: only left-tree entries, whose parent is a root, go
                            // on to the check; right-tree client and DMZ items have a group as
                            // parent and are skipped.
                            TreeViewWithIcons parentItem = (TreeViewWithIcons)selectedItem.Parent;
                            // A root's Parent is the left TreeView, so this is true only for
                            // left-tree entries.
                            if (parentItem.Parent == this.ClientMainTreeView)
                            {
                                // Every session child of the entry is returned, so deactivating an
                                // entry offers to kick all its listed sessions.
                                ArrayList trees = CheckOpenSessionForClientItem(selectedItem);
                                if (trees.Count != 0)
                                {
                                    MessageBoxResult result = System.Windows.MessageBox.Show("There are active sessions. Would you like to kill them?", "Conciliator", MessageBoxButton.YesNo);
                                    if (result == MessageBoxResult.Yes)
                                    {
                                        foreach (TreeViewWithIcons tree in trees)
                                        {
                                            string sessionID = tree.ToolTip.ToString();
                                            this.mDMZWCFClient.WCFForwarder.KickClient(sessionID);
                                            TreeViewWithIcons parent = (TreeViewWithIcons)tree.Parent;
                                            parent.Items.Remove(tree);
                                            parent.Items.Refresh();
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Checks all running client sessions belonging to this host authorisation item
        /// </summary>
        /// <param name="authItem">authorisation treeviewitem</param>
        /// <returns>arraylist with all open session treeviewitems</returns>
        private ArrayList CheckOpenSessionForAuthItem(TreeViewItem authItem)
        {
            // Collects the session tree items under ClientCurrentItem whose TargetID equals the id
            // of the host entry. Returns an empty list when the current item is null or is not a
            // parent. A session loaded without data (Tag null) is not counted.
            ArrayList openSessions = new ArrayList();
            try
            {
                // ClientCurrentItem must be the left-tree entry whose sessions are loaded below
                // it; a null or non-parent item gives an empty list.
                if (ClientCurrentItem != null && ClientCurrentItem.IsParent)
                {
                    // The host id comes from the id attribute of the host's XML node, not from its
                    // ToolTip, which holds the thumbprint.
                    XmlNode clientNode = (XmlNode)authItem.Tag;
                    XmlNode temp = clientNode.Attributes.GetNamedItem("id");
                    string authLicense = temp.Value;

                    foreach (TreeViewWithIcons treeItem in ClientCurrentItem.Items)
                    {
                        if (treeItem.IsSession == true)
                        {
                            // Session Tags must be SessionItem instances or null, since the cast
                            // is to that class.
                            SessionItem sessionItem = (SessionItem)treeItem.Tag;
                            if (sessionItem != null && sessionItem.TargetID == authLicense)
                            {
                                openSessions.Add(treeItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }


            return openSessions;
        }

        /// <summary>
        /// Checks the running sessions of the selected target. Returns a list of all currently running session
        /// which will be violated with the actual authorisation settings of the target
        /// </summary>
        /// <param name="authTargetItem">authorisation target treeviewitem</param>
        /// <returns>arraylist with all session treeviewitem</returns>
        private ArrayList CheckOpenSessionForAuthTargetItem(TreeViewItem authTargetItem)
        {
            // Returns the session items under ClientCurrentItem that go to this host's id and to
            // exactly this target IP and port.
            ArrayList openSessions = new ArrayList();
            try
            {
                if (ClientCurrentItem != null && ClientCurrentItem.IsParent)
                {
                    // The target's parent item is the host, whose node supplies the id.
                    XmlNode clientNode = (XmlNode)((TreeViewWithIcons)authTargetItem.Parent).Tag;
                    XmlNode temp = clientNode.Attributes.GetNamedItem("id");
                    string authLicense = temp.Value;

                    // IP and port come from the target node after SaveAuthTargetItem has written
                    // the new values.
                    clientNode = (XmlNode)authTargetItem.Tag;
                    temp = clientNode.Attributes.GetNamedItem("targetIP");
                    string authTargetIP = temp.Value;
                    temp = clientNode.Attributes.GetNamedItem("targetPort");
                    string authTargetPort = temp.Value;
                    
                    foreach (TreeViewWithIcons treeItem in ClientCurrentItem.Items)
                    {
                        if (treeItem.IsSession == true)
                        {
                            SessionItem sessionItem = (SessionItem)treeItem.Tag;
                            if (sessionItem != null && sessionItem.TargetID == authLicense &&
                                sessionItem.TargetIP == authTargetIP &&
                                 sessionItem.TargetPort == authTargetPort)
                            {
                                openSessions.Add(treeItem);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return openSessions;
        }

        /// <summary>
        /// Checks all running target sessions belonging to this client authorisation item
        /// </summary>
        /// <param name="clientItem">authorisation treeviewitem</param>
        /// <returns>arraylist with all open session treeviewitems</returns>
        private ArrayList CheckOpenSessionForClientItem(TreeViewWithIcons clientItem)
        {
            ArrayList openSessions = new ArrayList();
            try
            {
                // Host items give an empty list; for any other item every child with IsSession is
                // returned, without looking at its data.
                if (clientItem.IsHost == false)
                {
                    foreach (TreeViewWithIcons treeItem in clientItem.Items)
                    {
                        if (treeItem.IsSession == true)
                        {
                            SessionItem sessionItem = (SessionItem)treeItem.Tag;
                            openSessions.Add(treeItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }


            return openSessions;
        }

        /// <summary>
        /// Load the authorisation target item details
        /// </summary>
        /// <param name="selectedItem">selected tree item</param>
        public void LoadAuthTargetItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                // Cleared first, so the new editor is the only child.
                this.DetailPanel.Children.Clear();

                if (selectedItem.Tag != null)
                {
                    DMZAuthTargetItem authItem;

                    XmlNode targetNode = (XmlNode)selectedItem.Tag;
                    string targetIP = targetNode.Attributes.GetNamedItem("targetIP").Value;
                    // The port text must parse as an int, and active must be "true" or "false";
                    // otherwise the exception is wrapped.
                    int targetPort = int.Parse(targetNode.Attributes.GetNamedItem("targetPort").Value);
                    bool isActive = bool.Parse(targetNode.Attributes.GetNamedItem("active").Value);
                    

                    // The editor receives this logic object and the tree item so it can call
                    // SaveAuthTargetItem with them.
                    authItem = new DMZAuthTargetItem(this, selectedItem, targetIP, targetPort, isActive);
                    
                    int positionY = 0;

                    if (this.DetailPanel.Children.Count != 0)
                    {
                        // Same offset rule as LoadAuthItem: 2 per existing child.
                        positionY = positionY + (positionY + 2) * this.DetailPanel.Children.Count;
                    }

                    if (this.DetailPanel.Children.Count != 0)
                    {
                        authItem.Margin = new System.Windows.Thickness(0, (positionY), 0, 0);
                    }
                    this.DetailPanel.Children.Add(authItem);
                    this.DetailPanel.Height = authItem.Height;
                    this.DetailPanel.Width = authItem.Width;
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the session datail for the selected session
        /// </summary>
        /// <param name="selectedItem">dmz session treeviewitem</param>
        public void LoadDMZSessionItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                // Session items without data (Tag null) leave the panel as it was.
                if (selectedItem.Tag != null)
                {
                    SessionItemDetail detailItem;
                    ISessionItem sessionItem = null;

                    sessionItem = (ISessionItem)selectedItem.Tag;

                    if (sessionItem != null)
                    {
                        // The panel is only cleared once session data is known to exist.
                        this.DetailPanel.Children.Clear();

                        // The detail control receives this object, the tree item and the session
                        // data.
                        detailItem = new SessionItemDetail(this, selectedItem, sessionItem);
                        int positionY = 0;

                        if (this.DetailPanel.Children.Count != 0)
                        {
                            positionY = positionY + (positionY + 2) * this.DetailPanel.Children.Count;
                        }

                        if (this.DetailPanel.Children.Count != 0)
                        {
                            detailItem.Margin = new System.Windows.Thickness(0, (positionY), 0, 0);
                        }
                        this.DetailPanel.Children.Add(detailItem);
                        this.DetailPanel.Height = detailItem.Height;
                        this.DetailPanel.Width = detailItem.Width;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Loads the session datail for the selected session
        /// </summary>
        /// <param name="selectedItem">dmz session treeviewitem</param>
        public void LoadDMZUpdaterSessionItem(TreeViewWithIcons selectedItem)
        {
            try
            {
                if (selectedItem.Tag != null)
                {
                    SessionItemDetail detailItem;
                    ISessionItem sessionItem = null;

                    sessionItem = (ISessionItem)selectedItem.Tag;

                    // Unlike LoadDMZSessionItem, the panel is not cleared here, so the new detail
                    // is added after whatever is shown.
                    if (sessionItem != null)
                    {
                        // Built from the updater session data stored in the Tag.
                        detailItem = new SessionItemDetail(this, selectedItem, sessionItem);
                        int positionY = 0;

                        if (this.DetailPanel.Children.Count != 0)
                        {
                            // With one child already on the panel the offset is (0 + 2) * 1 = 2,
                            // so the new control is placed 2 units lower.
                            positionY = positionY + (positionY + 2) * this.DetailPanel.Children.Count;
                        }

                        if (this.DetailPanel.Children.Count != 0)
                        {
                            detailItem.Margin = new System.Windows.Thickness(0, (positionY), 0, 0);
                        }
                        this.DetailPanel.Children.Add(detailItem);
                        this.DetailPanel.Height = detailItem.Height;
                        this.DetailPanel.Width = detailItem.Width;
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Save the authorisation target item details
        /// </summary>
        /// <param name="authItem">authorisation targets value object from the ui</param>
        /// <param name="selectedItem">selected treeview item</param>
        public void SaveAuthTargetItem(
            DMZAuthTargetItem authItem,
            TreeViewWithIcons selectedItem)
        {
            try
            {
                if (selectedItem.Tag != null)
                {
                    bool killSession = false;
                    XmlNode targetNode = (XmlNode)selectedItem.Tag;
                    // The node is updated first, so CheckOpenSessionForAuthTargetItem below
                    // compares sessions against the new IP and port.
                    targetNode.Attributes.GetNamedItem("targetIP").Value = authItem.TargetIP;
                    targetNode.Attributes.GetNamedItem("targetPort").Value = authItem.TargetPort.ToString();
                    // Set only when the target changes from active to inactive.
                    if (targetNode.Attributes.GetNamedItem("active").Value.ToLower() != authItem.IsActive.ToString().ToLower()
                        && authItem.IsActive.ToString().ToLower() == "false")
                    {
                        killSession = true;
                    }
                    targetNode.Attributes.GetNamedItem("active").Value = authItem.IsActive.ToString().ToLower();
                    // The header is rebuilt as "ip:port"; the ToolTip keeps its old text.
                    selectedItem.HeaderText = authItem.TargetIP + ":" + authItem.TargetPort.ToString();

                    // Saved before the kick prompt, as in SaveAuthItem.
                    SaveAuthXML();

                    if (killSession)
                    {
                        //if authorisation for a host then it should kill all open sessions
                        if (selectedItem.IsHost)
                        {
                            // Target items are built with IsHost true, so this branch runs for
                            // them.
                            ArrayList trees = CheckOpenSessionForAuthTargetItem(selectedItem);
                            if (trees.Count != 0)
                            {
                                MessageBoxResult result = System.Windows.MessageBox.Show("There are active sessions. Would you like to kill them?", "Conciliator", MessageBoxButton.YesNo);
                                if (result == MessageBoxResult.Yes)
                                {
                                    foreach (TreeViewWithIcons tree in trees)
                                    {
                                        string sessionID = tree.ToolTip.ToString();
                                        this.mDMZWCFClient.WCFForwarder.KickClient(sessionID);
                                        TreeViewWithIcons parent = (TreeViewWithIcons)tree.Parent;
                                        parent.Items.Remove(tree);
                                        parent.Items.Refresh();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Logs this configurator on to the DMZ and returns the forwarder's answer. Every caller
        /// checks the result before doing anything else, and mDMZWCFClient must already exist.
        /// </summary>
        public bool LogonDMZ()
        {
            bool loggedon = false;
            
            try
            {
                string clienthost = Dns.GetHostName();
                // Can be "" when no address passes the filter in getLocalIP.
                string ip = this.getLocalIP();
                string clientuser = "";
                // The Windows user name is sent when an identity is available, else "".
                if (System.Security.Principal.WindowsIdentity.GetCurrent() != null)
                {
                    clientuser = System.Security.Principal.WindowsIdentity.GetCurrent().Name.ToString();
                }
                // A missing ClientID setting gives null and a NullReferenceException, which is
                // wrapped.
                string clientname = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString();
                // The configurator id is sent lower-case, matching how AddTreeItems looks up its
                // own entry.
                loggedon = this.mDMZWCFClient.WCFForwarder.LogonDMZConfiguratorForDMZ(clientname.ToLower(), ip,
                     clienthost, clientuser);

            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

            // false means the DMZ refused the logon.
            return loggedon;
        }

        /// <summary>
        /// Builds an authorisation for a client and one target from configuration: the client
        /// thumbprint comes from ClientSection, the host thumbprint from HostSection, and
        /// AddNewAuthorisationNode writes and saves them.
        /// </summary>
        public void AddNewAuthorisation(TreeViewWithIcons clientTargetItem)
        {
            try
            {
                //get client target information
                TreeViewWithIcons clientItem = (TreeViewWithIcons)clientTargetItem.Parent;
                string clientName = clientItem.HeaderText;
                string clientID = clientItem.ToolTip.ToString();

                // RefreshSection makes the next GetSection read the section from the config file
                // again, so entries written since start-up are seen.
                System.Configuration.ConfigurationManager.RefreshSection("ClientSection");
                ClientSection clientSection = (ClientSection)ConfigurationManager.GetSection("ClientSection");
                IEnumerator clientEnum = clientSection.ClientEntries.GetEnumerator();
                string clientThumb = "";
                while (clientEnum.MoveNext())
                {
                    ClientEntry item = (ClientEntry)clientEnum.Current;
                    // Entries whose ClientID equals this fixed string are skipped.
                    if (item.ClientID.ToString() != "12345678-1234-1234-1234-123456789012")
                    {
                        string entryID = item.ClientID.ToString();
                        // The thumb is set for each entry and cleared again unless the ids match,
                        // so it ends as the matching entry's thumbprint or "": with entries A and
                        // B and clientID B it holds B's thumbprint, with clientID C it is "".
                        clientThumb = item.CertThumb.ToString();
                        if (clientID.ToLower() == entryID.ToLower())
                        {
                            break;
                        }
                        // Reached only on a mismatch, so a missing client gives "".
                        clientThumb = "";
                    }
                }

                XmlNode clientTarget = (XmlNode)clientTargetItem.Tag;
                // The hostID, targetIP and targetPort attributes must exist on the target's XML
                // node.
                string hostID = clientTarget.Attributes.GetNamedItem("hostID").Value;
                string targetIP = clientTarget.Attributes.GetNamedItem("targetIP").Value;
                string targetPort = clientTarget.Attributes.GetNamedItem("targetPort").Value;

                // Same refresh-and-scan as for clients, over the host entries.
                System.Configuration.ConfigurationManager.RefreshSection("HostSection");
                HostSection hostSection = (HostSection)ConfigurationManager.GetSection("HostSection");
                IEnumerator hostEnum = hostSection.HostEntries.GetEnumerator();
                string hostName = "";
                string hostThumb = "";
                while (hostEnum.MoveNext())
                {
                    HostEntry item = (HostEntry)hostEnum.Current;
                    if (item.HostID.ToString() != "12345678-1234-1234-1234-123456789012")
                    {
                        string entryID = item.HostID.ToString();
                        hostName = item.Name.ToString();
                        hostThumb = item.CertThumb.ToString();
                        if (hostID.ToLower() == entryID.ToLower())
                        {
                            break;
                        }
                        hostThumb = "";
                    }
                }

                // The host id is passed twice in meaning: as the hostID key and in the XPath
                // lookup inside the node method.
                this.AddNewAuthorisationNode(clientName, clientID, clientThumb, hostName, hostID, hostThumb, targetIP, targetPort);
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Creates or updates, in order: a top-level Client, its Updater mirror, a Host under that
        /// client, the host's Updater mirror, the TargetEntries element and one TargetEntry; then
        /// it saves and refreshes the Clients root. Each step first looks for an existing node, so
        /// calling it again with the same ids updates instead of duplicating.
        /// </summary>
        private void AddNewAuthorisationNode(
            string clientName,
            string clientID,
            string clientThumb,
            string hostName,
            string hostID,
            string hostThumb,
            string targetIP,
            string targetPort)
        {
            try
            {
                // Looked up by lower-cased id and type Client at the top level only, so clients
                // nested under configurators are not found.
                XmlNode clientNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + clientID.ToLower() + "' and @type='Client']");
                if (clientNode == null)
                {
                    //add new client
                    clientNode = this.mXMLAuthDoc.CreateElement("Client");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                    att.Value = clientID;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = clientName;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("thumb");
                    att.Value = clientThumb;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("type");
                    att.Value = "Client";
                    clientNode.Attributes.Append(att);

                    // New clients go under the document element, with the new client set to active
                    // "true".
                    this.mXMLAuthDoc.DocumentElement.AppendChild(clientNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                    // The id is rewritten with the caller's casing; an existing entry must already
                    // have the id, name, thumb, active and type attributes, or the reads throw.
                    att.Value = clientID;
                    if (clientName != "")
                    {
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                        // The name is replaced when the old name is empty or the new name differs
                        // from the id, so passing the id as name keeps a real name: old "Front
                        // desk" with clientName equal to clientID stays, clientName "Lobby"
                        // replaces it.
                        if (att.Value == "" || clientName != clientID)
                        {
                            att.Value = clientName;
                        }
                    }
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                    // The thumbprint is overwritten even when it is "", and active is forced back
                    // to true.
                    att.Value = clientThumb;
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("active");
                    att.Value = "true";
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                    att.Value = "Client";
                }

                //Also add a the client certificate into the Updaters section
                this.AddNewUpdaterNode(clientName, clientID, clientThumb);


                //check if there is already a host node? if so update
                XmlNode hostNode = clientNode.SelectSingleNode("Host[@id='" + hostID.ToLower() + "']");
                // Hosts are matched by lower-cased id under this client only.
                if (hostNode == null)
                {
                    hostNode = this.mXMLAuthDoc.CreateElement("Host");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                    att.Value = hostID;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = hostName;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("thumb");
                    att.Value = hostThumb;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    hostNode.Attributes.Append(att);
                    clientNode.AppendChild(hostNode);

                    // A new host gets one Role element named User.
                    XmlNode hostRoleNode = this.mXMLAuthDoc.CreateElement("Role");
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = "User";
                    hostRoleNode.Attributes.Append(att);
                    hostNode.AppendChild(hostRoleNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)hostNode.Attributes.GetNamedItem("id");
                    att.Value = hostID;
                    if (hostName != "")
                    {
                        att = (XmlAttribute)hostNode.Attributes.GetNamedItem("name");
                        if (att.Value == "" || hostName != hostID)
                        {
                            att.Value = hostName;
                        }
                    }
                    att = (XmlAttribute)hostNode.Attributes.GetNamedItem("thumb");
                    att.Value = hostThumb;
                    att = (XmlAttribute)hostNode.Attributes.GetNamedItem("active");
                    att.Value = "true";

                    // An existing host must already have a Role child, or hostRoleNode is null and
                    // the next line throws.
                    XmlNode hostRoleNode = hostNode.SelectSingleNode("Role");
                    att = (XmlAttribute)hostRoleNode.Attributes.GetNamedItem("name");
                    att.Value = "User";
                }

                //Also add a the host certificate into the Updaters section
                this.AddNewUpdaterNode(hostName, hostID, hostThumb);

                // TargetEntries is created if missing, and defaultAllow is set to "true" in both
                // cases.
                XmlNode targetEntriesNode = hostNode.SelectSingleNode("TargetEntries");
                if (targetEntriesNode == null)
                {
                    targetEntriesNode = this.mXMLAuthDoc.CreateElement("TargetEntries");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("defaultAllow");
                    att.Value = "true";
                    targetEntriesNode.Attributes.Append(att);
                    hostNode.AppendChild(targetEntriesNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)targetEntriesNode.Attributes.GetNamedItem("defaultAllow");
                    // Re-adding an authorisation turns defaultAllow back on even if it had been
                    // switched off.
                    att.Value = "true";
                }

                XmlNode targetEntryNode = targetEntriesNode.SelectSingleNode("TargetEntry[@targetIP='" + targetIP + "' and @targetPort='" + targetPort + "']");
                if (targetEntryNode == null)
                {
                    targetEntryNode = this.mXMLAuthDoc.CreateElement("TargetEntry");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("targetIP");
                    att.Value = targetIP;
                    targetEntryNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("targetPort");
                    att.Value = targetPort;
                    targetEntryNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    targetEntryNode.Attributes.Append(att);
                    targetEntriesNode.AppendChild(targetEntryNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)targetEntryNode.Attributes.GetNamedItem("targetIP");
                    att.Value = targetIP;
                    att = (XmlAttribute)targetEntryNode.Attributes.GetNamedItem("targetPort");
                    att.Value = targetPort;
                    att = (XmlAttribute)targetEntryNode.Attributes.GetNamedItem("active");
                    // An entry without an active attribute gets one, so it can be read by
                    // LoadAuthTargetItem, which needs it.
                    if (att == null)
                    {
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        targetEntryNode.Attributes.Append(att);
                    }
                    att.Value = "true";
                }
                // true only if the logon after saving also succeeds.
                bool success = this.SaveAuthXML();
                if (success)
                {
                    // The tree is only updated after a successful save; the Updater items were
                    // already added by AddNewUpdaterNode.
                    this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[0], clientNode);
                }        
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Appends a new TargetEntry without checking for duplicates and returns it; nothing is
        /// saved here, so the entry stays in memory until a later SaveAuthXML.
        /// </summary>
        private XmlNode AddNewTargetEntryNode(XmlNode hostNode, string targetIP, int targetPort, bool isActive)
        {
            try
            {
                XmlAttribute att;
                XmlNode targetEntriesNode = hostNode.SelectSingleNode("TargetEntries");

                if (targetEntriesNode == null)
                {
                    targetEntriesNode = this.mXMLAuthDoc.CreateElement("TargetEntries");
                    att = this.mXMLAuthDoc.CreateAttribute("defaultAllow");
                    att.Value = "true";
                    targetEntriesNode.Attributes.Append(att);
                    hostNode.AppendChild(targetEntriesNode);
                }
                else
                {
                    // An existing TargetEntries keeps its defaultAllow value; the attribute is
                    // read but not changed.
                    att = (XmlAttribute)targetEntriesNode.Attributes.GetNamedItem("defaultAllow");
                }

                // Always a new element, so two calls with the same IP and port give two entries.
                XmlNode targetEntryNode = this.mXMLAuthDoc.CreateElement("TargetEntry");
                att = this.mXMLAuthDoc.CreateAttribute("targetIP");
                att.Value = targetIP;
                targetEntryNode.Attributes.Append(att);
                att = this.mXMLAuthDoc.CreateAttribute("targetPort");
                att.Value = targetPort.ToString();
                targetEntryNode.Attributes.Append(att);
                att = this.mXMLAuthDoc.CreateAttribute("active");
                // bool.ToString writes "True" or "False" with a capital letter, unlike the
                // lower-case values written elsewhere; bool.Parse accepts both.
                att.Value = isActive.ToString();
                targetEntryNode.Attributes.Append(att);
                targetEntriesNode.AppendChild(targetEntryNode);

                // Returned so the caller can build a tree item that points at the same node.
                return targetEntryNode;
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Same upsert chain as the eight-argument overload, minus the TargetEntry step: it adds
        /// the client, the host under it, the two Updater mirrors and TargetEntries with
        /// defaultAllow true, then saves.
        /// </summary>
        private void AddNewAuthorisationNode(
            string clientName,
            string clientID,
            string clientThumb,
            string hostName,
            string hostID,
            string hostThumb)
        {
            try
            {
                // The client is found by lower-cased id and type Client at the top level, as in
                // the other overload.
                XmlNode clientNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + clientID.ToLower() + "' and @type='Client']");
                if (clientNode == null)
                {
                    //add new client
                    clientNode = this.mXMLAuthDoc.CreateElement("Client");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                    att.Value = clientID;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = clientName;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("thumb");
                    att.Value = clientThumb;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("type");
                    att.Value = "Client";
                    clientNode.Attributes.Append(att);
                    this.mXMLAuthDoc.DocumentElement.AppendChild(clientNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                    att.Value = clientID;
                    if (clientName != "")
                    {
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                        if (att.Value == "" || clientName != clientID)
                        {
                            att.Value = clientName;
                        }
                    }
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                    att.Value = clientThumb;
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("active");
                    att.Value = "true";
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                    att.Value = "Client";
                }

                //Also add a the client certificate into the Updaters section
                this.AddNewUpdaterNode(clientName, clientID, clientThumb);


                //check if there is already a host node? if so update
                XmlNode hostNode = clientNode.SelectSingleNode("Host[@id='" + hostID.ToLower() + "']");
                if (hostNode == null)
                {
                    hostNode = this.mXMLAuthDoc.CreateElement("Host");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                    att.Value = hostID;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = hostName;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("thumb");
                    att.Value = hostThumb;
                    hostNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    hostNode.Attributes.Append(att);
                    clientNode.AppendChild(hostNode);

                    XmlNode hostRoleNode = this.mXMLAuthDoc.CreateElement("Role");
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = "User";
                    hostRoleNode.Attributes.Append(att);
                    hostNode.AppendChild(hostRoleNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)hostNode.Attributes.GetNamedItem("id");
                    att.Value = hostID;
                    if (hostName != "")
                    {
                        att = (XmlAttribute)hostNode.Attributes.GetNamedItem("name");
                        if (att.Value == "" || hostName != hostID)
                        {
                            att.Value = hostName;
                        }
                    }
                    att = (XmlAttribute)hostNode.Attributes.GetNamedItem("thumb");
                    att.Value = hostThumb;
                    att = (XmlAttribute)hostNode.Attributes.GetNamedItem("active");
                    att.Value = "true";

                    XmlNode hostRoleNode = hostNode.SelectSingleNode("Role");
                    att = (XmlAttribute)hostRoleNode.Attributes.GetNamedItem("name");
                    att.Value = "User";
                }

                //Also add a the host certificate into the Updaters section
                this.AddNewUpdaterNode(hostName, hostID, hostThumb);

                // Ensures the host has a TargetEntries element with defaultAllow "true" even
                // though no target is added.
                XmlNode targetEntriesNode = hostNode.SelectSingleNode("TargetEntries");
                if (targetEntriesNode == null)
                {
                    targetEntriesNode = this.mXMLAuthDoc.CreateElement("TargetEntries");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("defaultAllow");
                    att.Value = "true";
                    targetEntriesNode.Attributes.Append(att);
                    hostNode.AppendChild(targetEntriesNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)targetEntriesNode.Attributes.GetNamedItem("defaultAllow");
                    att.Value = "true";
                }

                // The tree is refreshed through AddMainClient only if the save and re-logon
                // succeeded.
                bool success = this.SaveAuthXML();
                if (success)
                {
                    this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[0], clientNode);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Creates or updates a top-level Client and its Updater mirror, saves, then adds or
        /// refreshes the item under the Clients root.
        /// </summary>
        public void AddNewClientNode(string clientName, string clientID, string clientThumb)
        {
            try
            {
                XmlNode clientNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + clientID.ToLower() + "' and @type='Client']");
                if (clientNode == null)
                {
                    //add new client
                    clientNode = this.mXMLAuthDoc.CreateElement("Client");
                    XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                    att.Value = clientID;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("name");
                    att.Value = clientName;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("thumb");
                    att.Value = clientThumb;
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("active");
                    att.Value = "true";
                    clientNode.Attributes.Append(att);
                    att = this.mXMLAuthDoc.CreateAttribute("type");
                    att.Value = "Client";
                    clientNode.Attributes.Append(att);

                    this.mXMLAuthDoc.DocumentElement.AppendChild(clientNode);
                }
                else
                {
                    XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                    att.Value = clientID;
                    if (clientName != "")
                    {
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                        if (att.Value == "" || clientName != clientID)
                        {
                            att.Value = clientName;
                        }
                    }
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                    att.Value = clientThumb;
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("active");
                    att.Value = "true";
                    att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                    att.Value = "Client";
                }

                //Also add a the client certificate into the Updaters section
                this.AddNewUpdaterNode(clientName, clientID, clientThumb);

                // SaveAuthXML returns the result of the logon after saving.
                bool success = this.SaveAuthXML();
                if (success)
                {
                    // AddMainClient reuses the existing item when the ToolTip id matches, so
                    // repeated calls do not duplicate it.
                    this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[0], clientNode);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Adds or updates a Client inside a Configurator entry and returns it, or returns null
        /// when no Configurator with that id exists, in which case nothing changes.
        /// </summary>
        public XmlNode AddNewConfigClientAuthorisationNode(string configuratorID, string clientName, string clientID, string clientThumb)
        {
            XmlNode clientNode = null;
            try
            {
                // The configurator id is lower-cased in the XPath, so it must be stored in lower
                // case to be found.
                XmlNode confNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + configuratorID.ToLower() + "' and @type='Configurator']");
                if (confNode != null)
                {
                    // The nested Client is matched by lower-cased id and type Client inside this
                    // configurator only.
                    clientNode = confNode.SelectSingleNode("Client[@id='" + clientID.ToLower() + "' and @type='Client']");
                    if (clientNode == null)
                    {
                        //add new client
                        clientNode = this.mXMLAuthDoc.CreateElement("Client");
                        XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                        att.Value = clientID;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = clientName;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = clientThumb;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("type");
                        att.Value = "Client";
                        clientNode.Attributes.Append(att);

                        confNode.AppendChild(clientNode);

                        // A new nested client gets an Admin role; an existing one keeps whatever
                        // roles it has.
                        XmlNode roleNode = this.mXMLAuthDoc.CreateElement("Role");
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = "Admin";
                        roleNode.Attributes.Append(att);
                        clientNode.AppendChild(roleNode);
                    }
                    else
                    {
                        // The existing nested client is updated with the same name rule as the
                        // top-level upsert.
                        XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                        att.Value = clientID;
                        if (clientName != "")
                        {
                            att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                            if (att.Value == "" || clientName != clientID)
                            {
                                att.Value = clientName;
                            }
                        }
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                        att.Value = clientThumb;
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("active");
                        att.Value = "true";
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                        att.Value = "Client";
                    }                    
                    //Also add a the client certificate into the Updaters section
                    this.AddNewUpdaterNode(clientName, clientID, clientThumb);

                    // The save result is not checked, and no tree item is added;
                    // ClientItemContextMenu_Click calls Reload afterwards.
                    this.SaveAuthXML();
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            // null when the configurator entry was not found.
            return clientNode;
        }

        /// <summary>
        /// Creates or updates a top-level Configurator entry, shows it under the Configurators
        /// root, then saves.
        /// </summary>
        public XmlNode AddNewConfigNode(string clientName, string clientID, string clientThumb)
        {
            XmlNode clientNode = null;
            try
            {
                // Only proceeds when the document has an Authorisation root element.
                XmlNode confNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation");
                if (confNode != null)
                {
                    clientNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + clientID.ToLower() + "' and @type='Configurator']");
                    if (clientNode == null)
                    {
                        //add new client
                        clientNode = this.mXMLAuthDoc.CreateElement("Client");
                        XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                        att.Value = clientID;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = clientName;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = clientThumb;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("type");
                        att.Value = "Configurator";
                        clientNode.Attributes.Append(att);
                        confNode.AppendChild(clientNode);
                        // The tree is updated before saving, so the item appears even if the save
                        // fails.
                        this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[1], clientNode);
                    }
                    else
                    {
                        XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                        att.Value = clientID;
                        if (clientName != "")
                        {
                            att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                            if (att.Value == "" || clientName != clientID)
                            {
                                att.Value = clientName;
                            }
                        }
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                        att.Value = clientThumb;
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("active");
                        att.Value = "true";
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                        att.Value = "Configurator";
                        // Refreshes the existing item's header through AddMainClient's duplicate
                        // check.
                        this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[1], clientNode); 
                    }

                    // The save result is not checked.
                    this.SaveAuthXML();


                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return clientNode;
        }

        /// <summary>
        /// Creates or updates a top-level Updater Client for a certificate and makes sure it holds
        /// a DMZ child named Default with the CertDMZThumb thumbprint and a User role. It does not
        /// save; the callers do.
        /// </summary>
        public XmlNode AddNewUpdaterNode(string clientName, string clientID, string clientThumb)
        {
            XmlNode clientNode = null;
            try
            {
                // A missing CertDMZThumb setting throws before anything is changed.
                string dmzthumb = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();

                XmlNode updNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation");
                if (updNode != null)
                {
                    // One Updater entry per lower-cased id, so the client and host upserts that
                    // call this twice with the same id share it.
                    clientNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + clientID.ToLower() + "' and @type='Updater']");
                    if (clientNode == null)
                    {
                        //add new client
                        clientNode = this.mXMLAuthDoc.CreateElement("Client");
                        XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                        att.Value = clientID;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = clientName;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = clientThumb;
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        clientNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("type");
                        att.Value = "Updater";
                        clientNode.Attributes.Append(att);

                        //Also add the DMZ Alowances                
                        XmlNode dmzNode = this.mXMLAuthDoc.CreateElement("DMZ");
                        // New Updater entries get a DMZ child pointing at this DMZ's certificate,
                        // which LoadDMZDMZItems shows in the DMZ group.
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = "Default";
                        dmzNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = dmzthumb;
                        dmzNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        dmzNode.Attributes.Append(att);
                        clientNode.AppendChild(dmzNode);
                       
                        // The role sits inside the DMZ element, not directly under the Client.
                        XmlNode roleNode = this.mXMLAuthDoc.CreateElement("Role");
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = "User";
                        roleNode.Attributes.Append(att);
                        dmzNode.AppendChild(roleNode);

                        // Appended under the document element and shown under the Updaters root
                        // (Items[2]).
                        updNode.AppendChild(clientNode);
                        // The tree item is added before any save, so it shows even if the caller's
                        // later save fails.
                        this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[2], clientNode);

                    }
                    else
                    {
                        XmlAttribute att = (XmlAttribute)clientNode.Attributes.GetNamedItem("id");
                        att.Value = clientID;
                        if (clientName != "")
                        {
                            att = (XmlAttribute)clientNode.Attributes.GetNamedItem("name");
                            if (att.Value == "" || clientName != clientID)
                            {
                                att.Value = clientName;
                            }
                        }
                        // The thumb and type are overwritten on an existing entry, but its active
                        // attribute is left as it is.
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("thumb");
                        att.Value = clientThumb;
                        att = (XmlAttribute)clientNode.Attributes.GetNamedItem("type");
                        att.Value = "Updater";

                        // A DMZ child is added to existing entries that lack one; an existing DMZ
                        // child is not changed.
                        XmlNode dmzNode = clientNode.SelectSingleNode("DMZ");                        
                       
                        if (dmzNode == null)
                        {
                            //Also add the DMZ Alowances                
                            dmzNode = this.mXMLAuthDoc.CreateElement("DMZ");
                            att = this.mXMLAuthDoc.CreateAttribute("name");
                            att.Value = "Default";
                            dmzNode.Attributes.Append(att);
                            att = this.mXMLAuthDoc.CreateAttribute("thumb");
                            att.Value = dmzthumb;
                            dmzNode.Attributes.Append(att);
                            att = this.mXMLAuthDoc.CreateAttribute("active");
                            att.Value = "true";
                            dmzNode.Attributes.Append(att);
                            clientNode.AppendChild(dmzNode);

                            XmlNode roleNode = this.mXMLAuthDoc.CreateElement("Role");
                            att = this.mXMLAuthDoc.CreateAttribute("name");
                            att.Value = "User";
                            roleNode.Attributes.Append(att);
                            dmzNode.AppendChild(roleNode);
                        }

                        // Refreshes the header of an existing tree item.
                        this.AddMainClient((TreeViewWithIcons)this.mClientMainTreeView.Items[2], clientNode);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return clientNode;
        }

        /// <summary>
        /// Adds or updates a Host inside a Configurator entry, mirrors it as an Updater and saves;
        /// it returns the host node, or null when the configurator is not found.
        /// </summary>
        public XmlNode AddNewConfigHostAuthorisationNode(string configuratorID, string hostName, string hostID, string hostThumb)
        {
            XmlNode hostNode = null;
            try
            {
                XmlNode confNode = this.mXMLAuthDoc.SelectSingleNode("Authorisation/Client[@id='" + configuratorID.ToLower() + "' and @type='Configurator']");
                if (confNode != null)
                {
                    // Matched by lower-cased host id inside this configurator only.
                    hostNode = confNode.SelectSingleNode("Host[@id='" + hostID.ToLower() + "']");
                    if (hostNode == null)
                    {
                        hostNode = this.mXMLAuthDoc.CreateElement("Host");
                        XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("id");
                        att.Value = hostID;
                        hostNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = hostName;
                        hostNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = hostThumb;
                        hostNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        hostNode.Attributes.Append(att);

                        confNode.AppendChild(hostNode);

                        // A new host under a configurator gets an Admin role, unlike hosts under
                        // clients, which get User.
                        XmlNode roleNode = this.mXMLAuthDoc.CreateElement("Role");
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = "Admin";
                        roleNode.Attributes.Append(att);
                        hostNode.AppendChild(roleNode);
                    }
                    else
                    {
                        // An existing host keeps its roles; only id, name, thumb and active are
                        // refreshed.
                        XmlAttribute att = (XmlAttribute)hostNode.Attributes.GetNamedItem("id");
                        att.Value = hostID;
                        if (hostName != "")
                        {
                            att = (XmlAttribute)hostNode.Attributes.GetNamedItem("name");
                            if (att.Value == "" || hostName != hostID)
                            {
                                att.Value = hostName;
                            }
                        }
                        att = (XmlAttribute)hostNode.Attributes.GetNamedItem("thumb");
                        att.Value = hostThumb;
                        att = (XmlAttribute)hostNode.Attributes.GetNamedItem("active");
                        att.Value = "true";
                    }
                    //Also add a the host certificate into the Updaters section
                    this.AddNewUpdaterNode(hostName, hostID, hostThumb);

                    // The save result is not checked.
                    this.SaveAuthXML();
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return hostNode;
        }

        /// <summary>
        /// Builds the right-tree item menu: Remove Item, plus Add Target when addTargetContext is
        /// true. When checkOwnLic is true and clientID equals this configurator's lower-cased
        /// ClientID, the menu is left empty.
        /// </summary>
        private ContextMenu CreateAuthItemContextMenu(string clientID, bool checkOwnLic, bool addTargetContext)
        {
            ContextMenu contextMenu = null;
            try
            {
                contextMenu = new ContextMenu();

                MenuItem menuItem;
                Image mItemImg;

                string configID = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString();

                // Example: with ClientID "AB12" and checkOwnLic true, clientID "ab12" gives an
                // empty menu, while clientID "cd34" gives Remove Item.
                if (!checkOwnLic || clientID != configID.ToLower())
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuRemoveTarget";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\remove.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Remove Item";
                    // All items share one handler, which dispatches on menuItem.Name, so the names
                    // must stay in step with AuthItemContextMenu_Click.
                    menuItem.Click += AuthItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);

                    // Only host items under a Clients entry pass true here.
                    if (addTargetContext)
                    {
                        menuItem = new MenuItem();
                        menuItem.Name = "mnuAddTarget";
                        mItemImg = new Image();
                        mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                        menuItem.Icon = mItemImg;
                        menuItem.Header = "Add Target";
                        menuItem.Click += AuthItemContextMenu_Click;

                        contextMenu.Items.Add(menuItem);
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return contextMenu;
        }

        /// <summary>
        /// Builds the left-tree entry menu: Remove Item unless it is this configurator's own id,
        /// Reload in every case, and Add Host or Add Host plus Add Client depending on the entry
        /// type.
        /// </summary>
        private ContextMenu CreateClientItemContextMenu(string clientID, ItemType itemType)
        {
            ContextMenu contextMenu = null;
            try
            {
                contextMenu = new ContextMenu();

                MenuItem menuItem;
                Image mItemImg;

                string configID = System.Configuration.ConfigurationManager.AppSettings["ClientID"].ToString();

                // This configurator's own entry cannot be removed from the menu.
                if (clientID != configID.ToLower())
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuRemoveTarget";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\remove.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Remove Item";
                    // The same name "mnuRemoveTarget" is used as in the auth menu, but this
                    // handler maps it to DelClientItem.
                    menuItem.Click += ClientItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);
                }

                // Reload is added in every case.
                menuItem = new MenuItem();
                menuItem.Name = "mnuReload";
                mItemImg = new Image();
                mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\refresh.png");
                menuItem.Icon = mItemImg;
                menuItem.Header = "Reload";
                menuItem.Click += ClientItemContextMenu_Click;

                contextMenu.Items.Add(menuItem);

                // Client entries get Add Host, which AddHostAuthInClient handles.
                if (itemType == ItemType.Client)
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuAddHost";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Add Host";
                    menuItem.Click += ClientItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);
                }


                // Configurator entries get Add Host and Add Client, which add nested Host and
                // Client elements to the configurator.
                if (itemType == ItemType.Configurator)
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuAddConfigHost";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\host.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Add Host";
                    menuItem.Click += ClientItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);

                    menuItem = new MenuItem();
                    menuItem.Name = "mnuAddConfigClient";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\client.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Add Client";
                    menuItem.Click += ClientItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return contextMenu;
        }

        /// <summary>
        /// The only entry is Add Configurator, handled in AuthItemContextMenu_Click by
        /// AddConfigurator.
        /// </summary>
        private ContextMenu CreateConfigAuthItemContextMenu()
        {
            ContextMenu contextMenu = null;
            try
            {
                contextMenu = new ContextMenu();

                MenuItem menuItem = new MenuItem();
                menuItem.Name = "mnuAddConfig";
                Image mItemImg = new Image();
                mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\configurator.png");
                menuItem.Icon = mItemImg;
                menuItem.Header = "Add Configurator";
                menuItem.Click += AuthItemContextMenu_Click;

                contextMenu.Items.Add(menuItem);


            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return contextMenu;
        }

        /// <summary>
        /// Reload is added in every case; Kick&amp;Clean only for client sessions, where isclient
        /// is true.
        /// </summary>
        private ContextMenu CreateSessionItemContextMenu(bool isclient)
        {
            ContextMenu contextMenu = null;
            try
            {
                contextMenu = new ContextMenu();

                MenuItem menuItem = new MenuItem();
                menuItem.Name = "mnuReload";
                Image mItemImg = new Image();
                mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\refresh.png");
                menuItem.Icon = mItemImg;
                menuItem.Header = "Reload";
                menuItem.Click += SessionItemContextMenu_Click;

                contextMenu.Items.Add(menuItem);

                // Only LoadDMZClientSessions passes true.
                if (isclient)
                {
                    menuItem = new MenuItem();
                    menuItem.Name = "mnuCleanUp";
                    mItemImg = new Image();
                    mItemImg.Source = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\cleanup.png");
                    menuItem.Icon = mItemImg;
                    menuItem.Header = "Kick&Clean";
                    menuItem.Click += SessionItemContextMenu_Click;

                    contextMenu.Items.Add(menuItem);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return contextMenu;
        }

        /// <summary>
        /// Dispatches right-tree menu clicks by the menu item's Name; names not listed are ignored.
        /// </summary>
        private void AuthItemContextMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Marks the routed event handled so it goes no further up the tree.
                e.Handled = true;
                string name = ((MenuItem)sender).Name;
               
                // Names come from CreateAuthItemContextMenu and CreateConfigAuthItemContextMenu.
                switch (name)
                {
                    case "mnuRemoveTarget":
                        this.DelAuthItem();
                        break;
                    case "mnuAddConfig":
                        this.AddConfigurator();
                        break;
                    case "mnuAddTarget":
                        this.AddTarget();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                // Logged instead of rethrown, so a failed menu action does not propagate out of
                // the click event.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Dispatches left-tree entry menu clicks; the add actions are followed by Reload so the
        /// right tree and detail panel show the new nodes.
        /// </summary>
        private void ClientItemContextMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                string name = ((MenuItem)sender).Name;

                switch (name)
                {
                    // Removes the whole XML element behind ClientCurrentItem and its tree item.
                    case "mnuRemoveTarget":
                        this.DelClientItem();
                        break;
                    case "mnuReload":
                        this.Reload();
                        break;
                    // Reload runs even if the dialog was cancelled, which simply rebuilds the same
                    // view.
                    case "mnuAddHost":
                        this.AddHostAuthInClient();
                        this.Reload();
                        break;
                    case "mnuAddConfigHost":
                        this.AddHostAuthInConfig();
                        this.Reload();
                        break;
                    case "mnuAddConfigClient":
                        this.AddClientAuthInConfig();                        
                        this.Reload();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                // Logged, not rethrown, as in the other click handlers.
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Rebuilds the right tree, the session list and the detail editor for ClientCurrentItem,
        /// in that order.
        /// </summary>
        private void Reload()
        {
            try
            {
                // Only entries (IsParent true, IsHost false) are reloaded; roots have IsParent
                // false and are skipped.
                if (this.ClientCurrentItem.IsParent && this.ClientCurrentItem.IsHost == false)
                {
                    this.LoadDMZAuthorisationItems(this.ClientCurrentItem);
                    // The count check keeps Items[2] from being read when fewer than three roots
                    // exist; entries under the Updaters root load updater sessions, all others
                    // client sessions.
                    if (this.ClientMainTreeView.Items.Count < 3 ||
                            this.ClientCurrentItem.Parent != this.ClientMainTreeView.Items[2])
                    {
                        this.LoadDMZClientSessions(this.ClientCurrentItem);
                    }
                    else
                    {
                        this.LoadDMZUpdaterSessions(this.ClientCurrentItem);
                    }
                    // The detail editor is rebuilt last, after the right tree and sessions.
                    this.LoadAuthItem(this.ClientCurrentItem);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Asks for a new client through the AddNewClient dialog and, if one was given, adds it
        /// inside the current Configurator entry and as a top-level Client.
        /// </summary>
        private void AddClientAuthInConfig()
        {
            try
            {
                // MainGrid's parent grid's parent must be the frmMain window, whose UILogic
                // carries the dialog's results.
                frmMain frmMainItem = (frmMain)((Grid)this.MainGrid.Parent).Parent;
                frmMainItem.UILogic.NewCertificate = "";
                // NewClient is reset to new Guid() before the dialog, so a value still equal to it
                // afterwards is treated as no client entered.
                frmMainItem.UILogic.NewClient = new Guid();
                AddNewClient addClientForm = new AddNewClient(frmMainItem.UILogic, true);
                addClientForm.chkAddDMZ.Visibility = Visibility.Hidden;
                addClientForm.lblAddDMZ.Visibility = Visibility.Hidden;
                addClientForm.txtClientID.Text = "";
                addClientForm.ShowDialog();
                Guid temp = frmMainItem.UILogic.NewClient;
                // The Guids are compared as text; any other value means the dialog set a client.
                if (temp.ToString() != new Guid().ToString())
                { 
                    string newLicense = temp.ToString().ToLower();
                    string newCertThumb = frmMainItem.UILogic.NewCertificate.ToLower();
                
                    XmlNode clientnode = (XmlNode)this.ClientCurrentItem.Tag;                
                    string authLicense = clientnode.Attributes.GetNamedItem("id").Value;
                    string authThumb = clientnode.Attributes.GetNamedItem("thumb").Value;

                    // The new id is used as both name and id; this call saves once.
                    this.AddNewConfigClientAuthorisationNode(authLicense, newLicense, newLicense, newCertThumb);

                    // A second upsert and save, so the client also appears at the top level and
                    // under the Clients root.
                    this.AddNewClientNode(newLicense, newLicense, newCertThumb);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }

        }

        /// <summary>
        /// Asks for a new host through the AddNewHost dialog and authorises the current client
        /// entry for it, using the six-argument AddNewAuthorisationNode.
        /// </summary>
        private void AddHostAuthInClient()
        {
            try
            {
                frmMain frmMainItem = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                frmMainItem.UILogic.NewCertificate = "";
                frmMainItem.UILogic.NewHost = new Guid();
                AddNewHost addHostForm = new AddNewHost(frmMainItem.UILogic, true);
                addHostForm.chkAddDMZ.Visibility = Visibility.Hidden;
                addHostForm.lblAddDMZ.Visibility = Visibility.Hidden;
                addHostForm.txtHostID.Text = "";
                addHostForm.ShowDialog();

                Guid temp = frmMainItem.UILogic.NewHost;
                // NewHost was reset before the dialog, so an unchanged value means no host was
                // entered.
                if (temp.ToString() != new Guid().ToString())
                {
                    string newLicense = temp.ToString().ToLower();
                    string newCertThumb = frmMainItem.UILogic.NewCertificate.ToLower();

                    XmlNode clientnode = (XmlNode)this.ClientCurrentItem.Tag;
                    string authLicense = clientnode.Attributes.GetNamedItem("id").Value;
                    string authThumb = clientnode.Attributes.GetNamedItem("thumb").Value;

                    // An empty client name keeps the existing name, and the entry's current
                    // thumbprint is passed back, so only the host part changes in effect.
                    this.AddNewAuthorisationNode("", authLicense, authThumb, newLicense, newLicense, newCertThumb);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Same dialog flow as AddHostAuthInClient, but the host goes inside the current
        /// Configurator entry with an Admin role.
        /// </summary>
        private void AddHostAuthInConfig()
        {
            try
            {
                frmMain frmMainItem = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                frmMainItem.UILogic.NewCertificate = "";
                frmMainItem.UILogic.NewHost = new Guid();
                AddNewHost addHostForm = new AddNewHost(frmMainItem.UILogic, true);
                addHostForm.chkAddDMZ.Visibility = Visibility.Hidden;
                addHostForm.lblAddDMZ.Visibility = Visibility.Hidden;
                addHostForm.txtHostID.Text = "";
                addHostForm.ShowDialog();

                Guid temp = frmMainItem.UILogic.NewHost;
                if (temp.ToString() != new Guid().ToString())
                {
                    string newLicense = temp.ToString().ToLower();
                    string newCertThumb = frmMainItem.UILogic.NewCertificate.ToLower();

                    XmlNode clientnode = (XmlNode)this.ClientCurrentItem.Tag;
                    string authLicense = clientnode.Attributes.GetNamedItem("id").Value;
                    string authThumb = clientnode.Attributes.GetNamedItem("thumb").Value;

                    // The host id is used as both name and id.
                    this.AddNewConfigHostAuthorisationNode(authLicense, newLicense, newLicense, newCertThumb);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        private void AddTarget()
        {
            try
            {
                TreeViewWithIcons hostTree= this.AuthorisationCurrentItem;
                XmlNode hostNode = (XmlNode)this.AuthorisationCurrentItem.Tag;

                
                // The node is added in memory only; it is saved when SaveAuthTargetItem or another
                // save runs later.
                XmlNode targetEntryNode = this.AddNewTargetEntryNode(hostNode, "127.0.0.1", 0, true);
                string targetIP = targetEntryNode.Attributes.GetNamedItem("targetIP").Value;
                string targetPort = targetEntryNode.Attributes.GetNamedItem("targetPort").Value;

                TreeViewWithIcons treeTargetItem = new TreeViewWithIcons();
                treeTargetItem.Icon = CreateImage(System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\targetitem.png");
                treeTargetItem.HeaderText = targetIP + ":" + targetPort;
                treeTargetItem.ToolTip = targetIP + ":" + targetPort;
                treeTargetItem.TextBlock.FontSize = 13;
                treeTargetItem.Tag = targetEntryNode;
                treeTargetItem.IsHost = true;
                treeTargetItem.IsParent = false;

                treeTargetItem.Selected += mSelectedEventAuth;
                treeTargetItem.MouseLeftButtonUp += mMouseUpEventAuth;
                treeTargetItem.MouseRightButtonDown += mMouseUpEventAuth;
                // Remove Item only, like the targets built by LoadDMZHostTargetItems.
                treeTargetItem.ContextMenu = CreateAuthItemContextMenu("", false, false);

                //add it to the authorisation tree
                hostTree.Items.Add(treeTargetItem);
                hostTree.IsExpanded = true;
                // Selecting the item raises its Selected event, wired to mSelectedEventAuth.
                treeTargetItem.IsSelected = true;

            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Dispatches session menu clicks: Reload refreshes the session, Kick&amp;Clean kicks it.
        /// </summary>
        private void SessionItemContextMenu_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                string name = ((MenuItem)sender).Name;

                switch (name)
                {
                    case "mnuReload":
                        this.ReloadSessionItem();
                        break;
                    case "mnuCleanUp":
                        this.KickClient();
                        break;
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, message);
            }
        }

        /// <summary>
        /// Refreshes the session or socket behind ClientCurrentItem: for a session it reloads its
        /// socket list, then it fetches fresh session data, stores it in Tag and redraws the detail
        /// panel.
        /// </summary>
        private void ReloadSessionItem()
        {
            try
            {
                ISessionItem sessionItem;
                // Unlike the click handlers, failures here are rethrown, and the calling click
                // handler logs them.
                bool logon = this.LogonDMZ();
                sessionItem = null;
                if (logon)
                {
                    // Session items have IsParent true, socket leaves false, so only sessions get
                    // their socket list reloaded.
                    if (this.ClientCurrentItem.IsParent && this.ClientCurrentItem.IsSession)
                    {
                        if (this.ClientMainTreeView.Items.Count < 3 ||
                               (this.ClientCurrentItem.Parent != this.ClientMainTreeView.Items[2]
                                || this.ClientCurrentItem.Parent != this.ClientMainTreeView.Items[1]))
                        {
                            this.LoadDMZClientSockets(this.ClientCurrentItem);
                        }
                    }

                    // Socket leaves also have IsSession, so they go on to the detail refresh.
                    if (this.ClientCurrentItem.IsSession)
                    {
                        //client
                        if (this.ClientMainTreeView.Items.Count < 3 || ((TreeViewWithIcons)this.ClientCurrentItem.Parent).Parent != this.ClientMainTreeView.Items[2])
                        {
                            // Sessions are refreshed by session id, sockets by their Guid.
                            if (this.ClientCurrentItem.IsParent)
                            {
                                string sessionID = ClientCurrentItem.ToolTip.ToString();
                                byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForSession(sessionID);
                                if (serialized != null)
                                {
                                    sessionItem = SharedInfos.Deserialize(serialized);
                                    // Assign new Session Item object to tree item node
                                    ClientCurrentItem.Tag = sessionItem;
                                }
                                this.LoadDMZSessionItem(this.ClientCurrentItem);
                            }
                            else
                            {
                                string socketID = ClientCurrentItem.ToolTip.ToString();
                                // The ToolTip must hold Guid text, as set by LoadDMZClientSockets;
                                // anything else throws FormatException.
                                Guid socket = new Guid(socketID);
                                byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForGuid(socket);
                                if (serialized != null)
                                {
                                    sessionItem = SharedInfos.Deserialize(serialized);
                                    // Assign new Session Item object to tree item node
                                    ClientCurrentItem.Tag = sessionItem;
                                }
                                this.LoadDMZSessionItem(this.ClientCurrentItem);
                            }
                        }
                        else
                        {
                            //updater
                            string sessionID = ClientCurrentItem.ToolTip.ToString();
                            // Items whose grandparent is the Updaters root use the updater lookup,
                            // matching LoadDMZUpdaterSessions.
                            byte[] serialized = this.mDMZWCFClient.WCFForwarder.GetSessionItemForUpdaterSession(sessionID);
                            if (serialized != null)
                            {
                                sessionItem = SharedInfos.Deserialize(serialized);
                                // Assign new Session Item object to tree item node
                                ClientCurrentItem.Tag = sessionItem;
                            }
                            // Tag is only replaced when data came back; otherwise the previous
                            // data is shown again.
                            this.LoadDMZUpdaterSessionItem(this.ClientCurrentItem);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Kicks the client session behind ClientCurrentItem and removes its tree item; socket
        /// leaves and updater sessions are left alone.
        /// </summary>
        private void KickClient()
        {
            try
            {
                bool logon = this.LogonDMZ();
                if (logon)
                {
                    if (this.ClientCurrentItem.IsSession)
                    {
                        // A session's parent is its entry and the entry's parent is a root, so
                        // this excludes sessions under the Updaters root.
                        if (this.ClientMainTreeView.Items.Count < 3 || ((TreeViewWithIcons)this.ClientCurrentItem.Parent).Parent != this.ClientMainTreeView.Items[2])
                        {
                            // Only session items, not socket leaves, are kicked.
                            if (this.ClientCurrentItem.IsParent)
                            {
                                string sessionID = ClientCurrentItem.ToolTip.ToString();
                                // Kicks by the session id stored in the ToolTip.
                                this.mDMZWCFClient.WCFForwarder.KickClient(sessionID);

                                TreeViewWithIcons parentTree = (TreeViewWithIcons)this.ClientCurrentItem.Parent;
                                // ClientCurrentItem is left pointing at the removed item, so the
                                // owner should reselect before using it again.
                                parentTree.Items.Remove(this.ClientCurrentItem);
                                parentTree.Items.Refresh();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Removes the current right-tree item's node from the document, removes the item from its
        /// group, then saves.
        /// </summary>
        public void DelAuthItem()
        {

            try
            {
                // Cleared first so no editor stays bound to the removed node.
                this.DetailPanel.Children.Clear();

                // Group headers have no Tag, so this does nothing for them.
                if (this.mAuthorisationCurrentItem.Tag != null)
                {
                    TreeViewWithIcons subitemTree = (TreeViewWithIcons)this.mAuthorisationCurrentItem.Parent;

                    XmlNode subitemNode = (XmlNode)this.mAuthorisationCurrentItem.Tag;

                    // Removing the node also removes all its children, such as a host's
                    // TargetEntries.
                    XmlNode parentNode = subitemNode.ParentNode;
                    parentNode.RemoveChild(subitemNode);

                    // The item's parent is its group or host item; the cast fails if it were the
                    // TreeView itself.
                    subitemTree.Items.Remove(this.mAuthorisationCurrentItem);
                    subitemTree.Items.Refresh();
                    subitemTree.Focus();

                    // The save result is not checked.
                    this.SaveAuthXML();
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Removes the current left-tree entry's element, with all its nested children, from the
        /// document and the tree, then saves.
        /// </summary>
        public void DelClientItem()
        {

            try
            {
                this.DetailPanel.Children.Clear();

                // Roots and session items hold no XmlNode, so this only proceeds for entries; a
                // session item's Tag would fail the cast below.
                if (this.mClientCurrentItem.Tag != null)
                {
                    TreeViewWithIcons subitemTree = (TreeViewWithIcons)this.mClientCurrentItem.Parent;

                    XmlNode subitemNode = (XmlNode)this.mClientCurrentItem.Tag;

                    XmlNode parentNode = subitemNode.ParentNode;
                    // The element is removed from whatever parent it has, so nested and top-level
                    // entries are handled alike.
                    parentNode.RemoveChild(subitemNode);
                    subitemTree.Items.Remove(this.mClientCurrentItem);
                    subitemTree.Items.Refresh();
                    subitemTree.Focus();

                    // The save result is not checked.
                    this.SaveAuthXML();

                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Encrypts a copy of the document for the DMZ certificate, uploads it, waits and logs on
        /// again; it returns the result of that last logon, or false when the first logon fails and
        /// nothing is sent.
        /// </summary>
        private bool SaveAuthXML()
        {
            bool logon = this.LogonDMZ();
            logon = false;

            try
            {
                // Nothing is uploaded unless this logon succeeds.
                logon = this.LogonDMZ();
                if (logon)
                {
                    string dmzthumb = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();
                    // A clone is encrypted so mXMLAuthDoc stays decrypted and the tree items' node
                    // references stay valid for further edits.
                    XmlDocument encXmlDoc = (XmlDocument)this.mXMLAuthDoc.Clone();
                    // Encrypted for the certificate named by the CertDMZThumb setting, which
                    // AddTreeItems' CertDecryptXML reverses on the next load.
                    SecurityHelper.CertEncryptXML(encXmlDoc, dmzthumb);
                    string xml = encXmlDoc.OuterXml;

                    // The whole document is sent as one string; there is no partial update.
                    this.mDMZWCFClient.WCFForwarder.SaveDMZAuth(xml);
                    
                    //wait for restart of dmz service after saving the authorisation file
                    System.Threading.Thread.Sleep(2000);

                    //logon to check if everything worked fine
                    logon = LogonDMZ();
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }

            // false when the re-logon after the 2 second wait fails, which callers such as
            // AddNewClientNode treat as not saved.
            return logon;
        }

        /// <summary>
        /// Finds the DMZ group in the right tree from the fixed order Hosts, Clients, DMZ. With
        /// three groups it is Items[2]; otherwise it is Items[0] if its header is "Authorisation
        /// (DMZ)", else Items[1].
        /// </summary>
        public TreeViewWithIcons GetDMZAuthRoot()
        {
            TreeViewWithIcons rootAuthTree = null;
            try
            {
                // Three groups can only be Hosts, Clients and DMZ, so the DMZ group is last.
                if (this.AuthorisationMainTreeView.Items.Count == 3)
                {
                    rootAuthTree = (TreeViewWithIcons)AuthorisationMainTreeView.Items[2];
                }
                else
                {
                    // Example: Host and DMZ groups give a count of 2 and Items[0] with the Hosts
                    // header, so Items[1] is returned; an empty tree makes Items[0] throw, which
                    // is wrapped.
                    rootAuthTree = (TreeViewWithIcons)AuthorisationMainTreeView.Items[0];
                    if (rootAuthTree.HeaderText != "Authorisation (DMZ)")
                    {
                        rootAuthTree = (TreeViewWithIcons)AuthorisationMainTreeView.Items[1];
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
            return rootAuthTree;
        }

        /// <summary>
        /// Lets the user pick a Configurator entry and gives it a Default DMZ child with a
        /// SuperAdmin role if it has none, then saves.
        /// </summary>
        public void AddConfToDMZ()
        {
            try
            {
                frmMain frmMainItem = (frmMain)((Grid)this.MainGrid.Parent).Parent;
                // The dialog receives both logic objects; its choice is read back from
                // UILogic.Configurator.
                SelectConfigurator selectForm = new SelectConfigurator(frmMainItem.UILogic, this);
                TreeViewWithIcons configTree =  (TreeViewWithIcons)(frmMainItem.UIDMZLogic.ClientMainTreeView.Items[1]);
                
                // Every item under the Configurators root must carry its XmlNode in Tag.
                foreach (TreeViewWithIcons treeItem in configTree.Items)
                {
                    selectForm.AddClient((XmlNode)treeItem.Tag);
                }
                
                selectForm.ShowDialog();

                // A null Configurator means nothing was chosen.
                if (frmMainItem.UILogic.Configurator != null)
                {
                    XmlNode configNode = frmMainItem.UILogic.Configurator;
                    XmlNode dmzNode = configNode.SelectSingleNode("DMZ");

                    // A configurator that already has a DMZ child is left unchanged and nothing is
                    // saved.
                    if (dmzNode == null)
                    {
                        string dmzthumb = System.Configuration.ConfigurationManager.AppSettings["CertDMZThumb"].ToString();

                        //Also add the DMZ Alowances                
                        dmzNode = this.mXMLAuthDoc.CreateElement("DMZ");
                        XmlAttribute att = this.mXMLAuthDoc.CreateAttribute("name");
                        att.Value = "Default";
                        dmzNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("thumb");
                        att.Value = dmzthumb;
                        dmzNode.Attributes.Append(att);
                        att = this.mXMLAuthDoc.CreateAttribute("active");
                        att.Value = "true";
                        dmzNode.Attributes.Append(att);
                        configNode.AppendChild(dmzNode);

                        XmlNode roleNode = this.mXMLAuthDoc.CreateElement("Role");
                        att = this.mXMLAuthDoc.CreateAttribute("name");
                        // SuperAdmin here, while Updater entries get User for their DMZ child.
                        att.Value = "SuperAdmin";
                        roleNode.Attributes.Append(att);
                        dmzNode.AppendChild(roleNode);

                        // The save result is not checked.
                        this.SaveAuthXML();
                    }
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        /// <summary>
        /// Asks for a new configurator through AddNewConfigurator and adds it as a top-level
        /// Configurator entry using its id as name and id.
        /// </summary>
        public void AddConfigurator()
        {
            try
            {
                frmMain frmMainItem = (frmMain)((Grid)this.MainGrid.Parent).Parent;

                // Both result fields are reset before the dialog, so stale values from an earlier
                // dialog are not reused.
                frmMainItem.UILogic.NewClient = new Guid();
                frmMainItem.UILogic.NewCertificate = string.Empty;

                AddNewConfigurator addConfiguratorForm = new AddNewConfigurator(frmMainItem.UILogic);
                
                addConfiguratorForm.ShowDialog();

                Guid temp = frmMainItem.UILogic.NewClient;
                // Both an id different from the reset value and a non-empty certificate are
                // needed; otherwise nothing is added.
                if (temp != new Guid() && frmMainItem.UILogic.NewCertificate != string.Empty)
                {
                    // AddNewConfigNode adds the tree item under the Configurators root and then
                    // saves.
                    this.AddNewConfigNode(frmMainItem.UILogic.NewClient.ToString(),
                        frmMainItem.UILogic.NewClient.ToString(), frmMainItem.UILogic.NewCertificate);
                }
            }
            catch (Exception ex)
            {
                string message = String.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                    MethodInfo.GetCurrentMethod().Name,
                    ex.Message);
                throw new Exception(message, ex);
            }
        }

        #endregion
    }
}
