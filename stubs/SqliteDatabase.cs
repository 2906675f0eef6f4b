// Stand-in for SQL Server, which cannot run here: the one connection factory that the EF stand-in,
// SYNEMEX.Data.DB and IDatabaseProvider use. It opens the SQLite file named by the connection string
// "defaultDatabase" (or the TRAININGMANAGER_DB environment variable) attached as "dbo" on an
// in-memory main database, so that the given SQL's dbo.* names resolve unchanged.
using System;
using System.Configuration;
using System.Data.SQLite;
using System.IO;

namespace TrainingManager.Stubs
{
    public static class SqliteDatabase
    {
        public static string FilePath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("TRAININGMANAGER_DB");
                if (string.IsNullOrEmpty(path))
                {
                    var setting = ConfigurationManager.ConnectionStrings["defaultDatabase"];
                    var builder = new SQLiteConnectionStringBuilder(setting != null ? setting.ConnectionString : "Data Source=|DataDirectory|TrainingManager.db");
                    var dataDirectory = AppDomain.CurrentDomain.GetData("DataDirectory") as string
                                        ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
                    path = builder.DataSource.Replace("|DataDirectory|", dataDirectory + Path.DirectorySeparatorChar);
                }
                return Path.GetFullPath(path);
            }
        }

        public static SQLiteConnection Open()
        {
            var connection = new SQLiteConnection("Data Source=:memory:;BinaryGUID=False;Default Timeout=30");
            connection.Open();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "ATTACH DATABASE @file AS dbo; PRAGMA busy_timeout = 30000;";
                command.Parameters.AddWithValue("@file", FilePath);
                command.ExecuteNonQuery();
            }
            return connection;
        }
    }
}
