/*
 * Module switches. ModuleSettings keeps a case-insensitive set of enabled keys and exposes named
 * flags over it. ModuleOption wraps a definition with a bindable Enabled flag for a settings
 * screen. A definition can name another module it depends on by key and name, but nothing here
 * enforces that dependency.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace NorvaFen.Models
{
    public sealed class ModuleDefinition
    {
        public string Key { get; set; }
        public string Name { get; set; }
        public string Summary { get; set; }
        public string DependencyKey { get; set; }
        public string DependencyName { get; set; }
    }

    public sealed class ModuleOption : INotifyPropertyChanged
    {
        private bool _enabled;
        public ModuleDefinition Definition { get; set; }
        /// <summary>
        /// Null when no definition is attached.
        /// </summary>
        public string Key => Definition?.Key;
        public bool Enabled { get => _enabled; set { if (_enabled == value) return; _enabled = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Enabled))); } }
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    public sealed class ModuleSettings
    {
        /// <summary>
        /// Only enabled keys are stored, so an unknown key reads as disabled.
        /// </summary>
        private readonly HashSet<string> _enabled = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Null, empty and whitespace keys are always reported as disabled.
        /// </summary>
        public bool IsEnabled(string key)
        {
            return !string.IsNullOrWhiteSpace(key) && _enabled.Contains(key);
        }

        public void SetEnabled(string key, bool enabled)
        {
            // Blank keys are ignored silently rather than stored.
            if (string.IsNullOrWhiteSpace(key)) return;
            if (enabled) _enabled.Add(key);
            else _enabled.Remove(key);
        }

        /// <summary>
        /// These flags are read-only views over the set. AutoReplenishment is the one flag that can
        /// also be switched through a property.
        /// </summary>
        public bool PurchaseOrders => IsEnabled(ModuleKeys.PurchaseOrders);
        public bool AutoReplenishment { get => IsEnabled(ModuleKeys.AutoReplenishment); set => SetEnabled(ModuleKeys.AutoReplenishment, value); }
        public bool MultiLocationTransfers => IsEnabled(ModuleKeys.MultiLocationTransfers);
        public bool PromotionsLoyalty => IsEnabled(ModuleKeys.PromotionsLoyalty);
        public bool LabelsPrinting => IsEnabled(ModuleKeys.LabelsPrinting);
        public bool BatchExpiry => IsEnabled(ModuleKeys.BatchExpiry);
        public bool AdvancedAnalytics => IsEnabled(ModuleKeys.AdvancedAnalytics);
        public bool DirectorNetwork => IsEnabled(ModuleKeys.DirectorNetwork);
    }
}
