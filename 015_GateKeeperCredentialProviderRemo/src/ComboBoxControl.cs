/*
 * Keeps a local list of combo-box entries and a selected index. Each change made from code is
 * mirrored to the credential UI through the owner's Events, addressed by the control's current
 * position on its page. Changes coming from the UI arrive through internal_SelectedIndexUpdated.
 * That method updates the index without echoing it back and raises SelectedIndexChanged.
 */
using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;

namespace GateKeeper.CredentialProvider.Remote
{
    public class ComboBoxControl : CredentialControl
    {
        private List<string> items;
        private int selectedIndex;

        public event EventHandler<int> SelectedIndexChanged;

        public ComboBoxControl(CredentialPage owner, int selectedIndex, IEnumerable<string> items, bool focused = false)
            : base(owner, focused)
        {
            this.selectedIndex = selectedIndex;
            // Copied into a new list, so later changes to the caller's collection do not reach
            // this control.
            this.items = new List<string>(items);
        }

        public int SelectedIndex
        {
            get => selectedIndex;
            set
            {
                this.selectedIndex = value;
                // There is no range check. The int is cast to uint, so in an unchecked context -1
                // becomes 4294967295.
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
            // Finds only the first matching entry. An item not in the list leaves both the list
            // and the UI unchanged.
            var index = items.IndexOf(item);
            if (index >= 0)
            {
                Remove(index);
            }
        }

        public void Remove(int index)
        {
            // The entry is removed locally first. RemoveAt throws for an out-of-range index, and
            // then no UI delete is sent.
            items.RemoveAt(index);

            Owner.Events.DeleteFieldComboBoxItem(Owner, Owner.IndexOf(this), (uint)index);
        }

        public void internal_SelectedIndexUpdated(int value)
        {
            // Sets the field directly rather than through SelectedIndex, so the UI's own change is
            // not sent back to it.
            selectedIndex = value;
            SelectedIndexChanged?.Invoke(this, value);
        }

        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType => _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX;
    }

}
