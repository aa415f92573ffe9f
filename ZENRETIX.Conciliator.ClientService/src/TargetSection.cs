/*
 * Configuration section that exposes the TargetEntries collection, whose child tags are
 * TargetEntry, clearTargetEntries and RemoveTargetEntry.
 */
using System.Configuration;

namespace ZENRETIX.Conciliator.ClientService
{
    public sealed class TargetSection : ConfigurationSection
    {

        public TargetSection()
        {

        }

        [ConfigurationProperty("TargetEntries", IsDefaultCollection = false)]
        [ConfigurationCollection(typeof(TargetEntryCollection),
              AddItemName = "TargetEntry",
              ClearItemsName = "clearTargetEntries",
              RemoveItemName = "RemoveTargetEntry")]
        public TargetEntryCollection TargetEntries
        {
            get
            {
                return (TargetEntryCollection)base["TargetEntries"];
            }
        }
        /// <summary>
        /// Static, so one flag covers every TargetSection; once GetRuntimeObject sets it, it stays
        /// true for the rest of the process and ThrowIfReadOnly throws for any name.
        /// </summary>
        private static bool _ReadOnly = false;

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
}
