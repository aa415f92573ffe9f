using System.Collections.Generic;
using System.Windows.Forms;

namespace PelriDor
{
    partial class TableButtonEditForm
    {
        /// <summary>One type-ahead search: the text, and the column and grid row it was found in.</summary>
        private class SearchData
        {
            public string text;
            public string columnName;
            public int index = -1;

            public SearchData(string text)
            {
                this.text = text;
            }
        }

        /// <summary>Grid columns that Sort puts in the order they are shown.</summary>
        private class DisplayColumns : List<DataGridViewColumn>
        {
            public new void Sort()
            {
                Sort((a, b) => a.DisplayIndex.CompareTo(b.DisplayIndex));
            }
        }
    }
}
