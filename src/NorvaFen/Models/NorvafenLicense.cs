/*
 * License data and the current license state. The payload carries the signed fields, such as the
 * computer, the edition, the update period and the module list. The status starts in Demo and
 * allows writing purchases only once the state is Activated.
 */
using System;

namespace NorvaFen.Models
{
    public sealed class NorvafenLicensePayload
    {
        /// <summary>
        /// Defaults to 1 when a payload is built without setting a format version.
        /// </summary>
        public int FormatVersion { get; set; } = 1;
        public string KeyId { get; set; }
        public string LicenseId { get; set; }
        public string ComputerId { get; set; }
        public string CustomerName { get; set; }
        public string Edition { get; set; }
        public DateTime IssuedOn { get; set; }
        public DateTime? UpdatesUntil { get; set; }
        public bool Perpetual { get; set; }
        public string Modules { get; set; }
    }

    public sealed class NorvafenLicenseStatus
    {
        /// <summary>
        /// A fresh status is Demo until something sets a different state.
        /// </summary>
        public NorvafenLicenseState State { get; set; } = NorvafenLicenseState.Demo;
        public string ComputerId { get; set; }
        public string Message { get; set; }
        public NorvafenLicensePayload License { get; set; }
        public bool IsActivated => State == NorvafenLicenseState.Activated;
        /// <summary>
        /// Writing purchases follows activation exactly; there is no separate permission.
        /// </summary>
        public bool CanWritePurchases => IsActivated;
    }
}
