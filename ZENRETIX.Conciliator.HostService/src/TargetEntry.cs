/*
 * Describes one forwarding target as a configuration element with a description, a source SSL
 * port, a target IP and port, SSL and compression flags, a buffer size and an active flag. Each
 * property reads and writes the base indexer under its attribute name. The names, types and
 * defaults for these come from static ConfigurationProperty descriptors. The constructor gathers
 * the descriptors into the collection that the overridden Properties hands to the configuration
 * system.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.HostService
{
	public sealed class TargetEntry: ConfigurationElement
	{
		public TargetEntry()
		{
			// The static collection is assigned anew by every constructor, always from the same
			// static descriptors. Because Properties returns it, the base indexer accepts only the
			// eight attribute names added below.
			mProperties = new ConfigurationPropertyCollection();
			
			mProperties.Add(mDescription);
			mProperties.Add(mSourceSSLPort);
			mProperties.Add(mTargetIP);
			mProperties.Add(mTargetPort);
			mProperties.Add(mTargetSSL);
			mProperties.Add(mTargetCompress);
			mProperties.Add(mBufferSize);
			mProperties.Add(mActive);		
		}		 
		
		protected override ConfigurationPropertyCollection Properties
		{
		  get
		  {
			return mProperties;
		  }
		}
		
		[StringValidator(InvalidCharacters = " abcdefghijklmnopqrstuvwxyz~!@#$%^&*()[]{}/;'\"|\\",
			MinLength = 1, MaxLength = 15)]
		public string TargetIP 
		{
			get
			{
				return (string)this["targetIP"];

			}
			set
			{
				this["targetIP"]=value;
			}
		}		
		/// <summary>
		/// The range check runs whenever the value is set or loaded, so 0 or 50001 raise a
		/// configuration error.
		/// </summary>
		[IntegerValidator(MinValue=1, MaxValue=50000)]
		public int TargetPort 
		{
			get
			{
				return (int)this["targetPort"];
			}
			set
			{
				this["targetPort"]=value;
			}
		}
		public bool TargetSSL
		{
			get
			{
				return (bool)this["targetSSL"];
			}
			set
			{
				this["targetSSL"]=value;
			}
		}

		public bool TargetCompress
		{
			get
			{
				return (bool)this["targetCompress"];
			}
			set
			{
				this["targetCompress"]=value;
			}
		}	
		[IntegerValidator(MinValue=1, MaxValue=50000)]
		public int SourceSSLPort 
		{
			get
			{
				return (int)this["sourceSSLPort"];

			}
			set
			{
				this["sourceSSLPort"]=value;
			}
		}
		/// <summary>
		/// The descriptor default of 65536 lies inside this 1 to 2048000 range.
		/// </summary>
		[IntegerValidator(MinValue=1, MaxValue=2048000)]
		public int bufferSize 
		{
			get
			{
				return (int)this["bufferSize"];

			}
			set
			{
				this["bufferSize"]=value;
			}
		}

		
		
		public string Description
		{
			get
			{
				return (string)this["description"];
			}
			set
			{
				this["description"]=value;
			}
		}

		
		public bool Active
		{
			get
			{
				return (bool)this["active"];
			}
			set
			{
				this["active"]=value;
			}
		}

		#region private static readonly fields
		/// <summary>
		/// The static field is shared by all TargetEntry instances and holds whichever collection
		/// the latest constructor built.
		/// </summary>
		private static ConfigurationPropertyCollection mProperties;
		/// <summary>
		/// Every descriptor is marked IsRequired, so the configuration system expects each
		/// attribute to be present on every configured entry.
		/// </summary>
		private static readonly ConfigurationProperty mDescription = new ConfigurationProperty("description", typeof(string), "default",
			ConfigurationPropertyOptions.IsRequired );

		
		private static readonly ConfigurationProperty mSourceSSLPort = new ConfigurationProperty("sourceSSLPort", typeof(int), 1000,
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mTargetIP = new ConfigurationProperty("targetIP", typeof(string), "127.0.0.1",
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mTargetPort = new ConfigurationProperty("targetPort", typeof(int), 1000,
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mTargetSSL = new ConfigurationProperty("targetSSL", typeof(bool), false,
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mTargetCompress = new ConfigurationProperty("targetCompress", typeof(bool), false,
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mBufferSize = new ConfigurationProperty("bufferSize", typeof(int), 65536,
			ConfigurationPropertyOptions.IsRequired );
		private static readonly ConfigurationProperty mActive = new ConfigurationProperty("active", typeof(bool), true,
			ConfigurationPropertyOptions.IsRequired );
		#endregion

	}
}
