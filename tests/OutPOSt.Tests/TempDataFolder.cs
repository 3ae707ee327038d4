using System;
using System.IO;
using Microsoft.Data.Sqlite;
using OutPOSt.Infrastructure;

namespace OutPOSt.Tests;

/// <summary>
/// A temporary data folder set the way the program allows it (the OUTPOST_QA_DATA_DIRECTORY variable that
/// AppPaths reads); Dispose restores the variable, clears the SQLite pools and removes the folder.
/// </summary>
internal sealed class TempDataFolder : IDisposable
{
    private readonly string _previous = Environment.GetEnvironmentVariable(AppPaths.QaDataDirectoryVariable);
    private IDisposable _database;

    internal TempDataFolder(string prefix)
    {
        Folder = Path.Combine(Path.GetTempPath(), prefix + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Folder);
        Environment.SetEnvironmentVariable(AppPaths.QaDataDirectoryVariable, Folder);
    }

    internal string Folder { get; }

    /// <summary>
    /// Lays out the data folder and creates the database in it; with <paramref name="bindToContext"/> the
    /// current context works on that database file until Dispose.
    /// </summary>
    internal TempDataFolder WithDatabase(bool bindToContext = true)
    {
        AppPaths.EnsureDataLayoutAndMigrateLegacy();
        if (bindToContext) _database = Database.UseDatabasePathForCurrentContext(AppPaths.DatabasePath);
        Database.Initialize();
        return this;
    }

    public void Dispose()
    {
        _database?.Dispose();
        SqliteConnection.ClearAllPools();
        Environment.SetEnvironmentVariable(AppPaths.QaDataDirectoryVariable, _previous);
        try { Directory.Delete(Folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }
}
