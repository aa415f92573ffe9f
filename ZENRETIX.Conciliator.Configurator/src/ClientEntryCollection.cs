using System;
using System.Configuration;

namespace ZENRETIX.Conciliator.Configurator
{
    /// <summary>
    /// Keyed collection of ClientEntry elements, with ClientID as the key.
    /// </summary>
    public class ClientEntryCollection : ConfigurationElementCollection
    {
        public ClientEntryCollection() : base()
        {
            // Seeded with one default entry, as HostEntryCollection is; the callers skip its ID.
            ClientEntry client = (ClientEntry)CreateNewElement();
            BaseAdd(client, false);
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get { return ConfigurationElementCollectionType.AddRemoveClearMap; }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new ClientEntry();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            return ((ClientEntry)element).ClientID.ToString();
        }
    }
}
