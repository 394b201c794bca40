/*
 * Gives each test its own temporary data folder through an environment variable and a database
 * path scoped to the current context, and on disposal undoes both and deletes the folder.
 */
using System;
using System.IO;
using NorvaFen.Infrastructure;

namespace NorvaFen.Tests
{
    // Points AppPaths and Database at a fresh temporary data folder for one test.
    public sealed class TestData : IDisposable
    {
        private readonly IDisposable _databaseScope;

        public TestData(bool initialize = true)
        {
            Directory = Path.Combine(Path.GetTempPath(), "norvafen-tests", Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Directory);
            // The variable is set before AppPaths.DatabasePath is read on the next line, so the
            // scoped path resolves inside the new folder.
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", Directory);
            _databaseScope = Database.UseDatabasePathForCurrentContext(AppPaths.DatabasePath);
            if (initialize)
            {
                Database.Initialize();
            }
        }

        public string Directory { get; }

        public void Dispose()
        {
            _databaseScope.Dispose();
            // Pooled SQLite connections can keep the database file open, which would make the
            // folder delete below fail.
            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
            Environment.SetEnvironmentVariable("NORVAFEN_QA_DATA_DIRECTORY", null);
            // Any delete error is swallowed, so cleanup never fails a test.
            try { System.IO.Directory.Delete(Directory, true); } catch { }
        }
    }
}
