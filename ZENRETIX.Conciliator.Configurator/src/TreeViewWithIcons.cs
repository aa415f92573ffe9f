/*
 * A tree view item whose header is a horizontal panel with an icon image followed by a text block.
 * The Icon and HeaderText properties write straight into those two header controls. The other
 * properties are flags and references (host item, client object, connection state) stored for the
 * code that builds and walks the tree. Nothing in this class reads them.
 */
using System;
using System.Windows.Controls;
using System.Windows;
using System.Xml.Serialization;
using System.Windows.Media;
using System.Xml.Schema;

namespace ZENRETIX.Conciliator.Configurator
{
    public class TreeViewWithIcons : TreeViewItem
    {
        private ImageSource mIconSource;
        private TextBlock mTextBlock;
        private Image mIcon;
        private bool mIsHost;
        private bool mIsParent;
        private bool mIsSession;
        private WCFClient mWCFClient;
        private TreeViewWithIcons mHostItem;
        private bool mIsConnected;

        public TreeViewWithIcons()
            : base()
        {
            StackPanel headerPanel = new StackPanel();
            headerPanel.Orientation = Orientation.Horizontal;
            // The header is a panel rather than plain text, so both the image and the text can be
            // shown side by side.
            Header = headerPanel;

            mIcon = new Image();
            mIcon.VerticalAlignment = VerticalAlignment.Center;
            mIcon.Margin = new Thickness(0, 0, 4, 0);
            // mIconSource is still null at this point, so the item shows no image until Icon is
            // set.
            mIcon.Source = mIconSource;
            headerPanel.Children.Add(mIcon);

            mTextBlock = new TextBlock();
            mTextBlock.VerticalAlignment = VerticalAlignment.Center;
            headerPanel.Children.Add(mTextBlock);
        }

        public ImageSource Icon
        {
            get { return mIconSource; }
            set
            {
                mIconSource = value;
                // Both the stored source and the image are updated, so the new icon appears right
                // away.
                mIcon.Source = mIconSource;
            }
        }

        public TextBlock TextBlock
        {
            get { return mTextBlock; }
            // Replacing the block changes what HeaderText reads and writes, but it does not put
            // the new block into the header panel.
            set { mTextBlock = value; }
        }

        public String HeaderText
        {
            get { return mTextBlock.Text; }
            set { mTextBlock.Text = value; }
        }

        public Boolean IsHost
        {
            get { return mIsHost; }
            set { mIsHost = value; }
        }

        public Boolean IsParent
        {
            get { return mIsParent; }
            set { mIsParent = value; }
        }

        public Boolean IsSession
        {
            get { return mIsSession; }
            set { mIsSession = value; }
        }

        public WCFClient WCFClient
        {
            get { return mWCFClient; }
            set { mWCFClient = value; }
        }

        /// <summary>
        /// This points at another item in the tree, and only code outside this class sets or reads
        /// it.
        /// </summary>
        public TreeViewWithIcons HostItem
        {
            get { return mHostItem; }
            set { mHostItem = value; }
        }

        public Boolean IsConnected
        {
            get { return mIsConnected; }
            set { mIsConnected = value; }
        }

        protected override void OnUnselected(RoutedEventArgs args)
        {
            base.OnUnselected(args);

            // The stored source is restored on unselect and again on select, so the icon looks the
            // same in both states.
            mIcon.Source = mIconSource;
        }

        protected override void OnSelected(RoutedEventArgs args)
        {
            base.OnSelected(args);

            mIcon.Source = mIconSource;
        }

    }
}
