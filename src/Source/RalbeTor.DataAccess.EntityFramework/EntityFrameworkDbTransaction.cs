/*
 * Adapts EF6's DbContextTransaction to RalbeTor's IDbTransaction by forwarding Commit, Rollback
 * and Dispose unchanged, so callers of the Core interface never handle EF types.
 */
using System.Data.Entity;

namespace RalbeTor.DataAccess.EntityFramework
{
    public class EntityFrameworkDbTransaction : RalbeTor.Core.IDbTransaction
    {
        private readonly DbContextTransaction transaction;

        public EntityFrameworkDbTransaction(DbContextTransaction transaction)
        {
            this.transaction = transaction;
        }

        public void Commit()
        {
            transaction.Commit();
        }

        public void Rollback()
        {
            transaction.Rollback();
        }

        public void Dispose()
        {
            transaction.Dispose();
        }
    }
}
