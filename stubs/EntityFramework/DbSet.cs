// Stand-in for Entity Framework 6's System.Data.Entity.DbSet<T> (EF6 cannot run here): each query reads all
// rows of the entity's table, tracks them in its DbContext, and runs LINQ over that list in memory.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using TrainingManager.Stubs;

namespace System.Data.Entity
{
    internal interface IInternalSet
    {
        void Include(object entity);
        void Exclude(object entity);
    }

    public class DbSet<TEntity> : IQueryable<TEntity>, IEnumerable<TEntity>, IInternalSet where TEntity : class
    {
        private readonly DbContext context;
        private List<TEntity> items;
        private IQueryable<TEntity> query;

        internal DbSet(DbContext context)
        {
            this.context = context;
        }

        /// <summary>
        /// Reads the table afresh, as each EF query goes to the database; rows this context already
        /// tracks keep their tracked instance.
        /// </summary>
        private List<TEntity> Load()
        {
            var loaded = new List<TEntity>();
            var map = EntityMap.For(typeof(TEntity));
            using (var connection = SqliteDatabase.Open())
            using (var command = connection.CreateCommand())
            {
                command.CommandText = "SELECT * FROM " + map.QuotedTable;
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) loaded.Add((TEntity)map.Materialize(reader));
            }
            items = context.TrackLoaded(map, loaded);
            query = items.AsQueryable();
            return items;
        }

        private List<TEntity> Items { get { return items ?? Load(); } }

        public Type ElementType { get { return typeof(TEntity); } }
        public Expression Expression { get { Load(); return query.Expression; } }
        public IQueryProvider Provider { get { if (query == null) Load(); return query.Provider; } }

        public IEnumerator<TEntity> GetEnumerator() { return Load().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public virtual TEntity Add(TEntity entity)
        {
            context.SetState(entity, EntityState.Added);
            return entity;
        }

        public virtual IEnumerable<TEntity> AddRange(IEnumerable<TEntity> entities)
        {
            var list = entities.ToList();
            foreach (var entity in list) Add(entity);
            return list;
        }

        public virtual TEntity Remove(TEntity entity)
        {
            context.SetState(entity, EntityState.Deleted);
            return entity;
        }

        public virtual IEnumerable<TEntity> RemoveRange(IEnumerable<TEntity> entities)
        {
            var list = entities.ToList();
            foreach (var entity in list) Remove(entity);
            return list;
        }

        public virtual TEntity Find(params object[] keyValues)
        {
            var map = EntityMap.For(typeof(TEntity));
            if (map.Keys.Count == 0 || keyValues == null || keyValues.Length != map.Keys.Count)
                throw new ArgumentException("Find needs one value for each key property of " + typeof(TEntity).Name + ".");
            var wanted = map.KeyString(keyValues.Select((v, i) => EntityMap.FromDb(v, map.Keys[i].Property.PropertyType)).ToArray());
            return Items.FirstOrDefault(e => map.KeyString(e) == wanted && context.GetState(e) != EntityState.Deleted)
                   ?? (TEntity)context.FindAdded(map, wanted);
        }

        void IInternalSet.Include(object entity)
        {
            if (items != null && !items.Any(e => ReferenceEquals(e, entity))) items.Add((TEntity)entity);
        }

        void IInternalSet.Exclude(object entity)
        {
            if (items != null) items.RemoveAll(e => ReferenceEquals(e, entity));
        }
    }
}
