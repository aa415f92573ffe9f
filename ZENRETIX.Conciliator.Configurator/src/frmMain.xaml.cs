/*
 * Main configurator window that wires two tree-based editors to its controls: host and client
 * registrations through UILogic, and DMZ clients and authorisations through UIDMZLogic.
 * Window_Loaded hands each logic object the window's trees, detail panels, status bar and the
 * selection and mouse-up handlers created here, then asks both to fill their trees, DMZ first.
 * Selection handlers remember the last item they handled and return early when it comes again, so
 * repeated events do no work. Menu and toolbar clicks dispatch on the sender's control name. Every
 * handler catches exceptions and writes them to the log instead of letting them escape.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZENRETIX.Conciliator.UtilityLayer;
using Microsoft.Win32;
using System.Diagnostics;
using System.Reflection;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Interaktionslogik für frmMain.xaml
    /// </summary>
    public partial class frmMain : Window
    {
        #region - Class Variables -
        /// <summary>
        /// Backing field for UILogic; stays null until the property getter first runs.
        /// </summary>
        UILogic mUILogic;
        /// <summary>
        /// Lazily creates the UILogic on first read, so Window_Loaded can use it without a
        /// constructor step; if null is assigned through the setter, the next read creates a fresh
        /// instance that has none of the controls or handlers assigned in Window_Loaded.
        /// </summary>
        public UILogic UILogic 
        {
            get
            {
                if (this.mUILogic == null)
                {
                    this.mUILogic = new UILogic();
                }
                return this.mUILogic;
            }
            set
            {
                this.mUILogic = value;
            } 
        }
        /// <summary>
        /// Same lazy pattern for UIDMZLogic: the first read creates it, and a replaced or reset
        /// instance lacks the DMZ controls and handlers wired in Window_Loaded.
        /// </summary>
        UIDMZLogic mUIDMZLogic;
        public UIDMZLogic UIDMZLogic
        {
            get
            {
                if (this.mUIDMZLogic == null)
                {
                    this.mUIDMZLogic = new UIDMZLogic();
                }
                return this.mUIDMZLogic;
            }
            set
            {
                this.mUIDMZLogic = value;
            }
        }
        /// <summary>
        /// The delegates are kept in fields so the window holds the same instances it hands to the
        /// logic objects; mEv and mMouseUpEv go to UILogic, the mDMZ ones to UIDMZLogic for the DMZ
        /// client tree, and the Auth ones to UIDMZLogic as SelectedEventAuth and MouseUpEventAuth.
        /// </summary>
        RoutedEventHandler mEv;
        RoutedEventHandler mDMZEv;
        RoutedEventHandler mDMZAuthEv;
        MouseButtonEventHandler mMouseUpEv;
        MouseButtonEventHandler mDMZMouseUpEv;
        MouseButtonEventHandler mDMZMouseUpAuthEv;
        #endregion

        #region - Constructors -
        public frmMain()
        {
            InitializeComponent();
        }
        #endregion

        #region - Events -
        /// <summary>
        /// Last item handled in the host or client tree; one field covers both trees, so choosing
        /// the same node again is ignored, but moving between the two trees always counts as a
        /// change.
        /// </summary>
        TreeViewWithIcons mCurrentItem;
        /// <summary>
        /// Last item handled in either DMZ tree; both DMZ handlers share it, so after picking an
        /// authorisation node, reselecting the previous DMZ client node is processed again.
        /// </summary>
        TreeViewWithIcons mDMZCurrentItem;
        /// <summary>
        /// Runs once the window is loaded: colours the panels, puts the DMZ tab and the restart and
        /// DMZ buttons into their inactive state, wires both logic objects to the controls and
        /// handlers, then fills the trees.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                // Background brushes come from SharedConfigInfos, one per area: host tree, client
                // tree, details, DMZ client tree, DMZ authorisation tree and DMZ details.
                this.HostMainTree.Background = SharedConfigInfos.HostBrush;
                this.ClientMainTree.Background = SharedConfigInfos.ClientBrush;
                this.DetailPanel.Background = SharedConfigInfos.DetailBrush;
                this.hostsClientsGrid.Background = SharedConfigInfos.DetailBrush;
                this.DMZClientMainTree.Background = SharedConfigInfos.DMZClientBrush;
                this.DMZAuthMainTree.Background = SharedConfigInfos.DMZAuthBrush;
                this.DMZDetailPanel.Background = SharedConfigInfos.DMZDetailBrush;
                this.dmzGrid.Background = SharedConfigInfos.DMZDetailBrush;

                // Start with the DMZ tab hidden and every restart and DMZ button disabled; restart
                // commands are enabled only when a registration parent node is selected, and the
                // DMZ button only if the DMZ tab becomes visible below.
                this.tabDMZ.Visibility = Visibility.Hidden;
                this.mnuRestartHost.IsEnabled = false;
                this.mnuRestartClient.IsEnabled = false;
                this.btnRestartHost.IsEnabled = false;
                this.btnRestartClient.IsEnabled = false;
                this.btnAddConfToDMZ.IsEnabled = false;

                // Create the tree events
                this.mEv = new RoutedEventHandler(TreeViewItem_Selected);
                this.mMouseUpEv = new MouseButtonEventHandler(TreeViewItem_MouseUp);

                // Attach the needed Objects our UI Logic
                this.UILogic.MainGrid = this.mainGrid;
                // The control references and handlers are assigned here so they are in place
                // before UILogic.AddTreeItems is called at the end of this method.
                this.UILogic.HostMainTreeView = this.HostMainTree;
                this.UILogic.ClientMainTreeView = this.ClientMainTree;
                this.UILogic.DetailPanel = this.DetailPanel;
                this.UILogic.BarConnectedHost = this.barConnectedHost;
                this.UILogic.SelectedEvent = this.mEv;
                this.UILogic.MouseUpEvent = this.mMouseUpEv;

                // Create the DMZ Events
                this.mDMZEv = new RoutedEventHandler(DMZTreeViewItem_Selected);
                // The DMZ client tree and the authorisation tree get separate selection and
                // mouse-up handlers, because each stores its item in a different UIDMZLogic
                // property (ClientCurrentItem or AuthorisationCurrentItem).
                this.mDMZAuthEv = new RoutedEventHandler(DMZAuthTreeViewItem_Selected);

                this.mDMZMouseUpEv = new MouseButtonEventHandler(DMZTreeViewItem_MouseUp);
                this.mDMZMouseUpAuthEv = new MouseButtonEventHandler(DMZAuthTreeViewItem_MouseUp);

                // Attach All needed Objects for our UIDMZ Logic
                this.UIDMZLogic.MainGrid = this.mainGrid;
                // The DMZ logic receives the DMZ trees, the DMZ detail panel and the tab itself,
                // together with the same main grid and status bar that UILogic holds.
                this.UIDMZLogic.ClientMainTreeView = this.DMZClientMainTree;
                this.UIDMZLogic.AuthorisationMainTreeView = this.DMZAuthMainTree;
                this.UIDMZLogic.DetailPanel = this.DMZDetailPanel;
                this.UIDMZLogic.DMZTab = this.tabDMZ;
                this.UIDMZLogic.BarConnectedHost = this.barConnectedHost;
                this.UIDMZLogic.SelectedEvent = this.mDMZEv;
                this.UIDMZLogic.SelectedEventAuth = this.mDMZAuthEv;
                this.UIDMZLogic.MouseUpEvent = this.mDMZMouseUpEv;
                this.UIDMZLogic.MouseUpEventAuth = this.mDMZMouseUpAuthEv;

                // Initialize the DMZ TerviwItems
                this.UIDMZLogic.AddTreeItems();
                // The tab was hidden above and is handed to UIDMZLogic as DMZTab, so this check
                // sees Visible only if AddTreeItems changed it; only then is the add-to-DMZ button
                // shown and enabled.
                if (this.tabDMZ.Visibility == System.Windows.Visibility.Visible)
                {
                    this.btnAddConfToDMZ.Visibility = System.Windows.Visibility.Visible;
                    this.btnAddConfToDMZ.IsEnabled = true;
                }
                

                // Add the Local Tree Items
                this.UILogic.AddTreeItems();

            }
            catch (System.Exception ex)
            {
                // The log line names module, class and method with the message, e.g. "Error in
                // Assembly: <module> --> Class: frmMain --> Method: Window_Loaded: <message>"; the
                // exception is swallowed, so a failure here leaves the remaining wiring undone
                // without telling the user.
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }

        }

        /// <summary>
        /// Shared selection handler for the host and client trees: plain registration items load
        /// their details, registration parent nodes connect and load their configuration, and a
        /// tree's first node also loads the configurator's own settings.
        /// </summary>
        private void TreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
 
                // The sender must be a TreeViewWithIcons; any other element throws here and the
                // outer catch only logs it.
                TreeViewWithIcons item = (TreeViewWithIcons)sender;


                // Any further call for the same node, such as one raised when TreeViewItem_MouseUp
                // sets IsSelected after calling this method, stops here.
                if (this.mCurrentItem == item)
                {
                    return;
                }
                else
                {
                    // Remember the node first and disable both restart commands; the branches
                    // below enable only the one matching the selected parent node.
                    this.mCurrentItem = item;
                    // Set all buttons to false
                    this.mnuRestartHost.IsEnabled = false;
                    this.mnuRestartClient.IsEnabled = false;
                    this.btnRestartHost.IsEnabled = false;
                    this.btnRestartClient.IsEnabled = false;
                    
                    // Clear the current item of the tree this node belongs to; it is set again
                    // below only for a registration item or parent, so selecting anything else
                    // leaves that tree without a current item.
                    if (item.IsHost)
                    {
                        this.UILogic.HostCurrentItem = null;
                    }
                    else
                    {
                        this.UILogic.ClientCurrentItem = null;
                    }
                    // If a Registration Item is selected -> Load Detail view
                    if (item.Tag != null && !item.IsParent)
                    {
                        if (item.IsHost)
                        {
                            this.UILogic.HostCurrentItem = item;
                            this.UILogic.LoadHostItem(item);
                        }
                        else
                        {
                            this.UILogic.ClientCurrentItem = item;
                            this.UILogic.LoadClientItem(item);
                            // After LoadClientItem, the first two context menu entries are shown
                            // only when a connection type was recognised; this needs the item to
                            // have a context menu whose first two entries are MenuItems.
                            if (this.UILogic.SelectedConnectionType != ConnectionType.UNKNOWN)
                            {
                                ((MenuItem)item.ContextMenu.Items[0]).Visibility = Visibility.Visible;
                                ((MenuItem)item.ContextMenu.Items[1]).Visibility = Visibility.Visible;
                            }
                            else
                            {
                                ((MenuItem)item.ContextMenu.Items[0]).Visibility = Visibility.Hidden;
                                ((MenuItem)item.ContextMenu.Items[1]).Visibility = Visibility.Hidden;
                            }
                        }
                    }

                    // If a Registration main node is selected -> Activate the connection
                    if (item.IsParent)
                    {
                        if (item.IsHost)
                        {
                            // Activate/deactivate Buttons
                            this.UILogic.HostCurrentItem = item;

                            // Connect only while the node is not yet connected, passing the host
                            // tree's first node, this node and the tooltip text; a failure is
                            // logged and reported, but the restart commands below are still
                            // enabled.
                            if (!item.IsConnected)
                            {
                                try
                                {
                                    this.UILogic.ConnectHost((TreeViewWithIcons)this.HostMainTree.Items[0], item, item.ToolTip.ToString());
                                }
                                catch (System.Exception ex)
                                {
                                    string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                                    string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                    Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);

                                    // The user sees only this fixed message; the exception text
                                    // goes to the log.
                                    MessageBox.Show("The host is currently not connectable!");
                                }

                            }
                            this.mnuRestartHost.IsEnabled = true;
                            this.btnRestartHost.IsEnabled = true;
                            
                            // Load The Host configuration to the detail form
                            if (item.Tag != null)
                            {
                                // The configuration is loaded whenever the node has a tag, even if
                                // the connection attempt above failed.
                                this.UILogic.LoadHostConfig(item);
                            }
                        }
                        else
                        {
                            // The client branch mirrors the host one, but its connection call also
                            // receives the host tree's first node, so HostMainTree must hold at
                            // least one item; otherwise the indexer throws inside the inner try
                            // and the client is reported as not connectable.
                            this.UILogic.ClientCurrentItem = item;

                            if (!item.IsConnected)
                            {
                                try
                                {
                                    this.UILogic.ConnectClient((TreeViewWithIcons)this.ClientMainTree.Items[0], item, (TreeViewWithIcons)this.HostMainTree.Items[0], item.ToolTip.ToString());
                                }
                                catch (System.Exception ex)
                                {
                                    string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                                    string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                                    System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                                    Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);

                                    MessageBox.Show("The client is currently not connectable!");
                                }

                            }

                            // Activate/deactivate Buttons
                            this.mnuRestartClient.IsEnabled = true;
                            this.btnRestartClient.IsEnabled = true;

                            // Load The Client configuration to the detail form
                            if (item.Tag != null)
                            {
                                this.UILogic.LoadClientConfig(item);
                            }
                        }
                    }

                    // Runs for every newly selected node, parent or not: when the node is the
                    // first item of either tree, the configurator settings are loaded after the
                    // steps above. Both trees are indexed, so each must contain at least one item,
                    // otherwise the indexer throws and the outer catch logs it.
                    if (this.ClientMainTree.Items[0] == item || this.HostMainTree.Items[0] == item)
                    {
                        this.UILogic.LoadConfiguratorConfig();                    
                    }

                }
            }
            catch (System.Exception ex)
            {
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Menu commands are told apart by the clicked item's Name; names not listed fall through
        /// without action.
        /// </summary>
        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;
                
                // The cast requires the sender to be a MenuItem, and the case labels must match
                // the Name of the menu items exactly.
                string cmd = ((MenuItem)sender).Name;
                switch (cmd)
                {
                    // Actions Menu
                    
                    case "mnuRestartHost":
                        // Wait cursor around the synchronous restart; if RestartHost throws, the
                        // catch block restores the arrow.
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RestartHost();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case "mnuRestartClient":
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RestartClient();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    
                    // Help Menu
                    case "mnuAbout":
                        frmAbout aboutBox;
                        aboutBox = new frmAbout();
                        aboutBox.ShowDialog();
                        break;
                    case "mnuUserGuide":
                        // The guide is expected as a PDF in the Images folder under the
                        // application's base directory; it is opened by starting AcroRd32.exe by
                        // name, with the file name as argument and its folder as working
                        // directory.
                        string docName = System.Threading.Thread.GetDomain().BaseDirectory + "\\Images\\ZENRETIX-Conciliator_USG.pdf";
                        FileInfo info = new FileInfo(docName);

                        // Create new Process
                        Process myProcess = new Process();
                        myProcess.StartInfo.WorkingDirectory = info.Directory.FullName;
                        myProcess.StartInfo.Arguments = info.Name;
                        // With UseShellExecute the reader executable is resolved by the shell
                        // rather than looked up in that folder; if it cannot be started, Start
                        // throws and the catch only logs it.
                        myProcess.StartInfo.FileName = @"AcroRd32.exe";
                        myProcess.StartInfo.UseShellExecute = true;
                        myProcess.Start();
                        break;
                }
            }
            catch (Exception ex)
            {
                // Restore the normal cursor in case a command failed after setting the wait
                // cursor.
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Toolbar buttons dispatch the same way by Name; the restart buttons call the same UILogic
        /// methods as their menu items.
        /// </summary>
        private void ToolButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                string cmd = ((Button)sender).Name;
                switch (cmd)
                {
                    // Actions Menu
                    case "btnRestartHost":
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RestartHost();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case "btnRestartClient":
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RestartClient();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case "btnRegHost":
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RegisterHost();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;
                    case "btnRegClient":
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UILogic.RegisterClient();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;

                    // DMZ Tab:
                    case "btnAddConfToDMZ":
                        // This button is only enabled when Window_Loaded found the DMZ tab visible
                        // after filling the DMZ trees.
                        this.Cursor = System.Windows.Input.Cursors.Wait;
                        this.UIDMZLogic.AddConfToDMZ();
                        this.Cursor = System.Windows.Input.Cursors.Arrow;
                        break;

                }
            }
            catch (System.Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Handles mouse-up on host and client tree items: runs the selection logic first, then
        /// focuses the item and marks it selected.
        /// </summary>
        private void TreeViewItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;

                // The new args carry the mouse event's RoutedEvent; TreeViewItem_Selected only
                // sets Handled on them and reads nothing else.
                RoutedEventArgs selectArgs = new RoutedEventArgs();
                selectArgs.RoutedEvent = e.RoutedEvent;
                TreeViewItem_Selected(sender, selectArgs);

                // Set the Focus on the selected Item
                ((TreeViewWithIcons)sender).Focus();
                ((TreeViewWithIcons)sender).IsSelected = true;

            }
            catch (System.Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Selection handler for the DMZ client tree. Its top-level items only clear the
        /// authorisation tree; a non-session parent below one of them loads its authorisations, a
        /// session list and its own details; session nodes load session details, and session
        /// parents also call LoadDMZClientSockets.
        /// </summary>
        private void DMZTreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                TreeViewWithIcons item = (TreeViewWithIcons)sender;

                // The same node again returns before anything changes, so ClientCurrentItem and
                // the detail panel are only touched for a new node.
                if (this.mDMZCurrentItem == item)
                {
                    return;
                }
                else
                {
                    // Store for the Delete Function
                    this.UIDMZLogic.ClientCurrentItem = item;

                    this.mDMZCurrentItem = item;
                    // Every new DMZ selection starts with an empty detail panel, even when it
                    // returns early below.
                    this.DMZDetailPanel.Children.Clear();

                    // Choosing one of the first four top-level items clears the authorisation tree
                    // and shows nothing. Each count check keeps the index inside the collection,
                    // e.g. with two items only indexes 0 and 1 are compared.
                    if (this.DMZClientMainTree.Items.Count >= 1 && item == this.DMZClientMainTree.Items[0])
                    {
                        this.DMZAuthMainTree.Items.Clear();
                        return;
                    }
                    if (this.DMZClientMainTree.Items.Count >= 2 && item == this.DMZClientMainTree.Items[1])
                    {
                        this.DMZAuthMainTree.Items.Clear();
                        return;
                    }
                    if (this.DMZClientMainTree.Items.Count >= 3 && item == this.DMZClientMainTree.Items[2])
                    {
                        this.DMZAuthMainTree.Items.Clear();
                        return;
                    }
                    if (this.DMZClientMainTree.Items.Count >= 4 && item == this.DMZClientMainTree.Items[3])
                    {
                        this.DMZAuthMainTree.Items.Clear();
                        return;
                    }

                    // For a parent that is neither host nor session, authorisations load first;
                    // then the top-level item it sits under decides which sessions load: the first
                    // two load client sessions, the third updater sessions and the fourth host
                    // sessions. Its own details load last in every case.
                    if (item.IsParent && !item.IsHost && !item.IsSession)
                    {
                        this.UIDMZLogic.LoadDMZAuthorisationItems(item);

                        // item.Parent is compared by reference with the top-level items, so only
                        // their direct children match; a deeper node loads authorisations and its
                        // details but no session list.
                        if (this.DMZClientMainTree.Items.Count >= 1 && item.Parent == this.DMZClientMainTree.Items[0])
                        {
                            this.UIDMZLogic.LoadDMZClientSessions(item);
                        }
                        else if (this.DMZClientMainTree.Items.Count >= 2 && item.Parent == this.DMZClientMainTree.Items[1])
                        {
                            this.UIDMZLogic.LoadDMZClientSessions(item);
                        }
                        else if (this.DMZClientMainTree.Items.Count >= 3 && item.Parent == this.DMZClientMainTree.Items[2])
                        {
                            this.UIDMZLogic.LoadDMZUpdaterSessions(item);
                        }
                        else if (this.DMZClientMainTree.Items.Count >= 4 && item.Parent == this.DMZClientMainTree.Items[3])
                        {
                            this.UIDMZLogic.LoadDMZHostSessions(item);
                        }
                        // Load the ClientSession Item
                        this.UIDMZLogic.LoadAuthItem(item);
                    }
                    // A session node that is also a parent calls LoadDMZClientSockets when the
                    // condition below holds, and then also passes through the session block that
                    // follows.
                    if (item.IsParent && item.IsSession)
                    {
                        if (this.DMZClientMainTree.Items.Count < 3 || item.Parent != this.DMZClientMainTree.Items[2] || item.Parent != this.DMZClientMainTree.Items[1])
                        {
                            this.UIDMZLogic.LoadDMZClientSockets(item);
                        }
                    }
                    // Every session node clears the authorisation tree before its details load;
                    // the branch depends on its grandparent.
                    if (item.IsSession)
                    {
                        // When the grandparent is the third top-level item, the node loads as an
                        // updater session, otherwise through LoadDMZSessionItem; the cast needs
                        // the session's parent to be a TreeViewWithIcons.
                        if (this.DMZClientMainTree.Items.Count >= 3 && ((TreeViewWithIcons)item.Parent).Parent == this.DMZClientMainTree.Items[2])
                        {
                            this.DMZAuthMainTree.Items.Clear();
                            this.UIDMZLogic.LoadDMZUpdaterSessionItem(item);
                        }
                        else
                        {
                            this.DMZAuthMainTree.Items.Clear();
                            this.UIDMZLogic.LoadDMZSessionItem(item);
                        }
                    }
                }

            }
            catch (System.Exception ex)
            {
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Selection handler for the DMZ authorisation tree: its first three items only clear the
        /// detail panel, parent nodes load their authorisation details, and non-parent host nodes
        /// load through LoadAuthTargetItem.
        /// </summary>
        private void DMZAuthTreeViewItem_Selected(object sender, RoutedEventArgs e)
        {
            try
            {
                e.Handled = true;

                TreeViewWithIcons item = (TreeViewWithIcons)sender;

                // The check uses the field shared with the DMZ client handler, so an item is
                // skipped only if it was the last one handled in either DMZ tree.
                if (this.mDMZCurrentItem == item)
                {
                    return;
                }
                else
                {
                    // Store for the Delete Function
                    this.UIDMZLogic.AuthorisationCurrentItem = item;

                    this.mDMZCurrentItem = item;

                    // We do not want to show something if we click on the automatically added first,second or third tree node in the AuthMainTreeview.
                    if (this.DMZAuthMainTree.Items.Count >= 1 && item == this.DMZAuthMainTree.Items[0])
                    {
                        this.DMZDetailPanel.Children.Clear();
                        return;
                    }
                    if (this.DMZAuthMainTree.Items.Count >= 2 && item == this.DMZAuthMainTree.Items[1])
                    {
                        this.DMZDetailPanel.Children.Clear();
                        return;
                    }
                    if (this.DMZAuthMainTree.Items.Count >= 3 && item == this.DMZAuthMainTree.Items[2])
                    {
                        this.DMZDetailPanel.Children.Clear();
                        return;
                    }

                    // The two checks are independent; a node that is neither a parent nor a host
                    // changes nothing but the stored current item, and the detail panel keeps what
                    // it showed.
                    if (item.IsParent)
                    {
                        this.UIDMZLogic.LoadAuthItem(item);
                    }
                    if (!item.IsParent && item.IsHost)
                    {
                        this.UIDMZLogic.LoadAuthTargetItem(item);
                    }

                }

            }
            catch (System.Exception ex)
            {
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Mouse-up on DMZ client items runs DMZTreeViewItem_Selected with new args, then focuses
        /// and selects the item; a repeated call for the same item stops at the mDMZCurrentItem
        /// check.
        /// </summary>
        private void DMZTreeViewItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;

                RoutedEventArgs selectArgs = new RoutedEventArgs();
                selectArgs.RoutedEvent = e.RoutedEvent;
                DMZTreeViewItem_Selected(sender, selectArgs);

                // Set the Focus on the selected Item
                ((TreeViewWithIcons)sender).Focus();
                ((TreeViewWithIcons)sender).IsSelected = true;

            }
            catch (System.Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }

        /// <summary>
        /// Same pattern for authorisation items, routed to DMZAuthTreeViewItem_Selected, which
        /// shares the mDMZCurrentItem check.
        /// </summary>
        private void DMZAuthTreeViewItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                e.Handled = true;

                RoutedEventArgs selectArgs = new RoutedEventArgs();
                selectArgs.RoutedEvent = e.RoutedEvent;
                DMZAuthTreeViewItem_Selected(sender, selectArgs);

                // Set the Focus on the selected Item
                ((TreeViewWithIcons)sender).Focus();
                ((TreeViewWithIcons)sender).IsSelected = true;

            }
            catch (System.Exception ex)
            {
                this.Cursor = System.Windows.Input.Cursors.Arrow;
                string format = "Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}";
                string errorInfo = String.Format(format, System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
                System.Reflection.MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, errorInfo);
            }
        }
        #endregion
    }
}
