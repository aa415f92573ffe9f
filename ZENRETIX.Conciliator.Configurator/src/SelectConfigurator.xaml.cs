using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Lets the user pick one configurator of the DMZ authorisation document. The chosen node
    /// itself is handed back in UILogic.Configurator; a window closed without Apply leaves it null.
    /// </summary>
    public partial class SelectConfigurator : Window
    {
        private UILogic mUILogic;

        public SelectConfigurator(UILogic uiLogic, UIDMZLogic uiDMZLogic)
        {
            try
            {
                InitializeComponent();
                rootGrid.Background = SharedConfigInfos.DMZClientBrush;

                mUILogic = uiLogic;
                mUILogic.Configurator = null;
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                throw new Exception(errMsg, ex);
            }
        }

        /// <summary>
        /// Lists one configurator node, shown by its name attribute, else by its id.
        /// </summary>
        public void AddClient(XmlNode configuratorNode)
        {
            XmlNode name = configuratorNode.Attributes.GetNamedItem("name") ?? configuratorNode.Attributes.GetNamedItem("id");
            ListBoxItem item = new ListBoxItem();
            item.Content = name == null ? "" : name.Value;
            item.Tag = configuratorNode;
            lstConfigurators.Items.Add(item);
        }

        private void btnApply_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                ListBoxItem item = lstConfigurators.SelectedItem as ListBoxItem;
                if (item != null)
                {
                    mUILogic.Configurator = (XmlNode)item.Tag;
                    Close();
                }
            }
            catch (Exception ex)
            {
                string errMsg = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}", Assembly.GetExecutingAssembly().ManifestModule.Name, MethodBase.GetCurrentMethod().DeclaringType.Name, MethodBase.GetCurrentMethod().Name, ex.Message);
                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, errMsg);
            }
        }
    }
}
