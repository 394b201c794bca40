/*
 * Acts as the sync service when no cloud transport is active. It always reports itself as off with
 * the mode "Disabled", and each run performs nothing: it returns zero pushed and pulled records
 * and a message saying local changes stay queued.
 */
using System.Threading;
using System.Threading.Tasks;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public sealed class DisabledSyncService : ISyncService
    {
        public bool IsEnabled
        {
            get { return false; }
        }

        public string Mode
        {
            get { return "Disabled"; }
        }

        public Task<SyncRunResult> RunOnceAsync(CancellationToken cancellationToken)
        {
            // A cancelled token throws OperationCanceledException here instead of returning the
            // normal result.
            cancellationToken.ThrowIfCancellationRequested();

            return Task.FromResult(new SyncRunResult
            {
                Performed = false,
                Pushed = 0,
                Pulled = 0,
                Message = "Хмарний transport ще не активований. Локальні зміни зберігаються в durable SyncOutbox, але NorvaFen нічого не відправляє в Інтернет.",
            });
        }
    }
}
