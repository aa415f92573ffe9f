/*
 * A configuration section that exposes the HostEntryCollection under "HostEntries", using the add,
 * clear and remove element names given in the attribute. Calling GetRuntimeObject sets a read-only
 * flag, and ThrowIfReadOnly throws once that flag is set.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.Configurator
{
    public sealed class HostSection : ConfigurationSection
    {
        /// <summary>
        /// The flag is static, so once any instance sets it, every HostSection reports read-only.
        /// Nothing here resets it.
        /// </summary>
        private static bool _ReadOnly;

        public HostSection()
            : base()
        {
        }

        [ConfigurationCollection(typeof(HostEntryCollection),
            AddItemName = "HostEntry",
            ClearItemsName = "clearHostEntries",
            RemoveItemName = "RemoveHostEntry")]

        [ConfigurationProperty("HostEntries", IsDefaultCollection = false)]
        public HostEntryCollection HostEntries
        {
            get
            {
                return (HostEntryCollection)base["HostEntries"];
            }
        }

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
                throw new ConfigurationErrorsException("The element " + name + " is read only.");
        }

        protected override object GetRuntimeObject()
        {
            // The flag is set before the base runtime object is returned.
            _ReadOnly = true;
            return base.GetRuntimeObject();
        }

    }
}
