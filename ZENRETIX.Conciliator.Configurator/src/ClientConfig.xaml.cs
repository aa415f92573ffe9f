/*
 * Shows a client's settings in an embedded property grid and passes the edited values back to
 * UILogic for saving. The constructor stores the values it is given in private fields. FillFields
 * then copies them into a nested PropertiesHolder and makes that holder the grid's selected
 * object, so the grid edits the holder and not the control's fields. On Apply, the holder's
 * current values are copied back into the fields, and the control itself is passed to
 * UILogic.SaveClientConfig along with the selected tree item. The constructor and the input error
 * handler share the mInit flag.
 */
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

using ZENRETIX.Conciliator.Shared;        
using ZENRETIX.Conciliator.Configurator.PropertyControl;
using ZENRETIX.Conciliator.UtilityLayer;

namespace ZENRETIX.Conciliator.Configurator
{
	/// <summary>
	/// Interaction logic for ClientConfig.xaml
	/// </summary>
	public partial class ClientConfig : UserControl
	{
		/// <summary>
		/// These fields are the state that UILogic receives on Apply; they change only through the
		/// public setters, the constructor or btnApply_Click, never directly from grid edits.
		/// </summary>
		private UILogic           mUILogic;
		private TreeViewWithIcons mSelectedItem;
		private int               mServiceInterval;
		private string            mWCFForwarderBrokerHost;
		private bool              mWCFForwarderBrokerModus;
		private string            mClientPlace;
		private Guid              mClientID;
		private int               mKeepAliveInterval;
		private string            mSSLServername;
		private string            mCertDMZThumb;
		private string            mCertThumb;



		/// <summary>
		/// After btnApply_Click these accessors return the values taken from the grid, because that
		/// method writes the edited values into the backing fields.
		/// </summary>
		public TreeViewWithIcons   SelectedItem	   { get { return this.mSelectedItem;          } set { this.mSelectedItem = value;           } }		
		public UILogic             UILogic         { get { return this.mUILogic;               } set { this.mUILogic = value;                } }
		public int                 ServiceInterval { get { return this.mServiceInterval;       } set { this.mServiceInterval = value;        } }
		public string              WCFForwarderBrokerHost { get { return this.mWCFForwarderBrokerHost;  } set { this.mWCFForwarderBrokerHost = value;  } }
		public bool                WCFForwarderBrokerModus { get { return this.mWCFForwarderBrokerModus; } set { this.mWCFForwarderBrokerModus = value;  } }
		public string              ClientPlace     { get { return this.mClientPlace;           } set { this.mClientPlace = value;            } }
		public int                 KeepAliveInterval {get { return this.mKeepAliveInterval;     } set { this.mKeepAliveInterval = value;      } }
		public string              SSLServername   { get { return this.mSSLServername;          } set { this.mSSLServername = value;           } }
		public string              CertDMZThumb    { get { return this.mCertDMZThumb;           } set { this.mCertDMZThumb = value;            } }
		public string              CertThumb       { get { return this.mCertThumb;              } set { this.mCertThumb = value;               } }
		public Guid                ClientID        { get { return this.mClientID;              } set { this.mClientID = value;               } }

		/// <summary>
		/// True only while the constructor runs, so OnInputError shows no message box during
		/// initial setup.
		/// </summary>
		private bool          mInit;
		/// <summary>
		/// The grid's edit target, created in FillFields; btnApply_Click reads from it.
		/// </summary>
		private PropertiesHolder mPropertiesHolder;



		public ClientConfig(UILogic            uiLogic,
							TreeViewWithIcons  selectedItem,
							int                serviceInterval,
							string             wcfForwarderBrokerHost,
							bool               wcfForwarderBrokerModus,
							string             clientPlace,
							Guid               clientID,
							int                keepAliveInterval,
							string             sslServername,
							string             certDMZThumb,
							string             certThumb)
		{
			try
			{
				// Set before InitializeComponent and FillFields so that any input error reported
				// while the holder is first bound shows no message box.
				this.mInit = true;

				InitializeComponent();

				rootGrid.Background = SharedConfigInfos.DetailBrush;

				// The fields must be assigned before FillFields, because FillFields seeds the
				// holder from them.
				this.mUILogic              = uiLogic;
				this.mSelectedItem         = selectedItem;
				this.mServiceInterval      = serviceInterval;
				this.mWCFForwarderBrokerHost  = wcfForwarderBrokerHost;
				this.mWCFForwarderBrokerModus = wcfForwarderBrokerModus;
				this.mClientPlace          = clientPlace;
				this.mClientID             = clientID;
				this.mKeepAliveInterval    = keepAliveInterval;
				this.mSSLServername        = sslServername;
				this.mCertDMZThumb         = certDMZThumb;
				this.mCertThumb            = certThumb;

				FillFields();

				this.mInit = false;
			}
			catch (Exception ex)
			{
				// Adds the assembly, class and method names and rethrows with the original as the
				// inner exception, so a failed setup fails construction instead of leaving a
				// half-filled control.
				string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
					                         Assembly.GetExecutingAssembly().ManifestModule.Name,
											 MethodInfo.GetCurrentMethod().DeclaringType.Name,
											 MethodInfo.GetCurrentMethod().Name,
											 ex.Message);

				throw new System.Exception(error, ex);
			}
		}



		private void FillFields()
		{
			try
			{
				// Each value passes through the holder's setters, which ignore out-of-range
				// numbers and empty strings. Because the holder is new, a rejected value leaves
				// the type default: a service interval of 90 leaves ServiceInterval at 0, and
				// Apply would then store 0.
				mPropertiesHolder = new PropertiesHolder();
				mPropertiesHolder.ServiceInterval = mServiceInterval;
				mPropertiesHolder.WCFForwarderBrokerHost = mWCFForwarderBrokerHost;
				mPropertiesHolder.WCFForwarderBrokerModus = mWCFForwarderBrokerModus;
				mPropertiesHolder.ClientID = mClientID;
				mPropertiesHolder.ClientPlace = mClientPlace;
				mPropertiesHolder.KeepAliveInterval = mKeepAliveInterval;
				mPropertiesHolder.SSLServerName = mSSLServername;
				mPropertiesHolder.CertDMZThumb = mCertDMZThumb;
				mPropertiesHolder.CertThumb = mCertThumb;

				// Subscribed before SelectedObject is set, so any error raised during binding
				// reaches OnInputError while mInit still suppresses it.
				pgrProperties.OnInputError += OnInputError;
				pgrProperties.IsRemoveVisible = false;
				pgrProperties.IsSearchVisible = true;
				pgrProperties.SearchContent = false;
				pgrProperties.IsDescriptionName = true;
				pgrProperties.MainCategory = "Configuration";
				pgrProperties.SelectedObject = mPropertiesHolder;
			}
			catch (Exception ex)
			{
				string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
											 Assembly.GetExecutingAssembly().ManifestModule.Name,
											 MethodInfo.GetCurrentMethod().DeclaringType.Name,
											 MethodInfo.GetCurrentMethod().Name,
											 ex.Message);

				throw new System.Exception(error, ex);
			}
		}



		private void btnApply_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				bool hasError = false;

				if (!hasError)
				{
					// Copies every edited value back from the holder before saving, because
					// SaveClientConfig receives this control and not the holder.
					mServiceInterval = mPropertiesHolder.ServiceInterval;
					mWCFForwarderBrokerHost = mPropertiesHolder.WCFForwarderBrokerHost;
					mWCFForwarderBrokerModus = mPropertiesHolder.WCFForwarderBrokerModus;
					mClientID = mPropertiesHolder.ClientID;
					mClientPlace = mPropertiesHolder.ClientPlace;
					mKeepAliveInterval = mPropertiesHolder.KeepAliveInterval;
					mCertDMZThumb = mPropertiesHolder.CertDMZThumb;
					mCertThumb = mPropertiesHolder.CertThumb;
					mSSLServername = mPropertiesHolder.SSLServerName;

					this.UILogic.SaveClientConfig(this,
											   this.SelectedItem);
				}
				else
				{
					MessageBox.Show("Please correct wrong target entries!");
				}
			}
			catch (Exception ex)
			{
                // Unlike the constructor and FillFields, this handler logs failures and does not
                // rethrow them. If saving throws, the fields keep the values already copied from
                // the holder.
                string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
                                                    Assembly.GetExecutingAssembly().ManifestModule.Name,
                                                    MethodInfo.GetCurrentMethod().DeclaringType.Name,
                                                    MethodInfo.GetCurrentMethod().Name,
                                                    ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, error);
			}
		}


		/// <summary>
		/// Shows a message box for a bad grid entry, except during construction; the event
		/// arguments are not examined.
		/// </summary>
		private void OnInputError(object sender, PropertyGrid.InputErrorEventArgs args)
		{
			try
			{
				if (!mInit)
				{
					MessageBox.Show("Please insert a correct value!");
				}
			}
			catch (Exception ex)
			{
                // The error is logged and not rethrown, so the exception does not leave this UI
                // event handler.
                string error = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
									Assembly.GetExecutingAssembly().ManifestModule.Name,
									MethodInfo.GetCurrentMethod().DeclaringType.Name,
									MethodInfo.GetCurrentMethod().Name,
									ex.Message);

                Logging.WriteError(Assembly.GetExecutingAssembly().ManifestModule.Name, error);
			}
		}



		/// <summary>
		/// The edit target for the property grid. Each restricted setter keeps the previous value
		/// when the new one fails its check, without reporting anything. Null strings still pass,
		/// because only the empty string is rejected.
		/// </summary>
		public class PropertiesHolder
		{
			private int mServiceInterval;
			private string mWCFForwarderBrokerHost;
			private bool mWCFForwarderBrokerModus;
			private Guid mClientID;
			private string mClientPlace;
			private int mKeepAliveInterval;
            private string mCertDMZThumb;
            private string mCertThumb;
            private string mSSLServerName;



			[System.ComponentModel.Description("Service Interval")]
			public int ServiceInterval
			{
				get { return this.mServiceInterval; }
				set 
				{
					// Accepts 0 to 60 inclusive; a value such as 61 or -1 is dropped and the old
					// value remains.
					if (value >= 0 && value <= 60)
					{
						this.mServiceInterval = value;
					}
				}
			}


			[System.ComponentModel.Description("DMZ Host")]
			public string WCFForwarderBrokerHost
			{
				get { return this.mWCFForwarderBrokerHost; }
				set 
				{
					// Only the empty string is refused; null and whitespace-only strings are
					// stored.
					if (value != "")
					{
						this.mWCFForwarderBrokerHost = value;
					}
				}
			}


			[System.ComponentModel.Description("Broker Modus")]
			public bool WCFForwarderBrokerModus
			{
				get { return this.mWCFForwarderBrokerModus; }
				set { this.mWCFForwarderBrokerModus = value; }
			}


			[System.ComponentModel.Description("Client ID")]
			public Guid ClientID
			{
				get { return this.mClientID; }
				set { this.mClientID = value; }
			}


			[System.ComponentModel.Description("Client Place")]
			public string ClientPlace
			{
				get { return this.mClientPlace; }
				set 
				{
					if (value != "")
					{
						this.mClientPlace = value;
					}
				}
			}


			[System.ComponentModel.Description("Check Interval")]
			public int KeepAliveInterval
			{
				get { return this.mKeepAliveInterval; }
				set 
				{
					// Accepts 0 to 1800 inclusive, a wider range than ServiceInterval; 1801 is
					// dropped.
					if (value >= 0 && value <= 1800)
					{
						this.mKeepAliveInterval = value;
					}
				}
			}

            [System.ComponentModel.Description("DMZ Certificate")]
            public string CertDMZThumb
            {
                get { return this.mCertDMZThumb; }
                set 
                {
                    if (value != "")
                    {
                        this.mCertDMZThumb = value;
                    }
                }
            }

            [System.ComponentModel.Description("Host Certificate")]
            public string CertThumb
            {
                get { return this.mCertThumb; }
                set 
                {
                    if (value != "")
                    {
                        this.mCertThumb = value;
                    }
                }
            }

			[System.ComponentModel.Description("SSL Server")]
			public string SSLServerName
			{
				get { return this.mSSLServerName; }
				set 
				{
					if (value != "")
					{
						this.mSSLServerName = value;
					}
				}
			}

			/// <summary>
			/// Returns the client ID's string form, so the holder shows as its ID wherever it is
			/// displayed as text.
			/// </summary>
			public override string ToString()
			{
				return string.Format(this.ClientID.ToString());
			}
		}
	}
}
