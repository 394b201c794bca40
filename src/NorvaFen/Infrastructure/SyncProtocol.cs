/*
 * Builds the content-free metadata envelope for entity-change sync events: a canonical operation,
 * an event type, an authority class for each entity type, a dedupe key and a JSON payload, plus
 * SHA-256 hex digests. NormalizeOperation is the single gate for operation names, so EventType,
 * BuildDedupeKey and BuildPayloadJson all throw on an unsupported operation. The Safe variants
 * catch any exception and return a fixed minimal payload or an empty string instead, so callers
 * inside business transactions are not interrupted.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NorvaFen.Infrastructure
{
    /// <summary>
    /// Версионированный протокол server-sync, отделённый от UI.
    /// Payload содержит только метаданные сущности; снимок объекта в него не входит (snapshotMode=DeferredAggregate).
    /// </summary>
    public static class SyncProtocol
    {
        /// <summary>
        /// The fallback JSON in SafeBuildPayloadJson writes version 1 as literal text rather than
        /// reading this constant.
        /// </summary>
        public const int ProtocolVersion = 1;
        public const string ContractName = "norvafen.entity-change";

        /// <summary>
        /// Trims the input, matches it case-insensitively, accepts present or past tense, and
        /// always returns past tense, so " update " becomes "Updated". Null becomes empty and
        /// throws.
        /// </summary>
        public static string NormalizeOperation(string operation)
        {
            var value = (operation ?? string.Empty).Trim();
            if (value.Equals("Create", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Created", StringComparison.OrdinalIgnoreCase)) return "Created";
            if (value.Equals("Update", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Updated", StringComparison.OrdinalIgnoreCase)) return "Updated";
            if (value.Equals("Delete", StringComparison.OrdinalIgnoreCase) ||
                value.Equals("Deleted", StringComparison.OrdinalIgnoreCase)) return "Deleted";
            throw new ArgumentException("Unsupported sync operation: " + value, "operation");
        }

        /// <summary>
        /// ("Sale", "create") gives "SaleCreated". A blank entity type throws before the operation
        /// is checked.
        /// </summary>
        public static string EventType(string entityType, string operation)
        {
            var type = (entityType ?? string.Empty).Trim();
            if (type.Length == 0) throw new ArgumentException("Entity type is required.", "entityType");
            return type + NormalizeOperation(operation);
        }

        /// <summary>
        /// Matches exactly and case-sensitively after trimming, so "sale" yields "Unknown" rather
        /// than "StoreTransactional".
        /// </summary>
        public static string AuthorityPolicy(string entityType)
        {
            switch ((entityType ?? string.Empty).Trim())
            {
                case "Company":
                case "Store":
                case "Warehouse":
                case "CashRegister":
                case "User":
                    return "EnrollmentControlled";
                case "Product":
                case "ProductCategory":
                case "Supplier":
                case "Customer":
                    return "SharedMaster";
                case "CashShift":
                case "Inventory":
                case "CashMovement":
                case "Sale":
                case "PurchaseSession":
                case "SupplierPayment":
                case "DebtTransaction":
                case "Purchase":
                case "WriteOff":
                case "SaleReturn":
                case "StockMovement":
                    return "StoreTransactional";
                default:
                    return "Unknown";
            }
        }

        /// <summary>
        /// ("Sale", " ABC-1 ", "update", 7) gives "Sale:abc-1:Updated:7". Only the global id is
        /// lowercased, so "sale" and "Sale" produce different keys. A blank entity type is not
        /// rejected here.
        /// </summary>
        public static string BuildDedupeKey(string entityType, string entityGlobalId, string operation, long revision)
        {
            return (entityType ?? string.Empty).Trim() + ":" +
                   (entityGlobalId ?? string.Empty).Trim().ToLowerInvariant() + ":" +
                   NormalizeOperation(operation) + ":" + revision.ToString();
        }

        /// <summary>Content-free envelope: references and revision only; no PII, tokens, SQL secrets or object snapshots.</summary>
        public static string BuildPayloadJson(string entityType, string entityGlobalId, string operation,
            long revision, string storeGlobalId, string deviceId)
        {
            var normalized = NormalizeOperation(operation);
            // The already normalised operation is passed to EventType, which accepts past-tense
            // forms. Blank store or device ids become JSON null, while the entity fields stay as
            // trimmed, possibly empty, strings.
            var payload = new Dictionary<string, object>(StringComparer.Ordinal)
            {
                ["contract"] = ContractName,
                ["version"] = ProtocolVersion,
                ["eventType"] = EventType(entityType, normalized),
                ["entityType"] = (entityType ?? string.Empty).Trim(),
                ["entityGlobalId"] = (entityGlobalId ?? string.Empty).Trim(),
                ["operation"] = normalized,
                ["revision"] = revision,
                ["storeGlobalId"] = string.IsNullOrWhiteSpace(storeGlobalId) ? null : storeGlobalId.Trim(),
                ["deviceId"] = string.IsNullOrWhiteSpace(deviceId) ? null : deviceId.Trim(),
                ["authority"] = AuthorityPolicy(entityType),
                ["snapshotMode"] = "DeferredAggregate"
            };
            return new JavaScriptSerializer().Serialize(payload);
        }

        /// <summary>
        /// Any exception from BuildPayloadJson produces JSON that carries only contract, version
        /// and snapshotMode.
        /// </summary>
        public static string SafeBuildPayloadJson(string entityType, string entityGlobalId, string operation,
            long revision, string storeGlobalId, string deviceId)
        {
            try
            {
                return BuildPayloadJson(entityType, entityGlobalId, operation, revision, storeGlobalId, deviceId);
            }
            catch
            {
                // Protect the business transaction from malformed enum/operation input.
                return "{\"contract\":\"" + ContractName + "\",\"version\":1,\"snapshotMode\":\"DeferredAggregate\"}";
            }
        }

        /// <summary>
        /// Hashes the UTF-8 bytes, treating null as an empty string, and returns 64 lowercase hex
        /// characters (two for each of the 32 hash bytes).
        /// </summary>
        public static string Sha256Hex(string text)
        {
            using (var sha = SHA256.Create())
            {
                var bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
                var hash = sha.ComputeHash(bytes);
                var sb = new StringBuilder(hash.Length * 2);
                foreach (var b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>
        /// Returns an empty string when hashing throws, so callers must treat an empty result as
        /// "no hash".
        /// </summary>
        public static string SafeSha256Hex(string text)
        {
            try { return Sha256Hex(text); }
            catch { return string.Empty; }
        }
    }
}
