using CredProvider.NET.Interop2;
using System;
using System.Collections.Generic;

namespace GateKeeper.CredentialProviderCredUI.Windows
{
    /// <summary>
    /// A combobox control to show in the tiles.
    /// </summary>
    public class ComboBoxControl : CredentialControl
    {
        private List<string> items;

        private int selectedIndex;

        public event EventHandler<int> SelectedIndexChanged;

        /// <summary>
        /// Initializes a new instance of the <see cref="ComboBoxControl"/> class.
        /// </summary>
        public ComboBoxControl(CredentialPage owner, int selectedIndex, IEnumerable<string> items, bool focused = false) : base(owner, focused)
        {
            this.selectedIndex = selectedIndex;
            // The items are copied, so later Add and Remove calls change this list and not the
            // caller's sequence.
            this.items = new List<string>(items);
        }

        /// <summary>
        /// Gets or sets the selected index.
        /// </summary>
        public int SelectedIndex
        {
            get
            {
                return selectedIndex;
            }
            set
            {
                selectedIndex = value;
                // The host finds the field by this control's position in the owner's control list,
                // so the control must already be one of the owner's controls.
                Owner.Events.SetFieldComboBoxSelectedItem(Owner, Owner.IndexOf(this), (uint)value);
            }
        }

        /// <summary>
        /// Gets the count of items.
        /// </summary>
        public int Count => items.Count;

        /// <summary>
        /// Gets the item at the specified index.
        /// </summary>
        public string Get(int index)
        {
            return items[index];
        }

        /// <summary>
        /// appends an item to the ComboBox.
        /// </summary>
        public void Add(string item)
        {
            items.Add(item);
            Owner.Events.AppendFieldComboBoxItem(Owner, Owner.IndexOf(this), item);
        }

        /// <summary>
        /// removes an item from the ComboBox.
        /// </summary>
        public void Remove(string item)
        {
            var index = items.IndexOf(item);
            // If the item is not in the list, nothing happens. Only the first matching entry is
            // removed.
            if (index >= 0)
                Remove(index);
        }

        /// <summary>
        /// removes an item from the ComboBox.
        /// </summary>
        public void Remove(int index)
        {
            items.RemoveAt(index);
            // The local list is updated first, using the same index that is sent to the host, so
            // both stay aligned. An out-of-range index throws before the host is told.
            Owner.Events.DeleteFieldComboBoxItem(Owner, Owner.IndexOf(this), (uint)index);
        }

        /// <summary>
        /// Internal method to update the selected index.
        /// </summary>
        public void internal_SelectedIndexUpdated(int value)
        {
            // This is called when the host reports a change. Unlike the SelectedIndex setter, it
            // never calls back into Owner.Events. It only stores the value and raises
            // SelectedIndexChanged.
            this.selectedIndex = value;
            SelectedIndexChanged?.Invoke(this, value);
        }

        /// <summary>
        /// Gets the type of the field.
        /// </summary>
        public override _CREDENTIAL_PROVIDER_FIELD_TYPE FieldType =>
            _CREDENTIAL_PROVIDER_FIELD_TYPE.CPFT_COMBOBOX;
    }
}
