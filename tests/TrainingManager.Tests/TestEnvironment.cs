using System;
using System.Configuration;
using System.Data.SQLite;
using System.Globalization;
using System.IO;
using System.Threading;
using Xunit;

// The site fixture and the in-process database (TRAININGMANAGER_DB) are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TrainingManager.Tests
{
    /// <summary>Readies the in-process parts: configuration, the IoC registration and a fresh database.</summary>
    public static class TestEnvironment
    {
        private static readonly object _lock = new object();
        private static bool _registered;
        private static string _repoRoot;

        /// <summary>The repository's root folder (the one holding TrainingManager.slnx).</summary>
        public static string RepoRoot
        {
            get
            {
                if (_repoRoot != null) return _repoRoot;
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "TrainingManager.slnx"))) dir = dir.Parent;
                if (dir == null) throw new InvalidOperationException("TrainingManager.slnx not found above " + AppDomain.CurrentDomain.BaseDirectory);
                return _repoRoot = dir.FullName;
            }
        }

        /// <summary>
        /// Makes a fresh database from schema.sql and seed.sql, points TRAININGMANAGER_DB at it,
        /// sets the site's culture (en-GB) and registers the IoC defaults once; returns the database file.
        /// </summary>
        public static string Prepare()
        {
            lock (_lock)
            {
                if (ConfigurationManager.AppSettings["SystemName"] == null)
                    throw new InvalidOperationException("The test configuration (TrainingManager.Tests.dll.config) is not loaded.");

                var culture = CultureInfo.GetCultureInfo("en-GB");
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;

                var file = Path.Combine(Path.GetTempPath(), "trainingmanager-test-" + Guid.NewGuid().ToString("N") + ".db");
                var appData = Path.Combine(RepoRoot, "src", "App_Data");
                using (var connection = new SQLiteConnection("Data Source=" + file + ";BinaryGUID=False"))
                using (var command = connection.CreateCommand())
                {
                    connection.Open();
                    command.CommandText = File.ReadAllText(Path.Combine(appData, "schema.sql")) + File.ReadAllText(Path.Combine(appData, "seed.sql"));
                    command.ExecuteNonQuery();
                }
                Environment.SetEnvironmentVariable("TRAININGMANAGER_DB", file);

                if (!_registered)
                {
                    SYNEMEX.Library.Domain.IoC.RegisterDefaults();
                    _registered = true;
                }
                return file;
            }
        }

        /// <summary>Runs SQL on the test database, with the values as @p0, @p1...; returns the rows changed.</summary>
        public static int Execute(string sql, params object[] values)
        {
            using (var connection = TrainingManager.Stubs.SqliteDatabase.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = sql;
                for (var i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i] is Guid ? values[i].ToString() : values[i] ?? DBNull.Value);
                return command.ExecuteNonQuery();
            }
        }
    }
}
