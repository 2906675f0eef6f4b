// Stand-in for Entity Framework 6's System.Data.Entity.DbContext (EF6 cannot run here): tracks the entities
// its DbSets load, add and remove, and SaveChanges writes inserts, deletes and changed columns to the SQLite
// database (TrainingManager.Stubs.SqliteDatabase) in one transaction.
using System.Collections.Generic;
using System.Data.SQLite;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using TrainingManager.Stubs;

namespace System.Data.Entity
{
    public class DbContext : IDisposable
    {
        private sealed class Tracked
        {
            public object Entity;
            public EntityMap Map;
            public EntityState State;
            public object[] Snapshot;
        }

        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object x, object y) { return ReferenceEquals(x, y); }
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }

        private readonly Dictionary<Type, IInternalSet> _sets = new Dictionary<Type, IInternalSet>();
        private readonly List<Tracked> _order = new List<Tracked>();
        private readonly Dictionary<object, Tracked> _tracked = new Dictionary<object, Tracked>(new ByReference());

        public DbContext()
        {
            Database = new Database();
            foreach (var property in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                var type = property.PropertyType;
                if (!type.IsGenericType || type.GetGenericTypeDefinition() != typeof(DbSet<>) || property.GetIndexParameters().Length > 0) continue;
                var setter = property.GetSetMethod(true);
                if (setter != null) setter.Invoke(this, new object[] { GetSet(type.GetGenericArguments()[0]) });
            }
        }

        public Database Database { get; private set; }

        public virtual DbSet<TEntity> Set<TEntity>() where TEntity : class
        {
            return (DbSet<TEntity>)GetSet(typeof(TEntity));
        }

        public DbEntityEntry<TEntity> Entry<TEntity>(TEntity entity) where TEntity : class
        {
            if (entity == null) throw new ArgumentNullException("entity");
            return new DbEntityEntry<TEntity>(this, entity);
        }

        /// <summary>
        /// Returns the sum of rows the SQL statements touched and never checks them; EF6 returns
        /// the number of entries written and throws DbUpdateConcurrencyException when an update or
        /// delete affects no rows.
        /// </summary>
        public virtual int SaveChanges()
        {
            var pending = _order.Where(t => t.State != EntityState.Unchanged || Changed(t).Any()).ToList();
            if (pending.Count == 0) return 0;
            var rows = 0;
            using (var connection = SqliteDatabase.Open())
            using (var transaction = connection.BeginTransaction())
            {
                foreach (var t in pending.Where(t => t.State == EntityState.Deleted)) rows += Delete(connection, t);
                foreach (var t in pending.Where(t => t.State == EntityState.Added)) rows += Insert(connection, t);
                foreach (var t in pending.Where(t => t.State == EntityState.Modified || t.State == EntityState.Unchanged)) rows += Update(connection, t);
                transaction.Commit();
            }
            foreach (var t in pending)
            {
                if (t.State == EntityState.Deleted)
                {
                    Forget(t);
                    continue;
                }
                if (t.State == EntityState.Added) SetFor(t).Include(t.Entity);
                t.State = EntityState.Unchanged;
                t.Snapshot = TakeSnapshot(t);
            }
            return rows;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty in this stub, so disposing changes nothing and the context stays usable; in EF6 it
        /// disposes the internal context, and later use throws ObjectDisposedException.
        /// </summary>
        protected virtual void Dispose(bool disposing) { }

        // ---- tracking, used by DbSet and DbEntityEntry ----

        private IInternalSet GetSet(Type entityType)
        {
            IInternalSet set;
            if (!_sets.TryGetValue(entityType, out set))
            {
                set = (IInternalSet)Activator.CreateInstance(typeof(DbSet<>).MakeGenericType(entityType),
                    BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { this }, null);
                _sets[entityType] = set;
            }
            return set;
        }

        private IInternalSet SetFor(Tracked t) { return GetSet(t.Entity.GetType()); }

        /// <summary>Registers freshly loaded rows, keeping an instance this context already tracks for the same key.</summary>
        internal List<TEntity> TrackLoaded<TEntity>(EntityMap map, List<TEntity> loaded) where TEntity : class
        {
            var known = new Dictionary<string, Tracked>();
            if (map.Keys.Count > 0)
                foreach (var t in _order.Where(t => t.Map == map && t.State != EntityState.Added))
                    known[map.KeyString(t.Entity)] = t;
            var result = new List<TEntity>(loaded.Count);
            foreach (var entity in loaded)
            {
                Tracked existing;
                if (map.Keys.Count > 0 && known.TryGetValue(map.KeyString(entity), out existing))
                {
                    result.Add((TEntity)existing.Entity);
                    continue;
                }
                var t = new Tracked { Entity = entity, Map = map, State = EntityState.Unchanged };
                t.Snapshot = TakeSnapshot(t);
                _order.Add(t);
                _tracked[entity] = t;
                result.Add(entity);
            }
            return result;
        }

        internal void SetState(object entity, EntityState state)
        {
            if (entity == null) throw new ArgumentNullException("entity");
            Tracked t;
            if (!_tracked.TryGetValue(entity, out t))
            {
                if (state == EntityState.Detached) return;
                t = new Tracked { Entity = entity, Map = EntityMap.For(entity.GetType()), State = state };
                if (state != EntityState.Added)
                {
                    // another instance with the same key gives way to this one (an entity bound from a form)
                    var key = t.Map.Keys.Count > 0 ? t.Map.KeyString(entity) : null;
                    var same = key == null ? null : _order.FirstOrDefault(x => x.Map == t.Map && x.State != EntityState.Added && t.Map.KeyString(x.Entity) == key);
                    if (same != null) Forget(same);
                    SetFor(t).Include(entity);
                }
                _order.Add(t);
                _tracked[entity] = t;
            }
            else if (state == EntityState.Detached)
            {
                Forget(t);
                return;
            }
            else if (state == EntityState.Deleted && t.State == EntityState.Added)
            {
                Forget(t);
                return;
            }
            else if (state == EntityState.Added && t.State == EntityState.Deleted)
            {
                state = EntityState.Unchanged;
            }
            t.State = state;
            if (state == EntityState.Unchanged) t.Snapshot = TakeSnapshot(t);
        }

        private void Forget(Tracked t)
        {
            _tracked.Remove(t.Entity);
            _order.Remove(t);
            SetFor(t).Exclude(t.Entity);
        }

        private static object[] TakeSnapshot(Tracked t)
        {
            return t.Map.Columns.Select(c => c.Get(t.Entity)).ToArray();
        }

        /// <summary>The columns whose values differ from the snapshot (all columns when there is none).</summary>
        private static IEnumerable<ColumnMap> Changed(Tracked t)
        {
            for (var i = 0; i < t.Map.Columns.Count; i++)
            {
                if (t.Snapshot == null) { yield return t.Map.Columns[i]; continue; }
                var now = t.Map.Columns[i].Get(t.Entity);
                var before = t.Snapshot[i];
                var bytesNow = now as byte[];
                var bytesBefore = before as byte[];
                var same = bytesNow != null && bytesBefore != null ? bytesNow.SequenceEqual(bytesBefore) : Equals(now, before);
                if (!same) yield return t.Map.Columns[i];
            }
        }

        // ---- SQL ----

        private static int Insert(SQLiteConnection connection, Tracked t)
        {
            var map = t.Map;
            foreach (var key in map.Keys)
            {
                var type = key.Property.PropertyType;
                if ((type == typeof(Guid) || type == typeof(Guid?)) && (key.Get(t.Entity) == null || (Guid)key.Get(t.Entity) == Guid.Empty))
                    key.Property.SetValue(t.Entity, Guid.NewGuid(), null);
            }
            var generated = map.Keys.Count == 1 && map.IsGeneratedKey(map.Keys[0], t.Entity) ? map.Keys[0] : null;
            var columns = map.WritableColumns(connection).Where(c => c != generated).ToList();
            using (var command = connection.CreateCommand())
            {
                command.CommandText = columns.Count == 0
                    ? "INSERT INTO " + map.QuotedTable + " DEFAULT VALUES"
                    : "INSERT INTO " + map.QuotedTable + " (" + string.Join(", ", columns.Select(c => "[" + c.Name + "]")) + ") VALUES ("
                      + string.Join(", ", columns.Select((c, i) => "@v" + i)) + ")";
                for (var i = 0; i < columns.Count; i++) EntityMap.AddParameter(command, "@v" + i, columns[i].Get(t.Entity));
                var rows = command.ExecuteNonQuery();
                if (generated != null)
                {
                    command.CommandText = "SELECT last_insert_rowid()";
                    command.Parameters.Clear();
                    generated.Set(t.Entity, command.ExecuteScalar());
                }
                return rows;
            }
        }

        private static int Update(SQLiteConnection connection, Tracked t)
        {
            var map = t.Map;
            var changed = t.State == EntityState.Modified ? map.Columns : Changed(t).ToList();
            var writable = new HashSet<ColumnMap>(map.WritableColumns(connection));
            var columns = changed.Where(c => writable.Contains(c) && !map.Keys.Contains(c)).ToList();
            if (columns.Count == 0) return 0;
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "UPDATE " + map.QuotedTable + " SET " + string.Join(", ", columns.Select((c, i) => "[" + c.Name + "] = @v" + i))
                                      + WhereKey(command, t);
                for (var i = 0; i < columns.Count; i++) EntityMap.AddParameter(command, "@v" + i, columns[i].Get(t.Entity));
                return command.ExecuteNonQuery();
            }
        }

        private static int Delete(SQLiteConnection connection, Tracked t)
        {
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "DELETE FROM " + t.Map.QuotedTable + WhereKey(command, t);
                return command.ExecuteNonQuery();
            }
        }

        /// <summary>" WHERE key = @k0 ..." with its parameters; Guid and string keys compare without case, as SQL Server does.</summary>
        private static string WhereKey(SQLiteCommand command, Tracked t)
        {
            var map = t.Map;
            // A type without a key fails here only when an update or delete runs; EF6 rejects such
            // an entity type when it builds the model.
            if (map.Keys.Count == 0)
                throw new InvalidOperationException("Entity type " + map.Type.Name + " has no key ([Key], Id or " + map.Type.Name + "Id), so it cannot be updated or deleted.");
            var parts = new List<string>();
            for (var i = 0; i < map.Keys.Count; i++)
            {
                var key = map.Keys[i];
                var type = Nullable.GetUnderlyingType(key.Property.PropertyType) ?? key.Property.PropertyType;
                var nocase = type == typeof(Guid) || type == typeof(string) ? " COLLATE NOCASE" : "";
                parts.Add("[" + key.Name + "] = @k" + i + nocase);
                EntityMap.AddParameter(command, "@k" + i, key.Get(t.Entity));
            }
            return " WHERE " + string.Join(" AND ", parts);
        }
    }
}
