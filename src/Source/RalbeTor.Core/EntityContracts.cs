/*
 * Opt-in contracts for entities. Each names the properties for one kind of bookkeeping: a
 * soft-delete flag, create and modify dates, create and modify session or user ids, the current
 * session id, or the audit log id. Item implements all of them except IEntityWithUserTrail.
 */
using System;

namespace RalbeTor.Core
{
    public interface IEntityWithSoftDelete
    {
        bool IsDeleted { get; set; }
    }

    public interface IEntityWithDateTrail
    {
        DateTimeOffset CreateDate { get; set; }
        DateTimeOffset ModifyDate { get; set; }
    }

    public interface IEntityWithSessionTrail
    {
        int CreateSessionId { get; set; }
        int ModifySessionId { get; set; }
    }

    public interface IEntityWithUserTrail
    {
        int CreateUserId { get; set; }
        int ModifyUserId { get; set; }
    }

    public interface IEntityWithSessionId
    {
        int SessionId { get; set; }
    }

    public interface IEntityWithAuditTrail
    {
        int RalbeTorAuditTrailLogId { get; set; }
    }
}
