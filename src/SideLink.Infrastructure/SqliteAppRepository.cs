/*
 * Stores managed-app records in a single SQLite table, one row per ManagedApp, and maps rows back
 * into models. The constructor builds the connection string and creates the database folder if
 * needed. It then runs the schema setup before returning, so every query can rely on the table and
 * index existing. Each public method opens its own connection, runs one parameterized command and
 * disposes of everything, so no connection is shared between calls. Dates are written as
 * round-trip "O" strings and enums as integers, and ReadAppFromRecord reverses both by column
 * position.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;
using SideLink.Core.Interfaces;
using SideLink.Core.Models;

namespace SideLink.Infrastructure;

public class SqliteAppRepository : IAppRepository
{
    /// <summary>
    /// Built once in the constructor; ReadWriteCreate lets SQLite create the database file on first
    /// open if it does not exist yet.
    /// </summary>
    private readonly string _connectionString;

    private readonly ILogger<SqliteAppRepository> _logger;

    public SqliteAppRepository(string dbFilePath, ILogger<SqliteAppRepository> logger)
    {
        _logger = logger;
        // For a bare file name such as "apps.db" the directory part is empty, so no folder is
        // created and the file is opened relative to the working directory.
        string directoryName = Path.GetDirectoryName(dbFilePath);
        if (!string.IsNullOrWhiteSpace(directoryName) && !Directory.Exists(directoryName))
        {
            Directory.CreateDirectory(directoryName);
        }

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = dbFilePath,
            Mode = SqliteOpenMode.ReadWriteCreate
        }.ToString();
        // Runs synchronously inside the constructor, so a failure to open or create the database
        // surfaces as an exception from construction.
        InitializeDatabase();
    }

    /// <summary>
    /// Both statements use IF NOT EXISTS, so running this on every construction against an existing
    /// file leaves its rows and index untouched. The composite index backs the bundle-and-device
    /// lookup in GetAppByBundleIdAsync.
    /// </summary>
    private void InitializeDatabase()
    {
        using SqliteConnection sqliteConnection = new SqliteConnection(_connectionString);
        sqliteConnection.Open();
        using SqliteCommand sqliteCommand = sqliteConnection.CreateCommand();
        sqliteCommand.CommandText = "\n            CREATE TABLE IF NOT EXISTS ManagedApps (\n                Id TEXT PRIMARY KEY,\n                BundleIdentifier TEXT NOT NULL,\n                AppName TEXT NOT NULL,\n                Version TEXT NOT NULL,\n                OriginalIpaPath TEXT,\n                IconBase64 TEXT,\n                InstalledAt TEXT NOT NULL,\n                LastRefreshedAt TEXT,\n                SigningMethod INTEGER NOT NULL,\n                ExpirationDate TEXT,\n                Status INTEGER NOT NULL,\n                DeviceUdid TEXT NOT NULL,\n                LastErrorMessage TEXT\n            );\n            CREATE INDEX IF NOT EXISTS IX_ManagedApps_BundleDevice ON ManagedApps (BundleIdentifier, DeviceUdid);\n        ";
        sqliteCommand.ExecuteNonQuery();
    }

    public async Task<IReadOnlyList<ManagedApp>> GetAllAppsAsync()
    {
        List<ManagedApp> list = new List<ManagedApp>();
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        // Sorting compares the stored "O" strings as text, newest first; for values written with
        // the same offset, text order equals time order.
        command.CommandText = "SELECT Id, BundleIdentifier, AppName, Version, OriginalIpaPath, IconBase64, InstalledAt, LastRefreshedAt, SigningMethod, ExpirationDate, Status, DeviceUdid, LastErrorMessage FROM ManagedApps ORDER BY InstalledAt DESC";
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        while (await reader.ReadAsync())
        {
            // The column order of the SELECT list must match the fixed indexes in
            // ReadAppFromRecord; changing one requires changing the other.
            list.Add(ReadAppFromRecord(reader));
        }

        return list;
    }

    public async Task<ManagedApp?> GetAppByIdAsync(string id)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT Id, BundleIdentifier, AppName, Version, OriginalIpaPath, IconBase64, InstalledAt, LastRefreshedAt, SigningMethod, ExpirationDate, Status, DeviceUdid, LastErrorMessage FROM ManagedApps WHERE Id = @Id";
        command.Parameters.AddWithValue("@Id", id);
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        // Id is the primary key, so at most one row can match; when no row matches, the method
        // returns null.
        if (await reader.ReadAsync())
        {
            return ReadAppFromRecord(reader);
        }

        return null;
    }

    public async Task<ManagedApp?> GetAppByBundleIdAsync(string bundleId, string deviceUdid)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        // The schema does not make the bundle-and-device pair unique, so if several rows match,
        // LIMIT 1 returns one of them without a defined order. The composite index keeps this
        // lookup from scanning the whole table.
        command.CommandText = "SELECT Id, BundleIdentifier, AppName, Version, OriginalIpaPath, IconBase64, InstalledAt, LastRefreshedAt, SigningMethod, ExpirationDate, Status, DeviceUdid, LastErrorMessage FROM ManagedApps WHERE BundleIdentifier = @BundleId AND DeviceUdid = @DeviceUdid LIMIT 1";
        command.Parameters.AddWithValue("@BundleId", bundleId);
        command.Parameters.AddWithValue("@DeviceUdid", deviceUdid);
        using SqliteDataReader reader = await command.ExecuteReaderAsync();
        if (await reader.ReadAsync())
        {
            return ReadAppFromRecord(reader);
        }

        return null;
    }

    public async Task SaveAppAsync(ManagedApp app)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        // This is an upsert keyed on Id: a new Id inserts a row, and an existing Id overwrites
        // every column except InstalledAt. For example, saving the same app twice with different
        // InstalledAt values keeps the first install time.
        command.CommandText = "\n            INSERT INTO ManagedApps (\n                Id, BundleIdentifier, AppName, Version, OriginalIpaPath, IconBase64, InstalledAt, \n                LastRefreshedAt, SigningMethod, ExpirationDate, Status, DeviceUdid, LastErrorMessage\n            ) VALUES (\n                @Id, @BundleIdentifier, @AppName, @Version, @OriginalIpaPath, @IconBase64, @InstalledAt, \n                @LastRefreshedAt, @SigningMethod, @ExpirationDate, @Status, @DeviceUdid, @LastErrorMessage\n            )\n            ON CONFLICT(Id) DO UPDATE SET\n                BundleIdentifier = excluded.BundleIdentifier,\n                AppName = excluded.AppName,\n                Version = excluded.Version,\n                OriginalIpaPath = excluded.OriginalIpaPath,\n                IconBase64 = excluded.IconBase64,\n                LastRefreshedAt = excluded.LastRefreshedAt,\n                SigningMethod = excluded.SigningMethod,\n                ExpirationDate = excluded.ExpirationDate,\n                Status = excluded.Status,\n                DeviceUdid = excluded.DeviceUdid,\n                LastErrorMessage = excluded.LastErrorMessage;\n        ";
        command.Parameters.AddWithValue("@Id", app.Id);
        command.Parameters.AddWithValue("@BundleIdentifier", app.BundleIdentifier);
        command.Parameters.AddWithValue("@AppName", app.AppName);
        command.Parameters.AddWithValue("@Version", app.Version);
        // Nullable strings are sent as DBNull so the column stores SQL NULL, which
        // ReadAppFromRecord turns back into null.
        command.Parameters.AddWithValue("@OriginalIpaPath", app.OriginalIpaPath ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@IconBase64", app.IconBase64 ?? (object)DBNull.Value);
        // The "O" format writes a round-trip ISO 8601 string including the offset, which
        // DateTimeOffset.Parse reads back as the same instant.
        command.Parameters.AddWithValue("@InstalledAt", app.InstalledAt.ToString("O"));
        command.Parameters.AddWithValue("@LastRefreshedAt", app.LastRefreshedAt.HasValue ? app.LastRefreshedAt.Value.ToString("O") : DBNull.Value);
        // Enums are stored as their integer values, so renumbering members of SigningMethodType or
        // AppLifecycleStatus changes the meaning of rows already stored.
        command.Parameters.AddWithValue("@SigningMethod", (int)app.SigningMethod);
        command.Parameters.AddWithValue("@ExpirationDate", app.ExpirationDate.HasValue ? app.ExpirationDate.Value.ToString("O") : DBNull.Value);
        command.Parameters.AddWithValue("@Status", (int)app.Status);
        command.Parameters.AddWithValue("@DeviceUdid", app.DeviceUdid);
        command.Parameters.AddWithValue("@LastErrorMessage", app.LastErrorMessage ?? (object)DBNull.Value);
        await command.ExecuteNonQueryAsync();
    }

    public async Task DeleteAppAsync(string id)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        // Deleting an Id that does not exist affects no rows and raises no error.
        command.CommandText = "DELETE FROM ManagedApps WHERE Id = @Id";
        command.Parameters.AddWithValue("@Id", id);
        await command.ExecuteNonQueryAsync();
    }

    public async Task UpdateStatusAsync(string id, AppLifecycleStatus status, string? errorMessage = null)
    {
        using SqliteConnection connection = new SqliteConnection(_connectionString);
        await connection.OpenAsync();
        using SqliteCommand command = connection.CreateCommand();
        // LastErrorMessage is overwritten on every call, so calling without an errorMessage clears
        // any earlier message. An unknown Id updates nothing.
        command.CommandText = "UPDATE ManagedApps SET Status = @Status, LastErrorMessage = @Msg WHERE Id = @Id";
        command.Parameters.AddWithValue("@Status", (int)status);
        command.Parameters.AddWithValue("@Msg", errorMessage ?? (object)DBNull.Value);
        command.Parameters.AddWithValue("@Id", id);
        await command.ExecuteNonQueryAsync();
    }

    /// <summary>
    /// Reads by column index in the order of the SELECT lists above. Nullable columns are checked
    /// with IsDBNull first, while NOT NULL columns are read directly.
    /// </summary>
    private static ManagedApp ReadAppFromRecord(SqliteDataReader reader)
    {
        return new ManagedApp
        {
            Id = reader.GetString(0),
            BundleIdentifier = reader.GetString(1),
            AppName = reader.GetString(2),
            Version = reader.GetString(3),
            OriginalIpaPath = reader.IsDBNull(4) ? null : reader.GetString(4),
            IconBase64 = reader.IsDBNull(5) ? null : reader.GetString(5),
            InstalledAt = DateTimeOffset.Parse(reader.GetString(6)),
            LastRefreshedAt = reader.IsDBNull(7) ? null : DateTimeOffset.Parse(reader.GetString(7)),
            SigningMethod = (SigningMethodType)reader.GetInt32(8),
            ExpirationDate = reader.IsDBNull(9) ? null : DateTimeOffset.Parse(reader.GetString(9)),
            Status = (AppLifecycleStatus)reader.GetInt32(10),
            DeviceUdid = reader.GetString(11),
            LastErrorMessage = reader.IsDBNull(12) ? null : reader.GetString(12)
        };
    }
}
