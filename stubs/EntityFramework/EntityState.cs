// Stand-in for Entity Framework 6's System.Data.Entity.EntityState (EF6 cannot run here).
namespace System.Data.Entity
{
    public enum EntityState
    {
        Detached = 1,
        Unchanged = 2,
        Added = 4,
        Deleted = 8,
        Modified = 16
    }
}
