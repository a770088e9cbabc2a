/*
 * At the start, rejects any storage provider name but "SQLite", opens the database with WAL
 * journaling as its schema statement, and logs the file path. At stop, it clears all SQLite
 * connection pools.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Logging;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Checks the storage provider and opens the database at the start; SQLite is the one provider.
/// </summary>
public class StorageConfigurationStartupService(SqliteDatabase database) : IStartupService
{
    public static string DefaultProviderName { get; set; } = "SQLite";

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        if (DefaultProviderName != "SQLite")
        {
            throw new InvalidOperationException("Storage provider " + DefaultProviderName + " is not available.");
        }

        await using var connection = await database.OpenAsync("PRAGMA journal_mode = WAL;", cancellationToken).ConfigureAwait(false);
        ApplicationLog.WriteInfo("Storage: {0} {1}", DefaultProviderName, connection.DataSource);
    }

    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Closes idle pooled connections so they no longer hold the file open.
        SqliteConnection.ClearAllPools();
        return Task.CompletedTask;
    }
}
