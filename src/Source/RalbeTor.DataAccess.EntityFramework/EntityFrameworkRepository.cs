/*
 * Generic EF6 repository over one DbContext. Writes only change entity state in the context, and
 * nothing reaches the database until the context is saved. Reads run their query at once and
 * return a list.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;

namespace RalbeTor.DataAccess.EntityFramework
{
    public class EntityFrameworkRepository<TEntity> where TEntity : class
    {
        private readonly DbContext context;

        public EntityFrameworkRepository(DbContext context)
        {
            this.context = context;
        }

        public void Insert(TEntity item)
        {
            // Uses the item's runtime type rather than TEntity, so a derived item is added to its
            // own set.
            context.Set(item.GetType()).Add(item);
        }

        public void InsertAll(IEnumerable<TEntity> items)
        {
            foreach (var item in items)
            {
                Insert(item);
            }
        }

        public void Reload(TEntity item)
        {
            context.Entry(item).Reload();
        }

        public void Update(TEntity item)
        {
            // Marking the whole entry Modified makes the next save write every mapped column,
            // including unchanged ones.
            context.Entry(item).State = EntityState.Modified;
        }

        public TEntity GetByKey(object key)
        {
            // Find looks among the context's tracked entities before querying, and returns null
            // when no row has the key.
            return context.Set<TEntity>().Find(key);
        }

        public void Delete(object key)
        {
            // For a key with no row, GetByKey gives null and Entry(null) then throws
            // ArgumentNullException.
            Delete(GetByKey(key));
        }

        public void Delete(TEntity item)
        {
            context.Entry(item).State = EntityState.Deleted;
        }

        public void Delete(Expression<Func<TEntity, bool>> filter)
        {
            // Loads every matching row before marking each one deleted; a null filter matches all
            // rows.
            Delete(Get(filter));
        }

        public void Delete(IEnumerable<TEntity> list)
        {
            // ToList fixes the items first, so a lazy query passed in is not enumerated again
            // while entity states change.
            foreach (var item in list.ToList())
            {
                Delete(item);
            }
        }

        public IEnumerable<T> Get<T>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, T>> selector)
        {
            return Query(filter).Select(selector).ToList();
        }

        public IEnumerable<TEntity> Get(Expression<Func<TEntity, bool>> filter)
        {
            return Query(filter).ToList();
        }

        public IEnumerable<TEntity> SqlQuery(string query, params object[] parameters)
        {
            // Entities returned by SqlQuery on a DbSet are tracked by the context like any other
            // loaded entity.
            return context.Set<TEntity>().SqlQuery(query, parameters).ToList();
        }

        private IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> filter)
        {
            IQueryable<TEntity> query = context.Set<TEntity>();
            return filter == null ? query : query.Where(filter);
        }
    }
}
