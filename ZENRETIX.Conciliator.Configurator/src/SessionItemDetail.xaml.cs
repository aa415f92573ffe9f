/*
 * Shows a read-only detail view of one session, with a property grid of its data and a label that
 * counts the connected time up once a second. The constructor stores the session, calls
 * FillFields, shows the elapsed time since the session's ConnectionStart and starts a timer whose
 * ticks redraw that label. FillFields picks one of three holder classes, depending on whether the
 * session has a target ID and a target IP, copies the session's fields into it and hands it to the
 * grid. The constructor and FillFields wrap errors with assembly, class and method names and
 * rethrow them, while a failing tick is only logged.
 */
namespace ZENRETIX.Conciliator.Configurator
{
	/// <summary>
	/// Interaction logic for SessionItemDetail.xaml
	/// </summary>
	public partial class SessionItemDetail
	{
		#region Class members

		private UIDMZLogic mUIDMZLogic;
		private TreeViewWithIcons mSelectedItem;
		private ZENRETIX.Conciliator.Shared.ISessionItem mSessionItem;
		/// <summary>
		/// Read once in the constructor from the session's ConnectionStart; every tick measures the
		/// elapsed time against this value.
		/// </summary>
		private System.DateTime mStartTime;
		/// <summary>
		/// Fires every second so the connected-time label advances one second at a time.
		/// </summary>
		private System.Windows.Forms.Timer mTimer;
		/// <summary>
		/// Runtime type is one of the three holder classes and is chosen in FillFields.
		/// </summary>
		private PropertiesHolder mPropertiesHolder;

		#endregion

		#region Properties

		public TreeViewWithIcons SelectedItem
		{
			get { return mSelectedItem; }
			set { mSelectedItem = value; }
		}

		public UIDMZLogic UIDMZLogic
		{
			get { return mUIDMZLogic; }
			set { mUIDMZLogic = value; }
		}

		/// <summary>
		/// Replacing the session after construction does not refill the grid or reset the start
		/// time.
		/// </summary>
		public Shared.ISessionItem SessionItem
		{
			get { return mSessionItem; }
			set { mSessionItem = value; }
		}

		#endregion

		#region Constructor

		public SessionItemDetail(UIDMZLogic uiDMZLogic, TreeViewWithIcons selectedItem, Shared.ISessionItem sessionItem)
		{
			try
			{
				this.InitializeComponent();
				this.rootGrid.Background = SharedConfigInfos.DMZDetailBrush;
				
				this.mUIDMZLogic = uiDMZLogic;
				this.mSelectedItem = selectedItem;
				this.mSessionItem = sessionItem;
				
				// Must run after mSessionItem is assigned, because FillFields reads every value
				// from it.
				this.FillFields();

				mStartTime = sessionItem.ConnectionStart;
				System.TimeSpan diff = System.DateTime.Now - mStartTime;
				// TotalHours is used instead of Hours so the hours don't wrap at 24, e.g. 1 day 2
				// h 3 min 4 s gives TotalHours 26.05 and shows "26:03:04".
				lblConnectedTime.Content = ((int)diff.TotalHours).ToString("00") + ":" + diff.Minutes.ToString("00") +
				                           ":" + diff.Seconds.ToString("00");

				mTimer = new System.Windows.Forms.Timer();
				mTimer.Tick += new System.EventHandler(Timer_Tick);
				mTimer.Interval = 1000; 
				mTimer.Enabled = true;
				mTimer.Start();
			}
			catch (System.Exception exception)
			{
				// The inner exception is kept, so the wrapped exception still carries the original
				// stack trace.
				string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
						System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
						System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
						System.Reflection.MethodBase.GetCurrentMethod().Name,
						exception.Message);

				throw new System.Exception(message, exception);
			}
		}

		#endregion
		
		#region Methods
		
		private void FillFields()
		{
			try
			{ 
				// Only an empty string counts as "no target" here; a null TargetID is not equal to
				// "" and falls through to the TargetIP test.
				if(mSessionItem.TargetID == "")
				{
					mPropertiesHolder = new PropertiesHolderNoTarget();
				}
				else if(mSessionItem.TargetIP == "")
				{
					mPropertiesHolder = new PropertiesHolderNoTargetIP();	
				}
				else
				{
					mPropertiesHolder = new PropertiesHolder();
				}

				// mPropertiesHolder is typed as the base class, so these assignments set the base
				// class properties, not the same-named ones that the subclasses declare.
				mPropertiesHolder.SocketGuid = mSessionItem.SocketGuid;
				mPropertiesHolder.SessionID = mSessionItem.SessionID;
				mPropertiesHolder.ClientUser = mSessionItem.ClientUser;
				mPropertiesHolder.ClientIP = mSessionItem.ClientIP;
				mPropertiesHolder.ClientMachine = mSessionItem.ClientMachine;
				mPropertiesHolder.ClientID = mSessionItem.ClientID;
				mPropertiesHolder.ClientName = mSessionItem.ClientName;
				mPropertiesHolder.ClientThumb = mSessionItem.ClientThumb;
				mPropertiesHolder.RoleName = mSessionItem.RoleName;
				mPropertiesHolder.TargetID = mSessionItem.TargetID;
				mPropertiesHolder.TargetName = mSessionItem.TargetName;
				mPropertiesHolder.TargetIP = mSessionItem.TargetIP;
				mPropertiesHolder.TargetPort = mSessionItem.TargetPort;
				mPropertiesHolder.ConnectionStart = mSessionItem.ConnectionStart;
				mPropertiesHolder.SendBytes = mSessionItem.SendBytes;
				mPropertiesHolder.ReceiveBytes = mSessionItem.ReceiveBytes;

				// The grid is configured before SelectedObject is set, and IsEditable false keeps
				// the view read-only.
				pgrProperties.IsEditable = false;
				pgrProperties.IsRemoveVisible = false;
				pgrProperties.IsSearchVisible = true;
				pgrProperties.SearchContent = false;
				pgrProperties.IsDescriptionName = true;

				pgrProperties.MainCategory = "Session";
				pgrProperties.SelectedObject = mPropertiesHolder;
			}
			catch (System.Exception exception)
			{
				string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
						System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
						System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
						System.Reflection.MethodBase.GetCurrentMethod().Name,
						exception.Message);

				throw new System.Exception(message, exception);
			}
		}

		private void Timer_Tick(object sender, System.EventArgs args)
		{
			try
			{
				// Uses the same formula as the constructor, so the first tick continues smoothly
				// from the initial value.
				System.TimeSpan diff = System.DateTime.Now - mStartTime;
				lblConnectedTime.Content = ((int)diff.TotalHours).ToString("00") + ":" + diff.Minutes.ToString("00") +
										   ":" + diff.Seconds.ToString("00");
			}
			catch (System.Exception exception)
			{
				string message = string.Format("Error in Assembly: {0} --> Class: {1} --> Method: {2}: {3}",
						System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name,
						System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name,
						System.Reflection.MethodBase.GetCurrentMethod().Name,
						exception.Message);

				// The error is logged and not rethrown, so an exception does not leave the timer's
				// event handler and later ticks keep running.
				UtilityLayer.Logging.WriteError(System.Reflection.Assembly.GetExecutingAssembly().ManifestModule.Name, message);
			}
		}
		#endregion

		#region PropertiesHolder class
		/// <summary>
		/// Flat copy of a session's values for the property grid; Description attributes carry the
		/// display text and Browsable(false) keeps a property out of the grid.
		/// </summary>
		public class PropertiesHolder
		{
			#region Constructor

			public PropertiesHolder()
			{
				// TargetName starts as "" so it is never null, because its setter ignores null.
				this.mTargetName = "";
			}

			#endregion
			
			#region Class members
	
			private System.Guid mSocketGuid;
			private string mSessionID;
			private string mClientUser;
			private string mClientIP;
			private string mClientMachine;
			private string mClientID;
			private string mClientName;
			private string mClientThumb;
			private string mRoleName;
			private string mTargetID;
			private string mTargetName;
			private string mTargetIP;
			private string mTargetPort;
			private System.DateTime mConnectionStart;
			private long mSendBytes;
			private long mReceiveBytes;

			#endregion
		
			#region Properties

			/// <summary>
			/// Hidden from the grid but still held, together with SessionID and ConnectionStart.
			/// </summary>
			[System.ComponentModel.Browsable(false)]
			public System.Guid SocketGuid
			{
				get { return this.mSocketGuid; }
				set { this.mSocketGuid = value; }
			}

			[System.ComponentModel.Browsable(false)]
			public string SessionID
			{
				get { return this.mSessionID; }
				set { this.mSessionID = value; }
			}

			[System.ComponentModel.Description("Client User")]
			public string ClientUser
			{
				get { return this.mClientUser; }
				set { this.mClientUser = value; }
			}

			[System.ComponentModel.Description("Client Machine")]
			public string ClientMachine
			{
				get { return this.mClientMachine; }
				set { this.mClientMachine = value; }
			}

			[System.ComponentModel.Description("Client IP"), System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
			public string ClientIP
			{
				get { return this.mClientIP; }
				set { this.mClientIP = value; }
			}

			[System.ComponentModel.Description("Client Licence")]
			public string ClientID
			{
				get { return this.mClientID; }
				set { this.mClientID = value; }
			}

			[System.ComponentModel.Description("Client Name")]
			public string ClientName
			{
				get { return this.mClientName; }
				set { this.mClientName = value; }
			}

			[System.ComponentModel.Description("Client Certificate")]
			public string ClientThumb
			{
				get { return this.mClientThumb; }
				set { this.mClientThumb = value; }
			}

			[System.ComponentModel.Description("Role")]
			public string RoleName
			{
				get { return this.mRoleName; }
				set { this.mRoleName = value; }
			}

			[System.ComponentModel.Description("Target Licence")]
			public string TargetID
			{
				get { return this.mTargetID; }
				set { this.mTargetID = value; }
			}

			[System.ComponentModel.Description("Target Name")]
			public string TargetName
			{
				get { return this.mTargetName; }
				set
				{
					// A null value is ignored and the previous value, at first "", is kept.
					if (value != null)
						this.mTargetName = value;
				}
			}

			[System.ComponentModel.Description("Target IP")]
			public string TargetIP
			{
				get { return this.mTargetIP; }
				set { this.mTargetIP = value; }
			}

			[System.ComponentModel.Description("Target Port")]
			public string TargetPort
			{
				get { return this.mTargetPort; }
				set { this.mTargetPort = value; }
			}

			[System.ComponentModel.Browsable(false)]
			public System.DateTime ConnectionStart
			{
				get { return this.mConnectionStart; }
				set { this.mConnectionStart = value; }
			}

			[System.ComponentModel.Description("Send bytes")]
			public long SendBytes
			{
				get { return this.mSendBytes; }
				set { this.mSendBytes = value; }
			}

			[System.ComponentModel.Description("Received Bytes")]
			public long ReceiveBytes
			{
				get { return this.mReceiveBytes; }
				set { this.mReceiveBytes = value; }
			}

			#endregion
		
			#region Additional methods

			public override string ToString()
			{
				// Formatting through string.Format turns a null ClientID into "".
				return string.Format("{0}", this.ClientID);
			}

			#endregion
		}

		/// <summary>
		/// Chosen when the session's TargetID is ""; it redeclares all four target properties as
		/// Browsable(false). These members hide the base ones rather than override them, so they
		/// have their own fields, which FillFields never sets.
		/// </summary>
		public class PropertiesHolderNoTarget : PropertiesHolder
		{
			#region Class members
			private string mTargetID;
			private string mTargetName;
			private string mTargetIP;
			private string mTargetPort;
			#endregion

			#region Properties
			[System.ComponentModel.Browsable(false)]
			public string TargetID
			{
				get { return this.mTargetID; }
				set { this.mTargetID = value; }
			}
			[System.ComponentModel.Browsable(false)]
			public string TargetName
			{
				get { return this.mTargetName; }
				set
				{
					if (value != null)
						this.mTargetName = value;
				}
			}
			[System.ComponentModel.Browsable(false)]
			public string TargetIP
			{
				get { return this.mTargetIP; }
				set { this.mTargetIP = value; }
			}
			[System.ComponentModel.Browsable(false)]
			public string TargetPort
			{
				get { return this.mTargetPort; }
				set { this.mTargetPort = value; }
			}
			#endregion
		}

		/// <summary>
		/// Chosen when TargetID is set but TargetIP is ""; only IP and port are redeclared as
		/// Browsable(false), so target ID and name stay as in the base class.
		/// </summary>
		public class PropertiesHolderNoTargetIP : PropertiesHolder
		{
			#region Class members
			private string mTargetIP;
			private string mTargetPort;
			#endregion

			#region Properties
			[System.ComponentModel.Browsable(false)]
			public string TargetIP
			{
				get { return this.mTargetIP; }
				set { this.mTargetIP = value; }
			}
			[System.ComponentModel.Browsable(false)]
			public string TargetPort
			{
				get { return this.mTargetPort; }
				set { this.mTargetPort = value; }
			}
			#endregion
		}
		#endregion
	}
}
