/*
 * A configuration collection of HostEntry elements keyed by the host ID string, using the
 * add/remove/clear map form. Entries can be reached by position or by key. Add, Remove, RemoveAt
 * and Clear hand off to the protected base operations.
 */
using System;
using System.Configuration;

namespace ZENRETIX.Conciliator.Configurator
{
    public class HostEntryCollection : ConfigurationElementCollection
    {
        public HostEntryCollection() : base()
        {
            // A fresh collection already holds one default entry, keyed by that entry's default
            // HostID.
            HostEntry host = (HostEntry) CreateNewElement();
            Add(host);
        }

        public override ConfigurationElementCollectionType CollectionType
        {
            get
            {
                return ConfigurationElementCollectionType.AddRemoveClearMap;
            }
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new HostEntry();
        }

        protected override Object GetElementKey(ConfigurationElement element)
        {
            // The key is HostID.ToString(), so the string indexer and Remove(string) expect a Guid
            // in that text form.
            return ((HostEntry)element).HostID.ToString();
        }

        public HostEntry this[int index]
        {
            get
            {
                return (HostEntry)BaseGet(index);
            }
            set
            {
                // Replacing at an index removes any current element there first and then inserts
                // the new one at the same position.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        public HostEntry this[string hostID]
        {
            get
            {
                return (HostEntry)BaseGet(hostID);
            }
        }

        public int IndexOf(HostEntry hostEntry)
        {
            return BaseIndexOf(hostEntry);
        }

        public void Add(HostEntry hostEntry)
        {
            BaseAdd(hostEntry);
        }
        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false means an element whose key already exists does not cause an exception.
            BaseAdd(element, false);
        }

        public void Remove(HostEntry hostEntry)
        {
            // The reference is first confirmed to be in the collection, then removed by its host
            // ID key.
            if (BaseIndexOf(hostEntry) >= 0)
                BaseRemove(hostEntry.HostID.ToString());
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            // The argument is matched against the element keys, which are host ID strings.
            BaseRemove(name);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
