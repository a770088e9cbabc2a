using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The server's settings: the values it is started with (appsettings.json, environment variables,
/// command line) and the values stored in the database, by scope. The current scope is the global
/// one unless multitenancy is on; then it is the scope of the current user context.
/// </summary>
public class GlobalAppSettings
{
    private const string Schema = "CREATE TABLE IF NOT EXISTS Settings (Scope TEXT NOT NULL, Key TEXT NOT NULL, Value TEXT NOT NULL, PRIMARY KEY (Scope, Key));";

    public GlobalAppSettings(params string[] args)
    {
        var configuration = new ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddEnvironmentVariables()
            .AddCommandLine(args)
            .Build();
        // Folders are made absolute once, from the folder the server is started in.
        configuration["DataDir"] = Path.GetFullPath(configuration["DataDir"] ?? "Data");
        configuration["LogsDir"] = Path.GetFullPath(configuration["LogsDir"] ?? "Logs");
        Configuration = configuration;
        Database = new SqliteDatabase(Path.Combine(configuration["DataDir"]!, "Server.db"));
    }

    public IConfiguration Configuration { get; }

    public SqliteDatabase Database { get; }

    public IGlobalAppSettingsSnapshot GetSnapshot() => new ScopeSettings(this, CurrentScope());

    public IGlobalAppSettingsSnapshot GetSnapshotForGlobalScope() => new ScopeSettings(this, SettingsScopes.Global);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(CurrentScope(), cancellationToken);

    public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken = default) =>
        GetUpdaterAsync(SettingsScopes.Global, cancellationToken);

    public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope scope, CancellationToken cancellationToken = default)
    {
        var updater = new ScopeSettings(this, scope);
        await updater.LoadAsync(cancellationToken).ConfigureAwait(false);
        return updater;
    }

    public SettingsScope CurrentScope() =>
        GetSnapshotForGlobalScope().MultitenancyEnabled() ? UserContextAccessor.Current?.SettingsScope ?? SettingsScopes.Global : SettingsScopes.Global;

    private sealed class ScopeSettings(GlobalAppSettings settings, SettingsScope scope) : IGlobalAppSettingsUpdater
    {
        private readonly HashSet<string> _changedKeys = [];
        private Dictionary<string, string>? _values;

        public IConfiguration Configuration => settings.Configuration;

        private Dictionary<string, string> Values => _values ??= LoadAsync(CancellationToken.None).GetAwaiter().GetResult();

        public async Task<Dictionary<string, string>> LoadAsync(CancellationToken cancellationToken)
        {
            var rows = await settings.Database.QueryAsync(Schema, "SELECT Key, Value FROM Settings WHERE Scope = $scope",
                r => (Key: r.GetString(0), Value: r.GetString(1)), cancellationToken, ("$scope", scope.Name)).ConfigureAwait(false);
            return _values = rows.ToDictionary(r => r.Key, r => r.Value);
        }

        public T? Get<T>(string key) => Values.TryGetValue(key, out var json) ? JsonConvert.DeserializeObject<T>(json) : default;

        public IReadOnlyCollection<string> GetAllRootKeys() => Values.Keys.ToArray();

        public void Set<T>(string key, T value)
        {
            Values[key] = JsonConvert.SerializeObject(value);
            _changedKeys.Add(key);
        }

        public void Delete(string key)
        {
            Values.Remove(key);
            _changedKeys.Add(key);
        }

        public async Task CommitAsync(CancellationToken cancellationToken = default)
        {
            await using var connection = await settings.Database.OpenAsync(Schema, cancellationToken).ConfigureAwait(false);
            await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
            foreach (var key in _changedKeys)
            {
                await using var command = Values.TryGetValue(key, out var value)
                    ? SqliteDatabase.CreateCommand(connection, "INSERT INTO Settings (Scope, Key, Value) VALUES ($scope, $key, $value) ON CONFLICT (Scope, Key) DO UPDATE SET Value = excluded.Value",
                        ("$scope", scope.Name), ("$key", key), ("$value", value))
                    : SqliteDatabase.CreateCommand(connection, "DELETE FROM Settings WHERE Scope = $scope AND Key = $key", ("$scope", scope.Name), ("$key", key));
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            }

            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            _changedKeys.Clear();
        }

        public void Dispose() => _changedKeys.Clear();
    }
}
