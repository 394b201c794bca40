/*
 * Menu visibility settings and one bindable menu option. The settings store only hidden keys, so
 * any key never hidden counts as visible.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NorvaFen.Models
{
    public sealed class MainMenuSettings
    {
        /// <summary>
        /// Key lookups ignore letter case. A null key is stored and checked as an empty string, so
        /// null and "" share one entry.
        /// </summary>
        private readonly HashSet<string> _hidden = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsVisible(string key)
        {
            return !_hidden.Contains(key ?? string.Empty);
        }

        /// <summary>
        /// Adding a key that is already hidden, or removing one that is not, changes nothing.
        /// </summary>
        public void SetVisible(string key, bool visible)
        {
            if (visible)
                _hidden.Remove(key ?? string.Empty);
            else
                _hidden.Add(key ?? string.Empty);
        }
    }

    public sealed class MainMenuOption : INotifyPropertyChanged
    {
        private bool _isVisible;
        public string Key { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }

        public bool IsVisible
        {
            get { return _isVisible; }
            // Notifies only on a real change, so a checkbox bound two-way does not loop.
            set { if (_isVisible == value) return; _isVisible = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("IsVisible")); }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
