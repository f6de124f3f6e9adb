/*
 * Abstract data context that concrete providers fill in. The Do* methods only stage work or run
 * queries. The public Insert, InsertAll, Update and Delete methods each pair one Do* call with one
 * SaveChanges, so every public write is saved at once, and InsertAll saves its whole batch
 * together. Transactions, validation and the raw-SQL, routine, bulk and JSON operations are all
 * left to the subclass.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;

namespace RalbeTor.Core
{
    public abstract class QueryableDataContext : IDisposable
    {
        /// <summary>
        /// A plain settable value. GetCommandTimeout is abstract, so whether it reports this
        /// property is up to the subclass; Program reads null as the provider default.
        /// </summary>
        public int? CommandTimeout { get; set; }

        public abstract DbConnection Connection { get; }

        public abstract String GetConnectionString();

        public abstract int? GetCommandTimeout();

        public abstract IEnumerable<EntityRelation> GetEntityRelations(Type type);

        public abstract void Dispose();

        #region Database Actions

        public abstract void DoInsert<TEntity>(TEntity item) where TEntity : class;

        public abstract void DoReload<TEntity>(TEntity item) where TEntity : class;

        public abstract void DoInsertAll<TEntity>(IEnumerable<TEntity> items) where TEntity : class;

        public abstract void DoUpdate<TEntity>(TEntity item) where TEntity : class;

        public abstract TEntity DoGetByKey<TEntity>(object key) where TEntity : class;

        public abstract void DoDelete<TEntity>(object key) where TEntity : class;

        public abstract void DoDelete<TEntity>(TEntity item) where TEntity : class;

        /// <summary>
        /// The filter defaults to null here, while the public Delete(filter) wrapper below has no
        /// default and needs one passed.
        /// </summary>
        public abstract void DoDelete<TEntity>(Expression<Func<TEntity, bool>> filter = null) where TEntity : class;

        public abstract void DoDelete<TEntity>(IEnumerable<TEntity> list) where TEntity : class;

        /// <summary>
        /// The WithDeleted variants are separate abstract methods, so a subclass can leave rows out
        /// of DoGet that these still return. The two-type-argument forms project each row through
        /// selector.
        /// </summary>
        public abstract IEnumerable<T> DoGet<TEntity, T>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, T>> selector) where TEntity : class;

        public abstract IEnumerable<T> DoGetWithDeleted<TEntity, T>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, T>> selector) where TEntity : class;

        public abstract IEnumerable<TEntity> DoGet<TEntity>(Expression<Func<TEntity, bool>> filter) where TEntity : class;

        public abstract IEnumerable<TEntity> DoGetWithDeleted<TEntity>(Expression<Func<TEntity, bool>> filter) where TEntity : class;

        public abstract IEnumerable<TEntity> DoSqlQuery<TEntity>(string query, params object[] parameters) where TEntity : class;

        #endregion

        #region Save Changes

        /// <summary>
        /// Each public write below calls this straight after its Do* step.
        /// </summary>
        protected abstract void SaveChanges();

        /// <summary>
        /// Insert and InsertAll stage through these protected steps, which forward to DoInsert and
        /// DoInsertAll.
        /// </summary>
        protected void ResolveInsert<TEntity>(TEntity item) where TEntity : class
        {
            DoInsert(item);
        }

        protected void ResolveInsertAll<TEntity>(IEnumerable<TEntity> items) where TEntity : class
        {
            DoInsertAll(items);
        }

        public void Insert<TEntity>(TEntity item) where TEntity : class
        {
            ResolveInsert(item);
            SaveChanges();
        }

        public void InsertAll<TEntity>(IEnumerable<TEntity> items) where TEntity : class
        {
            ResolveInsertAll(items);
            SaveChanges();
        }

        public void Update<TEntity>(TEntity item) where TEntity : class
        {
            DoUpdate(item);
            SaveChanges();
        }

        /// <summary>
        /// All four overloads share one type argument. With Delete&lt;T&gt;(x), a list of T picks
        /// the IEnumerable overload over the object-key one, and a lambda picks the filter one, as
        /// Program shows.
        /// </summary>
        public void Delete<TEntity>(object key) where TEntity : class
        {
            DoDelete<TEntity>(key);
            SaveChanges();
        }

        public void Delete<TEntity>(TEntity item) where TEntity : class
        {
            DoDelete(item);
            SaveChanges();
        }

        public void Delete<TEntity>(Expression<Func<TEntity, bool>> filter) where TEntity : class
        {
            DoDelete(filter);
            SaveChanges();
        }

        public void Delete<TEntity>(IEnumerable<TEntity> list) where TEntity : class
        {
            DoDelete(list);
            SaveChanges();
        }

        #endregion

        #region Transactions

        /// <summary>
        /// IDbTransaction here is RalbeTor.Core's own interface. It wins over
        /// System.Data.IDbTransaction because types in the enclosing namespace take precedence over
        /// using directives.
        /// </summary>
        public abstract IDbTransaction BeginTransaction(IsolationLevel isolationLevel);

        public abstract IDbTransaction BeginTransaction();

        /// <summary>
        /// Commit and Rollback are also exposed on the context itself; Program's second context
        /// rolls back this way instead of through the returned transaction.
        /// </summary>
        public abstract void Commit();

        public abstract void Rollback();

        #endregion

        /// <summary>
        /// Takes no arguments. Program calls it after staging an item with DoInsert and catches the
        /// exception for the rule that item breaks.
        /// </summary>
        public abstract void Validate();

        #region Extended Database Operations

        public abstract DataTable SelectQuery(string query, params object[] parameters);

        /// <summary>
        /// Program passes a second connection string for the same database to the overloads that
        /// take one.
        /// </summary>
        public abstract DataTable SelectQuery(string connectionString, string query, params object[] parameters);

        public abstract IEnumerable<T> SelectQuery<T>(string query, params object[] parameters);

        public abstract int ExecuteStoreCommand(string query, params object[] parameters);

        public abstract IEnumerable<T> ExecuteStoredProcedure<T>(string storedProcedureName, params object[] parameters);

        public abstract int ExecuteStoredProcedure(string storedProcedureName, params object[] parameters);

        public abstract T ExecuteScalarFunction<T>(string functionName, params object[] parameters);

        public abstract IEnumerable<T> ExecuteTableValuedFunction<T>(string functionName, params object[] parameters);

        public abstract int ExecuteSqlCommand(string sqlQuery, params object[] parameters);

        public abstract void BulkInsert(string connectionString, DataTable table, string tableName);

        public abstract void BulkInsert(DataTable table, string tableName);

        /// <summary>
        /// These expect the query itself to produce JSON, as Program's FOR JSON PATH query does;
        /// they return it as text, as a JArray, or mapped to T.
        /// </summary>
        public abstract string SelectQueryAsJsonString(string query, params object[] parameters);

        public abstract string SelectQueryAsJsonString(string connectionString, string query, params object[] parameters);

        public abstract JArray SelectQueryAsJson(string query, params object[] parameters);

        public abstract IEnumerable<T> SelectQueryAsJson<T>(string query, params object[] parameters);

        #endregion
    }
}
