/*
 * Keeps the TargetEntry elements of the target section as an add/remove/clear map whose key joins
 * target IP, target port, host ID and description with colons. The public indexers, Add, Remove
 * and Clear forward to the base class's protected members.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.ClientService
{
    public class TargetEntryCollection : ConfigurationElementCollection
    {
        public TargetEntryCollection()
        {
            // A new collection starts with one TargetEntry holding all default values before any
            // configuration is read into it.
            Add((TargetEntry)CreateNewElement());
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
            return new TargetEntry();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TargetEntry)element).TargetIP + ":" + ((TargetEntry)element).TargetPort.ToString() + ":" + ((TargetEntry)element).HostID.ToString() + ":" + ((TargetEntry)element).Description.ToString();
        }

        public TargetEntry this[int index]
        {
            get
            {
                return (TargetEntry)BaseGet(index);
            }
            set
            {
                // Replaces the element at that position: the old one is removed first, then the
                // new one is inserted at the same index.
                if (BaseGet(index) != null)
                {
                    BaseRemoveAt(index);
                }
                BaseAdd(index, value);
            }
        }

        /// <summary>
        /// Looks up by the full four-part key that GetElementKey builds.
        /// </summary>
        new public TargetEntry this[string IPPort]
        {
            get
            {
                return (TargetEntry)BaseGet(IPPort);
            }
        }

        public int IndexOf(TargetEntry targetEntry)
        {
            return BaseIndexOf(targetEntry);
        }

        public void Add(TargetEntry targetEntry)
        {
            BaseAdd(targetEntry);
        }
        protected override void BaseAdd(ConfigurationElement element)
        {
            // Passing false means adding an element whose key is already present does not throw.
            BaseAdd(element, false);
        }

        public void Remove(TargetEntry targetEntry)
        {
            // Removes only if the element is found by index, then rebuilds the same key
            // GetElementKey produces.
            if (BaseIndexOf(targetEntry) >= 0)
                BaseRemove(targetEntry.TargetIP + ":" + targetEntry.TargetPort.ToString() + ":" + targetEntry.HostID + ":" + targetEntry.Description);
        }

        public void RemoveAt(int index)
        {
            BaseRemoveAt(index);
        }

        public void Remove(string name)
        {
            BaseRemove(name);
        }

        public void Clear()
        {
            BaseClear();
        }
    }
}
