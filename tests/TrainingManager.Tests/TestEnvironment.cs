using System;
using System.Configuration;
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
        private static readonly object Lock = new object();
        private static bool registered;
        private static string repoRoot;

        /// <summary>The repository's root folder (the one holding TrainingManager.slnx).</summary>
        public static string RepoRoot
        {
            get
            {
                if (repoRoot != null) return repoRoot;
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (dir != null && !File.Exists(Path.Combine(dir.FullName, "TrainingManager.slnx"))) dir = dir.Parent;
                if (dir == null) throw new InvalidOperationException("TrainingManager.slnx not found above " + AppDomain.CurrentDomain.BaseDirectory);
                return repoRoot = dir.FullName;
            }
        }

        /// <summary>
        /// Makes a fresh database from schema.sql and seed.sql, points TRAININGMANAGER_DB at it,
        /// sets the site's culture (en-GB) and registers the IoC defaults once; returns the database file.
        /// </summary>
        public static string Prepare()
        {
            lock (Lock)
            {
                if (ConfigurationManager.AppSettings["SystemName"] == null)
                    throw new InvalidOperationException("The test configuration (TrainingManager.Tests.dll.config) is not loaded.");

                var culture = CultureInfo.GetCultureInfo("en-GB");
                CultureInfo.DefaultThreadCurrentCulture = CultureInfo.DefaultThreadCurrentUICulture = culture;
                Thread.CurrentThread.CurrentCulture = Thread.CurrentThread.CurrentUICulture = culture;

                var file = Path.Combine(Path.GetTempPath(), "trainingmanager-test-" + Guid.NewGuid().ToString("N") + ".db");
                var appData = Path.Combine(RepoRoot, "src", "App_Data");
                TrainingManager.Stubs.SqliteDatabase.Create(file, Path.Combine(appData, "schema.sql"), Path.Combine(appData, "seed.sql"));
                Environment.SetEnvironmentVariable("TRAININGMANAGER_DB", file);

                if (!registered)
                {
                    SYNEMEX.Library.Domain.IoC.RegisterDefaults();
                    registered = true;
                }
                return file;
            }
        }
    }
}
