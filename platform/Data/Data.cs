/*
 * Provides the database access used across the platform, all of it on the SQLite connection that
 * SqliteDatabase.Open returns. DB copies the text and parameters of a SqlCommand built for SQL
 * Server's client onto a SQLite command, and returns a reader that closes its connection. Store
 * gives generic read, query, save and delete helpers. Each of its calls opens and disposes its own
 * DbContext, so the entities it returns are detached and Save or Delete must be told their state.
 * Nulls are written as DBNull, and Guids as hyphenated text.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.SqlClient;
using System.Data.SQLite;
using System.Linq;
using TrainingManager.Stubs;

namespace SYNEMEX.Data
{
    /// <summary>
    /// Opens connections on the application's database ("defaultDatabase").
    /// </summary>
    public interface IDatabaseProvider
    {
        DbConnection CreateOpenConnection(string connectionStringName);
    }

    public class DatabaseProvider : IDatabaseProvider
    {
        public DbConnection CreateOpenConnection(string connectionStringName)
        {
            // Every call opens a new connection, which the caller owns and must close.
            return SqliteDatabase.Open();
        }
    }

    /// <summary>
    /// Runs commands written for SQL Server's client on the application's database.
    /// </summary>
    public static class DB
    {
        /// <summary>
        /// Runs the command's text with its parameters; the connection closes with the reader.
        /// </summary>
        public static DbDataReader ExecuteReader(SqlCommand command)
        {
            var connection = SqliteDatabase.Open();
            var sqliteCommand = connection.CreateCommand();
            sqliteCommand.CommandText = command.CommandText;
            foreach (SqlParameter parameter in command.Parameters)
            {
                // ToDbValue binds null as DBNull and a Guid as its hyphenated text. Parameter
                // names are copied as they are, so they must match the names in the command text.
                sqliteCommand.Parameters.AddWithValue(parameter.ParameterName, Store.ToDbValue(parameter.Value));
            }
            // CloseConnection ties the connection to the reader: disposing the reader closes it.
            return sqliteCommand.ExecuteReader(CommandBehavior.CloseConnection);
        }

        public static void CloseConnection(DbConnection connection)
        {
            // A null or already closed connection is left alone, so calling this twice does no
            // harm.
            if (connection != null && connection.State != ConnectionState.Closed)
            {
                connection.Close();
            }
        }
    }

    /// <summary>
    /// Reads and writes the platform's mapped classes through a short-lived context.
    /// </summary>
    internal static class Store
    {
        public static List<T> All<T>() where T : class
        {
            using (var context = new DbContext())
            {
                // The list is built before the context is disposed, so the entities it holds are
                // no longer tracked.
                return context.Set<T>().ToList();
            }
        }

        public static List<T> Where<T>(Func<T, bool> predicate) where T : class
        {
            // Every row of T is loaded first and then filtered in memory, so the predicate can be
            // any C# code.
            return All<T>().Where(predicate).ToList();
        }

        public static T First<T>(Func<T, bool> predicate) where T : class
        {
            return All<T>().FirstOrDefault(predicate);
        }

        public static List<T> Query<T>(string sql, params object[] parameters)
        {
            using (var context = new DbContext())
            {
                // Arguments are bound by position as @p0, @p1 and so on. For example,
                // Query<T>("... where id = @p0", id) binds id.
                return context.Database.SqlQuery<T>(sql, parameters.Select(ToParameter).ToArray()).ToList();
            }
        }

        public static void Save<T>(T entity, bool isNew) where T : class
        {
            using (var context = new DbContext())
            {
                // Marking an entity Modified makes EF write every mapped column, not only the
                // changed ones.
                context.Entry(entity).State = isNew ? EntityState.Added : EntityState.Modified;
                context.SaveChanges();
            }
        }

        public static void Delete<T>(IEnumerable<T> entities) where T : class
        {
            using (var context = new DbContext())
            {
                foreach (var entity in entities)
                {
                    // Each entity is marked Deleted in one context, and one SaveChanges removes
                    // them together.
                    context.Entry(entity).State = EntityState.Deleted;
                }
                context.SaveChanges();
            }
        }

        public static object ToDbValue(object value)
        {
            if (value == null) return DBNull.Value;
            if (value is Guid) return ((Guid)value).ToString("D");
            return value;
        }

        static object ToParameter(object value, int index)
        {
            // index is the position that Select supplies, so the first argument becomes @p0.
            return new SQLiteParameter("@p" + index, ToDbValue(value));
        }
    }
}
