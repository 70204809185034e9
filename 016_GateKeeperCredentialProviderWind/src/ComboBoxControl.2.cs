/*
 * Combo box field that keeps a local list of items and mirrors each change to the credential host
 * by index. Add, Remove and setting SelectedIndex update the local state and then notify the host
 * through Owner.Events. Selections made in the host arrive through internal_SelectedIndexUpdated,
 * which raises SelectedIndexChanged. Item positions in the local list match the indices sent to
 * the host.
 */
using CredProvider.NET;
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;

namespace GateKeeper.CredentialProvider.Windows
{
    public class ComboBoxControl : CredentialControl
    {
        public event EventHandler<int> SelectedIndexChanged;

        public ComboBoxControl(CredentialPage owner, int selectedIndex, IEnumerable<string> items, bool focused = false) : base(owner, focused)
        {
            this.selectedIndex = selectedIndex;
            // Copies the given items into a list owned by this control.
            this.items = new List<string>(items);
        }

        public int SelectedIndex
        { 
            get => selectedIndex;
            set
            {
                selectedIndex = value;
                Owner.Events.SetFieldComboBoxSelectedItem(Owner, Owner.IndexOf(this), (uint)value);
            }
        }

        public int Count => items.Count;

        public string Get(int index) => items[index];
        
        public void Add(string item)
        {
            items.Add(item);
            Owner.Events.AppendFieldComboBoxItem(Owner, Owner.IndexOf(this), item);
        }

        public void Remove(string item)
        {
            // Removes only the first matching item. A missing item does nothing.
            var index = items.IndexOf(item);
            if (index >= 0)
                Remove(index);
        }

        public void Remove(int index)
        {
            // RemoveAt throws for an out-of-range index before the host is notified, so the local
            // list and the host stay in step.
            items.RemoveAt(index);
            Owner.Events.DeleteFieldComboBoxItem(Owner, Owner.IndexOf(this), (uint)index);
        }
        /// <summary>
        /// Records a selection made in the host and raises SelectedIndexChanged without notifying
        /// the host again.
        /// </summary>
        public void internal_SelectedIndexUpdated(int value)
        {
            selectedIndex = value;
            SelectedIndexChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX;

        private List<string> items;
        private int selectedIndex;
    }
}
