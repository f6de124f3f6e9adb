/*
 * Describes one audited change: a log row, its per-column detail rows, the event type and the
 * entity. The base class accepts the entity as object and the generic subclass holds it typed.
 * Notification handlers receive a list of these, and the generic handler downcasts that list so
 * subclasses such as ItemAuditHandler work with typed entities.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace RalbeTor.Core
{
    public enum AuditEventTypes
    {
        Insert = 1,
        Update = 2,
        Delete = 3
    }

    public interface IRalbeTorAuditTrailLog
    {
        int RalbeTorAuditTrailLogId { get; set; }
        int EventType { get; set; }
        DateTimeOffset EventTime { get; set; }
        int? SessionId { get; set; }
        int RalbeTorEntityId { get; set; }
        int RecordId { get; set; }
        int? ReferenceRalbeTorAuditTrailLogId { get; set; }
    }

    public interface IRalbeTorAuditTrailLogDetail
    {
        int RalbeTorAuditTrailLogId { get; set; }
        string OldValue { get; set; }
        string NewValue { get; set; }
        int RalbeTorEntityColumnId { get; set; }
    }

    public abstract class AuditTrailObject
    {
        public IRalbeTorAuditTrailLog AuditTrailLog { get; set; }
        public List<IRalbeTorAuditTrailLogDetail> AuditTrailLogDetail { get; set; }
        public AuditEventTypes EventType { get; set; }

        public abstract void SetEntity(object entity);
    }

    public class AuditTrailObject<TEntity> : AuditTrailObject
    {
        public TEntity Entity { get; set; }

        public override void SetEntity(object entity)
        {
            // Throws InvalidCastException when entity is of some other type.
            Entity = (TEntity)entity;
        }
    }

    public abstract class AuditTrailNotificationHandler
    {
        public QueryableDataContext Db { get; set; }

        public abstract void Notify(List<AuditTrailObject> list);
    }

    public abstract class AuditTrailNotificationHandler<TEntity> : AuditTrailNotificationHandler
    {
        public override void Notify(List<AuditTrailObject> list)
        {
            // Cast checks each element as ToList runs, so a single object built for another entity
            // type throws InvalidCastException before the typed Notify is called.
            Notify(list.Cast<AuditTrailObject<TEntity>>().ToList());
        }

        public abstract void Notify(List<AuditTrailObject<TEntity>> list);
    }
}
