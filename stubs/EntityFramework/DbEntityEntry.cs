// Stand-in for Entity Framework 6's System.Data.Entity.Infrastructure.DbEntityEntry<T> (EF6 cannot run here):
// the state of one entity in its context, set through DbContext.Entry(entity).
namespace System.Data.Entity
{
    public class DbEntityEntry<TEntity> where TEntity : class
    {
        private readonly DbContext _context;

        internal DbEntityEntry(DbContext context, TEntity entity)
        {
            _context = context;
            Entity = entity;
        }

        public TEntity Entity { get; private set; }

        public EntityState State
        {
            set { _context.SetState(Entity, value); }
        }
    }
}
