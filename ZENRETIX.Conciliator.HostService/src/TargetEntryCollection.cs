/*
 * Keeps TargetEntry elements keyed by "targetIP:targetPort:sourceSSLPort" and supports add, remove
 * and clear tags in the configuration file. The key built in GetElementKey must match the text
 * built in Remove(TargetEntry), because both address the same map. Adds go through an overridden
 * BaseAdd that does not throw on an existing key.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.HostService
{
	public class TargetEntryCollection: ConfigurationElementCollection
	{
		public TargetEntryCollection()
		{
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
			return ((TargetEntry)element).TargetIP + ":" + ((TargetEntry)element).TargetPort.ToString() + ":" + ((TargetEntry)element).SourceSSLPort.ToString();
		}

		public TargetEntry this[int index] 
		{
			get
			{
				return (TargetEntry)BaseGet(index);
			}
			set
			{
				// The setter replaces the element at that position rather than inserting next to
				// it.
				if(BaseGet(index) != null)
				{
					BaseRemoveAt(index);
				}

				BaseAdd(index, value);
			}
		}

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
			// Passing false means adding an element whose key already exists does not raise an
			// error.
			BaseAdd(element, false);
		}
		public void Remove(TargetEntry targetEntry)
		{
			// Nothing happens unless the element is found. The key is then rebuilt in the same
			// form GetElementKey produces.
			if (BaseIndexOf(targetEntry) >= 0)
				BaseRemove(targetEntry.TargetIP + ":" + targetEntry.TargetPort.ToString() + ":" + targetEntry.SourceSSLPort.ToString());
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
