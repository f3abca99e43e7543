// Stand-in for the host theme's search-box suggestions (preset items).
using System;
using Ascon.Pilot.Theme.Controls.SearchBox.Grammar;

namespace Ascon.Pilot.Theme.Controls.SearchBox.PresetItems
{
    public interface IPresetItem
    {
        /// <summary>
        /// What the expression holds when the item is chosen.
        /// </summary>
        string Value { get; }
        string DisplayValue { get; }
        string Description { get; }
        bool IsValid { get; }
    }

    public class PresetItem : IPresetItem
    {
        /// <summary>
        /// The hint and the deleted mark are taken but not kept: nothing here shows them.
        /// </summary>
        public PresetItem(string value, string displayValue, string description = null, string hint = null, bool isValid = true, bool isDeleted = false)
        {
            Value = value;
            DisplayValue = displayValue;
            Description = description;
            IsValid = isValid;
        }

        public string Value { get; }
        public string DisplayValue { get; }
        public string Description { get; }
        public bool IsValid { get; }
        public string Tooltip { get; set; }
        public int Sort { get; set; }
        /// <summary>
        /// Runs when the item is chosen and returns the token's new value, or null to keep it.
        /// </summary>
        public Func<TokenBase, string> Command { get; set; }
    }
}
