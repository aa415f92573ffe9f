/*
 * Defines a configuration section holding a collection of client entries, each with a required
 * client ID, certificate thumbprint and name. The section maps its ClientEntries element to a
 * ClientEntryCollection. Each entry reads and writes its attributes through the base indexer,
 * using the names registered in the constructor. Once the configuration system asks the section
 * for its runtime object, a static flag marks every section instance read-only.
 */
using System;
using System.ServiceProcess;
using System.Windows;
using System.Configuration;

namespace ZENRETIX.Conciliator.Configurator
{
    public sealed class ClientSection : ConfigurationSection
    {
        /// <summary>
        /// Static, so once any instance sets it, it applies to every ClientSection; no shown code
        /// resets it to false.
        /// </summary>
        private static bool _ReadOnly = false;

        public ClientSection()
        {
        }

        /// <summary>
        /// Inside the ClientEntries element, items are added with ClientEntry tags, cleared with
        /// clearClientEntries and removed with RemoveClientEntry.
        /// </summary>
        [ConfigurationCollection(typeof(ClientEntryCollection), AddItemName = "ClientEntry", ClearItemsName = "clearClientEntries", RemoveItemName = "RemoveClientEntry")]
        [ConfigurationProperty("ClientEntries", IsDefaultCollection = false)]
        public ClientEntryCollection ClientEntries
        {
            get
            {
                return (ClientEntryCollection)base["ClientEntries"];
            }
        }

        private bool IsReadOnly
        {
            get { return _ReadOnly; }
        }

        private void ThrowIfReadOnly(string name)
        {
            if (IsReadOnly)
                throw new ConfigurationErrorsException("The element " + name + " is read only.");
        }

        protected override object GetRuntimeObject()
        {
            _ReadOnly = true;
            return base.GetRuntimeObject();
        }
    }


    public sealed class ClientEntry : ConfigurationElement
    {
        /// <summary>
        /// All three attributes are marked required, so the configuration system reports an error
        /// when one is missing from an entry.
        /// </summary>
        private static readonly ConfigurationProperty mClientID = new ConfigurationProperty("clientID", typeof(Guid), "12345678-1234-1234-1234-123456789012", ConfigurationPropertyOptions.IsRequired);
        private static readonly ConfigurationProperty mCertThumb = new ConfigurationProperty("certThumb", typeof(string), "1234567890123456789012345678901234567890", ConfigurationPropertyOptions.IsRequired);
        private static readonly ConfigurationProperty mName     = new ConfigurationProperty("name", typeof(string), "default", ConfigurationPropertyOptions.IsRequired);

        private static ConfigurationPropertyCollection mProperties;

        /// <summary>
        /// Registers the three properties in the collection that Properties returns, so these are
        /// the only attributes the element accepts.
        /// </summary>
        public ClientEntry()
        {
            mProperties = new ConfigurationPropertyCollection();
            mProperties.Add(mClientID);
            mProperties.Add(mCertThumb);
            mProperties.Add(mName);
        }

        protected override ConfigurationPropertyCollection Properties
        {
            get { return mProperties; }
        }

        public Guid ClientID
        {
            get { return (Guid)(base["clientID"]); }

            set { base["clientID"] = value; }
        }

        public string CertThumb
        {
            get { return (string)(base["certThumb"]); }

            set { base["certThumb"] = value; }
        }

        public string Name
        {
            get { return (string)(base["name"]); }

            set { base["name"] = value; }
        }
    }
}
