/*
 * Maps the data-context contract onto an Entity Framework DbContext that one instance creates,
 * shares and disposes. The CRUD methods each wrap the shared context in a short-lived
 * EntityFrameworkRepository, and the DoGet methods add a not-deleted predicate for soft-delete
 * entities. SaveChanges stamps date, user and session fields, records audit logs for audited
 * entities, and turns deletions of soft-delete entities into updates. It then saves, writes the
 * logs and their details in two more saves, and notifies handlers. The raw SQL helpers build
 * SqlParameters through GetDbParameters and run on the context's connection, joining its current
 * transaction when there is one, or on a new connection when a different connection string is
 * passed.
 */
using RalbeTor.Core;
using RalbeTor.Core.Extensions;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Mapping;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace RalbeTor.DataAccess.EntityFramework
{
    /// <summary>
    /// The IObjectContextAdapter constraint lets context.ObjectContext resolve on the type
    /// parameter itself, which the metadata, key and store-query code relies on; new() supports the
    /// unnamed construction path.
    /// </summary>
    public abstract class EntityFrameworkDataContext<TDbContext> : QueryableDataContext
        where TDbContext : DbContext, IObjectContextAdapter, new()
    {
        /// <summary>
        /// Every repository, query and transaction in this class goes through this one context; it
        /// is set once in the constructor and disposed in Dispose.
        /// </summary>
        private TDbContext context;

        public TDbContext Context
        {
            get { return context; }
        }

        /// <summary>
        /// Passing null leads the other constructor to the parameterless TDbContext constructor.
        /// </summary>
        public EntityFrameworkDataContext()
            : this(null)
        {
        }

        /// <summary>
        /// Returns null rather than throwing when the context or its connection is missing.
        /// </summary>
        public override String GetConnectionString()
        {
            if (context != null && context.Database != null && context.Database.Connection != null)
            {
                return context.Database.Connection.ConnectionString;
            }
            return null;
        }

        /// <summary>
        /// Returns the Database timeout, which is itself nullable, so a context that never set one
        /// yields null.
        /// </summary>
        public override int? GetCommandTimeout()
        {
            if (context != null && context.Database != null)
            {
                return context.Database.CommandTimeout;
            }
            return null;
        }

        /// <summary>
        /// A null or empty name uses new TDbContext(); any other value goes to Activator, so
        /// TDbContext then needs a public constructor taking one string, or creation throws.
        /// </summary>
        public EntityFrameworkDataContext(String name)
            : base()
        {
            if (String.IsNullOrEmpty(name))
            {
                context = new TDbContext();
            }
            else
            {
                context = (TDbContext)Activator.CreateInstance(typeof(TDbContext), name);
            }

            // Copies the base CommandTimeout only when the context's own constructor left none, so
            // a timeout the context sets for itself wins.
            if (!Context.Database.CommandTimeout.HasValue)
            {
                Context.Database.CommandTimeout = CommandTimeout;
            }
        }

        #region Relations

        /// <summary>
        /// Gets entity relations.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// Entity Relations (object, column, reference object, reference column)
        /// </returns>
        public override IEnumerable<EntityRelation> GetEntityRelations(Type type)
        {
            // The list is built eagerly, so an unknown type or one with no foreign keys yields an
            // empty list, not null.
            List<EntityRelation> list = new List<EntityRelation>();
            var metadata = context.ObjectContext.MetadataWorkspace;

            // Reads the conceptual model and keeps only foreign-key associations, so independent
            // associations without key properties are never reported.
            var associations = metadata.GetItems<AssociationType>(DataSpace.CSpace).Where(a => a.IsForeignKey);

            foreach (var item in associations)
            {
                foreach (ReferentialConstraint cn in item.ReferentialConstraints)
                {
                    // In a referential constraint, ToProperties sit on the dependent side that
                    // holds the foreign key. Only the first property is read, so a composite key
                    // reports just its first column.
                    var fromProp = cn.ToProperties.First();

                    // Compares the model type's full name with the CLR type's full name as plain
                    // strings, so a relation is found only when the two names are written the
                    // same.
                    if (fromProp.DeclaringType.FullName == type.FullName)
                    {
                        // FromProperties is the principal side; its declaring type is the
                        // referenced entity reported below.
                        var toProp = cn.FromProperties.FirstOrDefault();

                        EntityRelation r = new EntityRelation()
                        {
                            ForeignKeyEntityName = type.Name,
                            ForeignKeyColumnName = fromProp.Name,
                            PrimaryKeyColumnName = toProp.Name,
                            PrimaryKeyEntityFullName = toProp.DeclaringType.FullName,
                            PrimaryKeyEntityName = toProp.DeclaringType.Name
                        };
                        list.Add(r);
                    }
                }
            }

            return list;
        }

        #endregion

        #region Database Actions

        /// <summary>
        /// The same connection object is used by the transaction methods, SelectQuery, BulkInsert
        /// and the JSON queries.
        /// </summary>
        public override System.Data.Common.DbConnection Connection
        {
            get
            {
                return Context.Database.Connection;
            }
        }

        public override void DoInsert<TEntity>(TEntity item)
        {
            // The repository holds no state of its own; tracked changes stay in the shared context
            // until SaveChanges, so repositories made by separate calls act on the same unit of
            // work.
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.Insert(item);
        }

        public override void DoReload<TEntity>(TEntity item)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.Reload(item);
        }

        public override void DoInsertAll<TEntity>(IEnumerable<TEntity> items)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.InsertAll(items);
        }

        public override void DoUpdate<TEntity>(TEntity item)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.Update(item);
        }

        public override TEntity DoGetByKey<TEntity>(object key)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            return repository.GetByKey(key);
        }

        public override void DoDelete<TEntity>(object key)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            // Deletion by key is left to the repository; for soft-delete entities the resulting
            // Deleted state is turned into an update in SaveChanges.
            repository.Delete(key);
        }

        public override void DoDelete<TEntity>(TEntity item)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.Delete(item);
        }

        public override void DoDelete<TEntity>(Expression<Func<TEntity, bool>> filter = null)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            // The filter defaults to null, and the repository decides what a null filter removes.
            repository.Delete(filter);
        }

        public override void DoDelete<TEntity>(IEnumerable<TEntity> list)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            repository.Delete(list);
        }

        public override IEnumerable<T> DoGet<TEntity, T>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, T>> selector)
        {
            Expression<Func<TEntity, bool>> myExpr = filter;

            // The check runs on the TEntity type argument, so an entity whose runtime type
            // implements the interface but whose TEntity does not gets no predicate.
            if (typeof(IEntityWithSoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<IEntityWithSoftDelete, bool>> softDeleteExpr = i => !i.IsDeleted;
                // The predicate is written against the interface and converted to TEntity so EF
                // can translate it; for example, x => x.Total > 5 becomes x => x.Total > 5 &&
                // !x.IsDeleted.
                var newExpr = Helpers.Convert<IEntityWithSoftDelete, TEntity>(softDeleteExpr);

                // Inject it into a provided predicate:
                if (filter == null)
                {
                    // With no caller filter, only non-deleted rows are returned; for entities
                    // without soft delete, a null filter passes through unchanged.
                    myExpr = newExpr;
                }
                else
                {
                    myExpr = filter.AndAlso(newExpr);
                }
            }

            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            return repository.Get(myExpr, selector);
        }

        public override IEnumerable<T> DoGetWithDeleted<TEntity, T>(Expression<Func<TEntity, bool>> filter, Expression<Func<TEntity, T>> selector)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            // Skips the IsDeleted predicate, so soft-deleted rows come back alongside live ones.
            return repository.Get(filter, selector);
        }


        public override IEnumerable<TEntity> DoGet<TEntity>(Expression<Func<TEntity, bool>> filter)
        {
            Expression<Func<TEntity, bool>> myExpr = filter;

            if (typeof(IEntityWithSoftDelete).IsAssignableFrom(typeof(TEntity)))
            {
                Expression<Func<IEntityWithSoftDelete, bool>> softDeleteExpr = i => !i.IsDeleted;
                var newExpr = Helpers.Convert<IEntityWithSoftDelete, TEntity>(softDeleteExpr);

                // Inject it into a provided predicate:
                if (filter == null)
                {
                    myExpr = newExpr;
                }
                else
                {
                    myExpr = filter.AndAlso(newExpr);
                }
            }

            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            // Same soft-delete rule as the projecting overload above, but full entities are
            // returned.
            return repository.Get(myExpr);
        }

        public override IEnumerable<TEntity> DoGetWithDeleted<TEntity>(Expression<Func<TEntity, bool>> filter)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            return repository.Get(filter);
        }

        public override IEnumerable<TEntity> DoSqlQuery<TEntity>(string query, params object[] parameters)
        {
            EntityFrameworkRepository<TEntity> repository = new EntityFrameworkRepository<TEntity>(context);
            // Raw SQL receives no soft-delete predicate, so the query text itself must leave out
            // deleted rows if needed.
            return repository.SqlQuery(query, parameters);
        }

        #endregion

        #region  IDisposable

        /// <summary>
        /// Guards against disposing the context twice.
        /// </summary>
        private bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                if (disposing)
                {
                    // An open transaction is disposed before the context, so it is not left
                    // pending on a connection whose owner is gone.
                    if (context.Database.CurrentTransaction != null)
                    {
                        context.Database.CurrentTransaction.Dispose();
                    }
                    context.Dispose();
                }
            }
            // Set even when disposing is false, so a later Dispose(true) does nothing.
            this.disposed = true;
        }

        public override void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        #endregion

        #region  Transactions

        /// <summary>
        /// BulkInsert and SelectQueryAsJsonString open the shared connection and leave it open;
        /// closing it here lets each transaction start on a closed connection that EF opens itself.
        /// </summary>
        void closeConnectionIfOpen()
        {
            if (Connection.State == ConnectionState.Open)
            {
                Connection.Close();
            }
        }

        public override RalbeTor.Core.IDbTransaction BeginTransaction(System.Data.IsolationLevel isolationLevel)
        {
            closeConnectionIfOpen();
            // The new transaction also becomes context.Database.CurrentTransaction, which Commit,
            // Rollback, Dispose, SelectQuery and BulkInsert read later.
            var entityTrans = context.Database.BeginTransaction(isolationLevel);
            return new EntityFrameworkDbTransaction(entityTrans);
        }

        public override RalbeTor.Core.IDbTransaction BeginTransaction()
        {
            closeConnectionIfOpen();
            var entityTrans = context.Database.BeginTransaction();
            return new EntityFrameworkDbTransaction(entityTrans);
        }

        #endregion

        #region Save Changes

        protected override void SaveChanges()
        {
            // Get Current Session

            ISession currentSession = null;
            // Trail IDs need a session; when no SessionManager or session is available, dates are
            // still stamped but user and session fields are left as they are.
            SessionManager sessionManager = DependencyFactory.Resolve<SessionManager>();

            if (sessionManager != null)
            {
                currentSession = sessionManager.GetSession();
            }

            // Resolve date trail

            var dateTrailItems = context.ChangeTracker.Entries<IEntityWithDateTrail>().Where(i => i.State == EntityState.Added || i.State == EntityState.Modified);

            // Only Added and Modified entries are stamped. Each DateTimeOffset.Now is read
            // separately, so CreateDate and ModifyDate of a new entity can differ by a few ticks.
            // Entries still Deleted here get no stamp, including soft deletes converted further
            // down.
            foreach (DbEntityEntry<IEntityWithDateTrail> dateTrailItem in dateTrailItems)
            {
                if (dateTrailItem.State == EntityState.Modified)
                {
                    dateTrailItem.Entity.ModifyDate = DateTimeOffset.Now;
                }
                else if (dateTrailItem.State == EntityState.Added)
                {
                    dateTrailItem.Entity.ModifyDate = DateTimeOffset.Now;
                    dateTrailItem.Entity.CreateDate = DateTimeOffset.Now;
                }

                // The session trail takes precedence: an entity implementing both session and user
                // trail gets only session IDs. Either trail is filled only for entities that also
                // implement the date trail, because only those entries are looped over.
                if (dateTrailItem.Entity is IEntityWithSessionTrail)
                {
                    var sessionTrailItem = (IEntityWithSessionTrail)dateTrailItem.Entity;

                    if (currentSession != null)
                    {
                        if (dateTrailItem.State == EntityState.Modified)
                        {
                            sessionTrailItem.ModifySessionId = currentSession.SessionId;
                        }
                        else if (dateTrailItem.State == EntityState.Added)
                        {
                            sessionTrailItem.ModifySessionId = currentSession.SessionId;
                            sessionTrailItem.CreateSessionId = currentSession.SessionId;
                        }
                    }
                }
                else if (dateTrailItem.Entity is IEntityWithUserTrail)
                {
                    var userTrailItem = (IEntityWithUserTrail)dateTrailItem.Entity;

                    if (currentSession != null)
                    {
                        if (dateTrailItem.State == EntityState.Modified)
                        {
                            userTrailItem.ModifyUserId = currentSession.UserId;
                        }
                        else if (dateTrailItem.State == EntityState.Added)
                        {
                            userTrailItem.ModifyUserId = currentSession.UserId;
                            userTrailItem.CreateUserId = currentSession.UserId;
                        }
                    }
                }
            }

            // Resolve session id trail

            var sessionIdTrail = context.ChangeTracker.Entries<IEntityWithSessionId>().Where(i => i.State == EntityState.Added || i.State == EntityState.Modified);

            // SessionId is filled only while it is still 0, so a value already set by the caller
            // is kept on both insert and update.
            foreach (DbEntityEntry<IEntityWithSessionId> sessionIdItem in sessionIdTrail)
            {
                var entity = sessionIdItem.Entity;

                if (currentSession != null && entity.SessionId == 0)
                {
                    if (sessionIdItem.State == EntityState.Modified || sessionIdItem.State == EntityState.Added)
                    {
                        entity.SessionId = currentSession.SessionId;
                    }
                }
            }


            // Resolve Audit Trail
            // Set audit trail log variables...
           
            var addedAuditedEntities = context.ChangeTracker.Entries<IEntityWithAuditTrail>().Where(p => p.State == EntityState.Added);
            // Audit entries are gathered before the save, while states are still Added, Modified
            // or Deleted and the database still holds the old values that HandleAuditLog reads.
            var modifiedAuditedEntities = context.ChangeTracker.Entries<IEntityWithAuditTrail>().Where(p => p.State == EntityState.Modified);
            var deletedAuditedEntities = context.ChangeTracker.Entries<IEntityWithAuditTrail>().Where(p => p.State == EntityState.Deleted);

            bool hasAuditLogEntries = false;

            // One timestamp is shared by every audit log written in this save.
            DateTimeOffset now = DateTimeOffset.Now;
            List<AuditLogPair> auditLogPairs = new List<AuditLogPair>();

            // HandleAuditLog returns null for entity types with audit logging turned off, and such
            // entries are skipped.
            foreach (var p in addedAuditedEntities)
            {
                AuditLogPair res = HandleAuditLog(p, AuditEventTypes.Insert, now);

                if (res != null)
                {
                    auditLogPairs.Add(res);
                    hasAuditLogEntries = true;
                }
            }

            foreach (var p in modifiedAuditedEntities)
            {
                AuditLogPair res = HandleAuditLog(p, AuditEventTypes.Update, now);

                if (res != null)
                {
                    auditLogPairs.Add(res);
                    hasAuditLogEntries = true;
                }
            }

            foreach (var p in deletedAuditedEntities)
            {
                AuditLogPair res = HandleAuditLog(p, AuditEventTypes.Delete, now);

                if (res != null)
                {
                    auditLogPairs.Add(res);
                    hasAuditLogEntries = true;
                }
            }



            // Resolve Soft Delete Trail, Change state on to Modified

            var deletedSoftDeletedEntities = context.ChangeTracker.Entries<IEntityWithSoftDelete>().Where(p => p.State == EntityState.Deleted);

            // Runs after audit capture, so a soft-deleted audited entity is logged as a Delete
            // while being stored as an update. Setting the state to Modified marks every property
            // modified, so the whole row is written with IsDeleted true.
            foreach (var p in deletedSoftDeletedEntities)
            {
                p.State = EntityState.Modified;
                p.Entity.IsDeleted = true;
            }


            // do original save changes
            context.SaveChanges();


            // Audit rows are written after the first save because inserted entities only receive
            // their store-generated keys then. All saves here call context.SaveChanges directly,
            // so audit rows do not pass through this override again.
            if (hasAuditLogEntries)
            {
                foreach (var item in auditLogPairs)
                {
                    // The key captured before saving an Added entry was the key name paired with
                    // 0; reading it again now returns the generated value, for example OrderId 0
                    // becoming OrderId 42.
                    if (item.EventType == AuditEventTypes.Insert)
                    {
                        item.Key = GetEntityKey(item.Item);
                    }

                    // GetEntityKey accepts only single int keys, so this cast holds for keys read
                    // from a saved entity.
                    item.Log.RecordId = (int)item.Key.Value;

                    // An entity that already carries a log ID from an earlier audit links the new
                    // log to it, chaining the entity's history.
                    if (item.Item.Entity.RalbeTorAuditTrailLogId != 0)
                    {
                        item.Log.ReferenceRalbeTorAuditTrailLogId = item.Item.Entity.RalbeTorAuditTrailLogId;
                    }

                    base.ResolveInsert<IRalbeTorAuditTrailLog>(item.Log);
                }

                // This save assigns the log IDs that the details and entities need below.
                context.SaveChanges();

                List<IRalbeTorAuditTrailLogDetail> ralbeTorAuditTrailLogDetailList = new List<IRalbeTorAuditTrailLogDetail>();

                foreach (var item in auditLogPairs)
                {
                    // This changes a tracked entity after its save; if the property is mapped, the
                    // next context.SaveChanges writes it along with the details.
                    item.Item.Entity.RalbeTorAuditTrailLogId = item.Log.RalbeTorAuditTrailLogId;

                    foreach (var detail in item.LogDetail)
                    {
                        detail.RalbeTorAuditTrailLogId = item.Log.RalbeTorAuditTrailLogId;
                        ralbeTorAuditTrailLogDetailList.Add(detail);
                    }
                }

                base.ResolveInsertAll(ralbeTorAuditTrailLogDetailList);
                context.SaveChanges();

                // Handlers run only after all three saves, so they see stored logs and keys.
                NotifyAuditTrail(auditLogPairs);
            }
        }


        private void NotifyAuditTrail(List<AuditLogPair> auditLogPairs)
        {
            // Groups entries by runtime entity type so each handler gets all entries of its type
            // from this save in one call.
            Dictionary<Type, List<AuditTrailObject>> typedList = new Dictionary<Type, List<AuditTrailObject>>();
            Type baseAuditTrailType = typeof(AuditTrailObject<>);

            foreach (var item in auditLogPairs)
            {
                Type entityType = item.Item.Entity.GetType();
                // AuditTrailObject<T> is closed over the runtime type and created by reflection,
                // so it needs a parameterless constructor.
                Type concreteType = baseAuditTrailType.MakeGenericType(entityType);

                AuditTrailObject res = (AuditTrailObject)Activator.CreateInstance(concreteType);

                res.SetEntity(item.Item.Entity);
                res.AuditTrailLog = item.Log;
                res.AuditTrailLogDetail = item.LogDetail;
                res.EventType = item.EventType;

                if (!typedList.ContainsKey(entityType))
                {
                    typedList.Add(entityType, new List<AuditTrailObject>());
                }

                typedList[entityType].Add(res);
            }

            foreach (var item in typedList)
            {
                Type baseType = typeof(AuditTrailNotificationHandler<>);
                Type concreteType = baseType.MakeGenericType(item.Key);

                // Every type the bootstrapper reports as derived from the closed handler type is
                // created fresh, given this data context as Db, and notified once per save.
                IEnumerable<Type> types = RalbeTorBootstrapper.Instance.GetDerivedTypes(concreteType);

                foreach (var subType in types)
                {
                    AuditTrailNotificationHandler notificationHandler = (AuditTrailNotificationHandler)Activator.CreateInstance(subType);

                    notificationHandler.Db = this;
                    notificationHandler.Notify(item.Value);
                }
            }
        }




        /// <summary>
        /// Carries each audited entry from capture before the save to key resolution, log writing
        /// and notification after it.
        /// </summary>
        class AuditLogPair
        {
            public IRalbeTorAuditTrailLog Log { get; set; }
            public List<IRalbeTorAuditTrailLogDetail> LogDetail { get; set; }
            public DbEntityEntry<IEntityWithAuditTrail> Item { get; set; }
            /// <summary>
            /// Captured before the save; for inserts it is replaced after the save with the
            /// generated key.
            /// </summary>
            public EntityKeyMember Key { get; internal set; }
            public AuditEventTypes EventType { get; internal set; }

            public AuditLogPair()
            {
                LogDetail = new List<IRalbeTorAuditTrailLogDetail>();
            }
        }

        private AuditLogPair HandleAuditLog(DbEntityEntry<IEntityWithAuditTrail> item, AuditEventTypes eventType, DateTimeOffset now)
        {
            // Entity metadata supplies the audit switch, the entity ID stored on the log, and
            // column lookups for details.
            IRalbeTorEntity ralbeTorEntity = RalbeTorBootstrapper.Instance.GetEntity(item.Entity.GetType());

            if (!ralbeTorEntity.IsAuditTrailLogEnabled)
            {
                return null;
            }

            AuditLogPair auditLogPair = new AuditLogPair();
            auditLogPair.EventType = eventType;
            auditLogPair.Item = item;
            // Read here so the key column can be skipped among the properties below.
            auditLogPair.Key = GetEntityKey(item);

            var auditTrailLog = DependencyFactory.Resolve<IRalbeTorAuditTrailLog>(true);

            auditTrailLog.EventType = (int)eventType;
            auditTrailLog.EventTime = now;

            SessionManager sessionManager = DependencyFactory.Resolve<SessionManager>(true);

            var session = sessionManager.GetSession();

            if (session != null)
            {
                auditTrailLog.SessionId = session.SessionId;
            }

            auditTrailLog.RalbeTorEntityId = ralbeTorEntity.RalbeTorEntityId;

            List<IRalbeTorAuditTrailLogDetail> auditTrailLogDetail = new List<IRalbeTorAuditTrailLogDetail>();
            DbPropertyValues values = null;

            // Updates and deletes read old values from the database, which costs one round trip
            // per entry. Inserts have no stored row, so current values only serve to list the
            // properties.
            if (eventType != AuditEventTypes.Insert)
            {
                values = item.GetDatabaseValues();
            }
            else
            {
                values = item.CurrentValues;
            }


            foreach (var propName in values.PropertyNames)
            {
                // The key, the trail columns, the log link and IsDeleted never produce detail
                // rows.
                if (auditLogPair.Key.Key == propName || propName == "RalbeTorAuditTrailLogId" || propName == "CreateUserId" || propName == "CreateDate" || propName == "ModifyUserId" || propName == "ModifyDate"
                    || propName == "CreateSessionId" || propName == "ModifySessionId" || propName == "IsDeleted")
                {
                    continue;
                }

                string oldValue = null;
                string newValue = null;

                // The column gives the date format used for the values and the column ID stored on
                // the detail.
                var column = RalbeTorBootstrapper.Instance.GetEntityColumn(ralbeTorEntity.RalbeTorEntityId, propName);

                if (eventType != AuditEventTypes.Delete)
                {
                    var newPropValue = item.CurrentValues[propName];
                    newValue = newPropValue == null ? null : ToFormattedString(column, newPropValue);
                }

                if (eventType != AuditEventTypes.Insert)
                {
                    var oldPropValue = values[propName];
                    oldValue = oldPropValue == null ? null : ToFormattedString(column, oldPropValue);
                }

                // Inserts record every kept property with only a new value, and deletes record it
                // with only an old value, even when null. Updates record only changed formatted
                // values: Price 10 to 10 adds nothing, while Name a to b adds one detail with both
                // values.
                if (eventType != AuditEventTypes.Update || oldValue != newValue)
                {
                    var adtDetail = DependencyFactory.Resolve<IRalbeTorAuditTrailLogDetail>(true);
                    adtDetail.OldValue = oldValue;
                    adtDetail.NewValue = newValue;
                    adtDetail.RalbeTorEntityColumnId = column.RalbeTorEntityColumnId;

                    auditTrailLogDetail.Add(adtDetail);
                }
            }

            auditLogPair.Log = auditTrailLog;
            auditLogPair.LogDetail = auditTrailLogDetail;

            return auditLogPair;
        }

        /// <summary>
        /// Dates use the column's LogFormat. Other values use ToString, which for numbers follows
        /// the current culture, so changes compare and log in that culture's form. The DataType
        /// match is exact and case-sensitive.
        /// </summary>
        private string ToFormattedString(IRalbeTorEntityColumn column, object value)
        {
            if (value == null)
            {
                return null;
            }
            else if (column.DataType == "DateTimeOffset")
            {
                return ((DateTimeOffset)value).ToString(column.LogFormat);
            }
            else if (column.DataType == "DateTime")
            {
                return ((DateTime)value).ToString(column.LogFormat);
            }
            else
            {
                return value.ToString();
            }
        }

        private EntityKeyMember GetEntityKey(DbEntityEntry<IEntityWithAuditTrail> item)
        {
            // A saved entity has a permanent key with values. An Added entity before saving has a
            // temporary key whose EntityKeyValues is null, which leads to the else branch.
            var key = context.ObjectContext.ObjectStateManager.GetObjectStateEntry(item.Entity).EntityKey;

            if (key.EntityKeyValues != null)
            {
                // Composite keys, null keys and non-int keys are rejected with an exception, which
                // aborts SaveChanges after the entity save has already run if the entry is being
                // re-keyed after insert.
                if (key.EntityKeyValues.Length > 1)
                {
                    throw new Exception("Audit Trail Log Error: Entity must have a single primary key column.");
                }

                var result = key.EntityKeyValues[0];

                if (result.Value == null)
                {
                    throw new Exception("Audit Trail Log Error: Primary key can't be null.");
                }

                if (!(result.Value is int))
                {
                    throw new Exception("Audit Trail Log Error: Primary key must be an integer value.");
                }

                return result;
            }
            else
            {
                var entitySet = context.ObjectContext.ObjectStateManager.GetObjectStateEntry(item.Entity).EntitySet;
                EntityKeyMember result = null;

                // With no stored values yet, the first key member name is paired with 0, which is
                // enough for HandleAuditLog to skip the key column; the real value is read after
                // the save.
                var info = entitySet.ElementType.KeyMembers.Select(k => k.Name).ToArray();

                if (info != null)
                {
                    result = new EntityKeyMember(info.FirstOrDefault(), 0);
                }

                if (result == null)
                {
                    throw new Exception("Audit Trail Log Error: Entity must have a primary key column.");
                }

                return result;
            }
        }






        #endregion

        #region Extended Methods

        public override void Commit()
        {
            // Requires a transaction started through BeginTransaction; otherwise
            // CurrentTransaction is null and the call throws.
            context.Database.CurrentTransaction.Commit();
        }

        public override void Rollback()
        {
            context.Database.CurrentTransaction.Rollback();
        }

        #endregion

        #region Validation

        public override void Validate()
        {
            // Runs EF's validation of tracked entities without saving.
            var validationErrors = context.GetValidationErrors();

            foreach (var validationError in validationErrors)
            {
                foreach (var error in validationError.ValidationErrors)
                {
                    // Stops at the first error of the first failing entity; for a property Name
                    // the message starts with EntityFramework Validation (Name): followed by EF's
                    // text.
                    throw new Exception("EntityFramework Validation (" + error.PropertyName + "): " + error.ErrorMessage);
                }
            }
        }

        #endregion

        #region Extended Database Operations

        static KeyValuePair<string, DbParameter[]> GetDbParameters(object[] parameters)
        {
            List<string> parameterNames = new List<string>();
            List<DbParameter> list = new List<DbParameter>();

            int count = 0;

            // count advances for every input, named or not, so a positional name uses the input's
            // position; (a SelectQueryParameter @a, 7) gives @a,@p1.
            for (int i = 0; i < parameters.Length; i++)
            {
                var obj = parameters[i];

                DbParameter dbParameter = null;
                string name = null;

                if (obj is SelectQueryParameter)
                {
                    var selectQueryParameter = (SelectQueryParameter)obj;

                    // Stripping @ makes @id and id the same name.
                    string paramName = selectQueryParameter.Name.Replace("@", String.Empty);

                    if (selectQueryParameter.Value == null)
                    {
                        // Writes DBNull back into the caller's SelectQueryParameter object.
                        selectQueryParameter.Value = DBNull.Value;

                    }

                    // A TypeName makes it a structured (table-valued) parameter of that SQL type.
                    if (!String.IsNullOrEmpty(selectQueryParameter.TypeName))
                    {
                        dbParameter = new SqlParameter(paramName, SqlDbType.Structured);
                        ((SqlParameter)dbParameter).TypeName = selectQueryParameter.TypeName;
                        dbParameter.Value = selectQueryParameter.Value;
                    }
                    else
                    {
                        dbParameter = new SqlParameter(paramName, selectQueryParameter.Value);
                    }

                    name = "@" + paramName;

                }
                else if (!(obj is DbParameter))
                {
                    if (obj == null)
                    {
                        obj = DBNull.Value;
                    }

                    name = "@p" + count.ToString();
                    // Plain values, with null mapped to DBNull, get positional names p0, p1 and so
                    // on.
                    dbParameter = new SqlParameter("p" + count.ToString(), obj);
                }
                else
                {
                    dbParameter = (DbParameter)obj;

                    if (String.IsNullOrWhiteSpace(dbParameter.ParameterName))
                    {
                        // An unnamed DbParameter gets the positional name, and the caller's object
                        // is renamed in place.
                        dbParameter.ParameterName = "p" + count.ToString();
                    }

                    name = "@" + dbParameter.ParameterName.Replace("@", String.Empty);
                }

                count += 1;

                // A clashing explicit name throws. A clashing positional name retries the same
                // input with the next count: for (a DbParameter named p1, 3, 4) the value 3 first
                // gets @p1, then @p2, and the result is @p1,@p2,@p3.
                if (parameterNames.Contains(name))

                {
                    if (obj is SelectQueryParameter || obj is DbParameter)
                    {
                        throw new ArgumentException("Parameter name " + name + " is given more than once.");
                    }

                    i -= 1;
                    continue;
                }

                parameterNames.Add(name);
                list.Add(dbParameter);
            }

            return new KeyValuePair<string, DbParameter[]>(String.Join(",", parameterNames), list.ToArray());
        }

        public override System.Data.DataTable SelectQuery(string query, params object[] parameters)
        {
            return SelectQuery(null, query, parameters);
        }



        /// <summary>
        /// Runs the query on the context's connection unless a connection string is given that
        /// differs from it by exact string comparison; then a separate connection is used.
        /// </summary>
        public override System.Data.DataTable SelectQuery(string connectionString, string query, params object[] parameters)
        {
            var sqlConnection = (SqlConnection)Context.Database.Connection;

            if (!String.IsNullOrWhiteSpace(connectionString))
            {
                if (sqlConnection.ConnectionString != connectionString)
                {
                    return selectQueryDifferentConnection(connectionString, query, parameters);
                }
            }
            

            // The connection is not opened here; SqlDataAdapter.Fill opens a closed connection and
            // closes it again afterwards.
            using (var command = sqlConnection.CreateCommand())
            {
                if (CommandTimeout != null)
                {
                    command.CommandTimeout = CommandTimeout.Value;
                }

                // to avoid deadlock problems
                Database db = context.Database;

                // SqlClient rejects a command on a connection with a pending local transaction
                // unless the command is given that transaction, so it is attached whenever EF has
                // one.
                if (db.CurrentTransaction != null)
                {
                    var sqlTransaction = db.CurrentTransaction.UnderlyingTransaction as SqlTransaction;

                    if (sqlTransaction != null)
                    {
                        command.Transaction = sqlTransaction;
                    }
                }

                return getDataTable(command, query, parameters);
            }
        }

        private DataTable getDataTable(SqlCommand command, string query, object[] parameters)
        {
            command.CommandText = query;
            command.CommandType = CommandType.Text;

            var paramInfo = GetDbParameters(parameters);

            foreach (var dbParameter in paramInfo.Value)
            {
                command.Parameters.Add(dbParameter);
            }

            var adapter = new SqlDataAdapter(command);
            var dataSet = new DataSet();
            adapter.Fill(dataSet);

            // Returns null when the query yields no result set or several of them.
            if (dataSet.Tables.Count != 1)
            {
                return null;
            }

            return dataSet.Tables[0];
        }

        private DataTable selectQueryDifferentConnection(string connectionString, string query, params object[] parameters)
        {
            // This connection is opened, used for one query and disposed, and never joins the
            // context's transaction.
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand())
                {
                    return getDataTable(command, query, parameters);
                }
            }
        }

        public override int ExecuteStoreCommand(string query, params object[] parameters)
        {
            // Parameters go to EF unchanged, not through GetDbParameters, so the query uses EF's
            // placeholders such as {0} or named DbParameter objects.
            return Context.ObjectContext.ExecuteStoreCommand(query, parameters);
        }

        public override IEnumerable<T> SelectQuery<T>(string query, params object[] parameters)
        {
            // ToList materializes the results before returning, so reading them later does not
            // depend on the connection.
            return Context.ObjectContext.ExecuteStoreQuery<T>(query, parameters).ToList();
        }

        public override IEnumerable<T> ExecuteStoredProcedure<T>(string storedProcedureName, params object[] parameters)
        {
            var info = GetDbParameters(parameters);

            // The name is inserted into the text as given; for example, ("dbo.GetOrders", 5, "x")
            // runs EXECUTE dbo.GetOrders @p0,@p1.
            string query = string.Format("EXECUTE {0} {1}", storedProcedureName, info.Key);

            return SelectQuery<T>(query, info.Value);
        }

        public override int ExecuteStoredProcedure(string storedProcedureName, params object[] parameters)
        {
            var info = GetDbParameters(parameters);

            string query = string.Format("EXECUTE {0} {1}", storedProcedureName, info.Key);

            return Context.Database.ExecuteSqlCommand(query, info.Value);
        }

        public override T ExecuteScalarFunction<T>(string functionName, params object[] parameters)
        {
            var info = GetDbParameters(parameters);

            string query = string.Format("SELECT {0}({1})", functionName, info.Key);

            // Builds SELECT fn(@p0,...) and returns default(T) when no row comes back.
            return SelectQuery<T>(query, info.Value).FirstOrDefault();
        }

        public override IEnumerable<T> ExecuteTableValuedFunction<T>(string functionName, params object[] parameters)
        {
            var info = GetDbParameters(parameters);

            // Builds SELECT * FROM fn(@p0,...), mapping each row to T.
            string query = string.Format("SELECT * FROM {0}({1})", functionName, info.Key);

            return SelectQuery<T>(query, info.Value);
        }

        public override int ExecuteSqlCommand(string sqlQuery, params object[] parameters)
        {
            return Context.Database.ExecuteSqlCommand(sqlQuery, parameters);
        }

        /// <summary>
        /// Uses the same connection-string rule as SelectQuery.
        /// </summary>
        public override void BulkInsert(string connectionString, System.Data.DataTable table, string tableName)
        {
            var sqlConnection = (SqlConnection)Context.Database.Connection;

            if (!String.IsNullOrWhiteSpace(connectionString))
            {
                if (sqlConnection.ConnectionString != connectionString)
                {
                    bulkInsertDifferentConnection(connectionString, table, tableName);
                    return;
                }
            }

            

            // Opens a closed shared connection and leaves it open; BeginTransaction later closes
            // it.
            if (sqlConnection.State == ConnectionState.Closed)
            {
                sqlConnection.Open();
            }

            if (context.Database.CurrentTransaction != null)
            {
                // Joining the underlying SqlTransaction makes the copied rows commit or roll back
                // with the current transaction.
                var sqlTransaction = (SqlTransaction)context.Database.CurrentTransaction.UnderlyingTransaction;

                using (var bulkCopy = new SqlBulkCopy(sqlConnection, SqlBulkCopyOptions.Default, sqlTransaction))
                {
                    bulkInsert(bulkCopy, table, tableName);
                }
            }
            else
            {
                using (var bulkCopy = new SqlBulkCopy(sqlConnection))
                {
                    bulkInsert(bulkCopy, table, tableName);
                }
            }
        }

        private void bulkInsertDifferentConnection(string connectionString, System.Data.DataTable table, string tableName)
        {
            using (SqlConnection sqlConnection = new SqlConnection(connectionString))
            {
                sqlConnection.Open();

                using (var bulkCopy = new SqlBulkCopy(sqlConnection))
                {
                    bulkInsert(bulkCopy, table, tableName);
                }
            }
        }

        public override void BulkInsert(System.Data.DataTable table, string tableName)
        {
            // A null connection string always targets the context's own connection.
            BulkInsert(null, table, tableName);
        }

        private void bulkInsert(SqlBulkCopy bulkCopy, System.Data.DataTable table, string tableName)
        {
            // Batches of 100000 rows and a 360-second timeout. Columns are mapped by name, so
            // DataTable column names must match the destination columns.
            bulkCopy.BatchSize = 100000;
            bulkCopy.DestinationTableName = tableName;
            bulkCopy.BulkCopyTimeout = 360;

            foreach (DataColumn column in table.Columns)
                bulkCopy.ColumnMappings.Add(column.ColumnName, column.ColumnName);

            bulkCopy.WriteToServer(table);
        }

        public override string SelectQueryAsJsonString(string query, params object[] parameters)
        {
            return SelectQueryAsJsonString(null, query, parameters);
        }

        public override JArray SelectQueryAsJson(string query, params object[] parameters)
        {
            string result = SelectQueryAsJsonString(query, parameters);
            // The JSON text must be a whole array; an empty result already comes back as [], which
            // parses to an empty array.
            return JArray.Parse(result);
        }

        public override IEnumerable<T> SelectQueryAsJson<T>(string query, params object[] parameters)
        {
            JArray jsonArray = SelectQueryAsJson(query, parameters);

            if (jsonArray != null)
            {
                // Falls back to an empty list if deserialization yields null.
                return jsonArray.ToObject<List<T>>() ?? new List<T>();
            }
            else
            {
                return new List<T>();
            }
        }

        public override string SelectQueryAsJsonString(string connectionString, string query, params object[] parameters)
        {
            var sqlConnection = (SqlConnection)Context.Database.Connection;

            // Opens the shared connection before the connection-string check and leaves it open,
            // even when the query then runs elsewhere.
            if (sqlConnection.State == ConnectionState.Closed)
            {
                sqlConnection.Open();
            }

            if (!String.IsNullOrWhiteSpace(connectionString))
            {
                if (sqlConnection.ConnectionString != connectionString)
                {
                    return selectQueryAsJsonStringDifferentConnection(connectionString, query, parameters);
                }
            }




            using (var command = sqlConnection.CreateCommand())
            {
                if (CommandTimeout != null)
                {
                    command.CommandTimeout = CommandTimeout.Value;
                }

                // to avoid deadlock problems
                Database db = context.Database;

                // Attaches EF's current transaction for the same SqlClient rule as SelectQuery.
                if (db.CurrentTransaction != null)
                {
                    var sqlTransaction = db.CurrentTransaction.UnderlyingTransaction as SqlTransaction;

                    if (sqlTransaction != null)
                    {
                        command.Transaction = sqlTransaction;
                    }
                }

                // Unlike SelectQuery, this path executes a reader, so the connection opened above
                // stays in use.
                return getJsonString(command, query, parameters);
            }
        }

        private string getJsonString(SqlCommand command, string query, object[] parameters)
        {
            command.CommandText = query;
            command.CommandType = CommandType.Text;

            var paramInfo = GetDbParameters(parameters);

            foreach (var dbParameter in paramInfo.Value)
            {
                command.Parameters.Add(dbParameter);
            }

            var sb = new StringBuilder();
            var reader = command.ExecuteReader();

            // An empty result becomes [] so JArray.Parse always receives valid JSON.
            if (!reader.HasRows)
            {
                sb.Append("[]");
            }
            else
            {
                while (reader.Read())
                {
                    // Joining the first column of every row rebuilds output that SQL Server's FOR
                    // JSON splits over several rows; other columns are ignored.
                    sb.Append(reader.GetValue(0).ToString());
                }
            }

            reader.Close();
            return sb.ToString();
        }



        private string selectQueryAsJsonStringDifferentConnection(string connectionString, string query, object[] parameters)
        {
            using (System.Data.SqlClient.SqlConnection connection = new System.Data.SqlClient.SqlConnection(connectionString))
            {
                connection.Open();
                using (System.Data.SqlClient.SqlCommand command = connection.CreateCommand())
                {
                    // The separate connection is disposed once the JSON string has been read.
                    return getJsonString(command, query, parameters);
                }
            }
        }



        #endregion
    }
}
