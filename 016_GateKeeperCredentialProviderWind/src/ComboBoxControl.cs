/*
 * Represents a combo-box field that keeps its own copy of the items and the selected index. Each
 * change is mirrored into the tile through Owner.Events, which addresses the field by
 * Owner.IndexOf(this). Changes that arrive the other way go through internal_SelectedIndexUpdated,
 * which updates only local state and raises SelectedIndexChanged.
 */
using System;
using System.Collections.Generic;
using CredProvider.NET.Interop2;
using GateKeeper.CredentialProviderCommon.Windows.Helpers;

namespace GateKeeper.CredentialProvider.Windows
{
    public class ComboBoxControl : CredentialControl
    {
        private List<String> items;
        private int selectedIndex;

        public event EventHandler<int> SelectedIndexChanged;

        public ComboBoxControl(CredentialPage owner, int selectedIndex, IEnumerable<string> items, bool focused = false)
            : base(owner, focused)
        {
            this.selectedIndex = selectedIndex;
            // Copies the sequence, so adding to or removing from the caller's collection later
            // does not change this control's list.
            this.items = new List<String>(items);
        }

        public int SelectedIndex { get { return selectedIndex; } set { selectedIndex = value; Owner.Events.SetFieldComboBoxSelectedItem(Owner, Owner.IndexOf(this), (uint)value); } }
        public int Count { get { return items.Count; } }

        public String Get(int index) { return items[index]; }
        public void Add(String item) { items.Add(item); Owner.Events.AppendFieldComboBoxItem(Owner, Owner.IndexOf(this), item); }

        /// <summary>
        /// Removes only the first matching item. An item that is not in the list is ignored.
        /// </summary>
        public void Remove(String item)
        {
            var i = items.IndexOf(item);

            if(i >= 0)
            {
                Remove(i);
            }
        }

        /// <summary>
        /// RemoveAt throws for an out-of-range index before the tile is notified.
        /// </summary>
        public void Remove(int index) { items.RemoveAt(index); Owner.Events.DeleteFieldComboBoxItem(Owner, Owner.IndexOf(this), (uint)index); }

        // NOT INTENDED TO BE USED BY API USERS, EVEN THOUGH IT'S EXIST
        public void internal_SelectedIndexUpdated(int value) { selectedIndex = value; SelectedIndexChanged?.Invoke(this, value); }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX;
    }
}
