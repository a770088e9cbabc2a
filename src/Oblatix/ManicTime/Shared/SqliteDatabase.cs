/*
 * Opens a new connection to one SQLite file on each call, after first running the caller's schema
 * SQL if this instance has not yet run that text successfully. The schema text is both the SQL and
 * its cache key, so each distinct string runs once per instance, and each database class passes
 * the same constant on every call. ExecuteAsync and QueryAsync open, run and dispose their own
 * connection per call; OpenAsync hands its connection to the caller, who must dispose it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The server's one SQLite database file. Each database class passes the CREATE TABLE IF NOT EXISTS
/// statements of its own tables, which run once for each process.
/// </summary>
public sealed class SqliteDatabase(string filePath)
{
    /// <summary>
    /// Keys are schema SQL texts; the values are never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, bool> _createdSchemas = new();

    public async Task<SqliteConnection> OpenAsync(string schema, CancellationToken cancellationToken = default)
    {
        // Creates the file's folder first, so the file can be created under a data folder that
        // does not exist yet.
        Directory.CreateDirectory(Path.GetDirectoryName(filePath)!);
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = filePath }.ToString());
        await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
        if (!_createdSchemas.ContainsKey(schema))
        {
            await using var command = CreateCommand(connection, schema);
            await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
            // The schema is marked only after it succeeds: a failing statement throws, and it runs
            // again on the next open.
            _createdSchemas[schema] = true;
        }

        return connection;
    }

    public static SqliteCommand CreateCommand(SqliteConnection connection, string sql, params (string Name, object? Value)[] parameters)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        foreach (var (name, value) in parameters)
        {
            // A null value becomes DBNull.Value, which ADO.NET needs for SQL NULL.
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        }

        return command;
    }

    public async Task<int> ExecuteAsync(string schema, string sql, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(schema, cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        return await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task<List<T>> QueryAsync<T>(string schema, string sql, Func<SqliteDataReader, T> read, CancellationToken cancellationToken, params (string Name, object? Value)[] parameters)
    {
        await using var connection = await OpenAsync(schema, cancellationToken).ConfigureAwait(false);
        await using var command = CreateCommand(connection, sql, parameters);
        await using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var result = new List<T>();
        // All rows are read while the connection is open, so read must copy values out rather than
        // keep the reader.
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            result.Add(read(reader));
        }

        return result;
    }
}
