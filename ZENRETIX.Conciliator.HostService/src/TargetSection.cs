/*
 * Exposes the TargetEntries collection of forwarding targets as a configuration section. A static
 * flag marks every instance read-only once the runtime object has been requested.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.HostService
{
	public sealed class TargetSection : ConfigurationSection
	{
		
		public TargetSection()
		{
		}
	
			
		 

		/// <summary>
		/// In the configuration file, entries are written as TargetEntry, RemoveTargetEntry and
		/// clearTargetEntries elements inside TargetEntries.
		/// </summary>
		[ConfigurationCollection(typeof(TargetEntryCollection), AddItemName="TargetEntry", ClearItemsName="clearTargetEntries", RemoveItemName="RemoveTargetEntry")]

		[ConfigurationProperty("TargetEntries", IsDefaultCollection=false)]
		public TargetEntryCollection TargetEntries
		{
		  get
		  {
			return (TargetEntryCollection)this["TargetEntries"];
		  }
		}
		 
		

		
		private static bool _ReadOnly = false;

		private bool IsReadOnly
		{
		  get
		  {
			return _ReadOnly;
		  }
		}

		private void ThrowIfReadOnly(string name)
		{
		  if (IsReadOnly)
			throw new ConfigurationErrorsException("The element " + name + 
			  " is read only.");
		}

		protected override object GetRuntimeObject()
		{
		  // The flag is static, so after one instance returns its runtime object, IsReadOnly is
		  // true for every TargetSection.
		  _ReadOnly = true;
		  return base.GetRuntimeObject();
		}

	}
}
