/*
 * Declares the contract for a sync service: whether it is enabled, its mode, and a single
 * cancellable sync run that returns a result.
 */
using System.Data.Common;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using NorvaFen.Data;
using NorvaFen.Models;

namespace NorvaFen.Infrastructure
{
    public interface ISyncService
    {
        bool IsEnabled { get; }
        string Mode { get; }
        Task<SyncRunResult> RunOnceAsync(CancellationToken cancellationToken);
    }

}
