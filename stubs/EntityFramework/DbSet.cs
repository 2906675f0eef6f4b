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
        private readonly DbContext _context;
        private List<TEntity> _items;
        private IQueryable<TEntity> _query;

        internal DbSet(DbContext context)
        {
            _context = context;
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
            _items = _context.TrackLoaded(map, loaded);
            _query = _items.AsQueryable();
            return _items;
        }

        public Type ElementType { get { return typeof(TEntity); } }
        public Expression Expression { get { Load(); return _query.Expression; } }
        public IQueryProvider Provider { get { if (_query == null) Load(); return _query.Provider; } }

        public IEnumerator<TEntity> GetEnumerator() { return Load().GetEnumerator(); }
        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }

        public virtual TEntity Add(TEntity entity)
        {
            _context.SetState(entity, EntityState.Added);
            return entity;
        }

        public virtual TEntity Remove(TEntity entity)
        {
            _context.SetState(entity, EntityState.Deleted);
            return entity;
        }

        public virtual IEnumerable<TEntity> RemoveRange(IEnumerable<TEntity> entities)
        {
            var list = entities.ToList();
            foreach (var entity in list) Remove(entity);
            return list;
        }

        void IInternalSet.Include(object entity)
        {
            if (_items != null && !_items.Any(e => ReferenceEquals(e, entity))) _items.Add((TEntity)entity);
        }

        void IInternalSet.Exclude(object entity)
        {
            if (_items != null) _items.RemoveAll(e => ReferenceEquals(e, entity));
        }
    }
}
