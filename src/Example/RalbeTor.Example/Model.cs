/*
 * Defines the example's EF6 model and how it plugs into RalbeTor. Category and Item are the
 * business tables, and ItemRow is a flat shape for raw-SQL results. The four RalbeTor* classes
 * implement the Core interfaces for the entity catalogue and the audit-trail tables.
 * ExampleDbContext exposes all of them as sets, ExampleDbConfiguration sets the SQL Server
 * provider and turns off database initialization, and ExampleDataContext hands the context to the
 * EntityFramework data layer. ExampleSessionManager and ItemAuditHandler are the hooks that
 * Program registers or exposes to the bootstrapper.
 */
using RalbeTor.Core;
using RalbeTor.DataAccess.EntityFramework;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Data.SqlClient;

namespace RalbeTor.Example
{
    public class Category
    {
        public int Id { get; set; }
        public string Name { get; set; }
    }

    /// <summary>
    /// Item takes part in every trail contract except IEntityWithUserTrail, so it carries a
    /// property for each one. By EF convention Id is its key and CategoryId is the foreign key
    /// behind the Category navigation.
    /// </summary>
    public class Item : IEntityWithSoftDelete, IEntityWithDateTrail, IEntityWithSessionTrail, IEntityWithSessionId, IEntityWithAuditTrail
    {
        public int Id { get; set; }
        /// <summary>
        /// On a string, [Required] also rejects an empty value; Program relies on this when it
        /// calls Validate on an item whose Name is "".
        /// </summary>
        [Required]
        public string Name { get; set; }
        public int Quantity { get; set; }
        public DateTimeOffset AvailableFrom { get; set; }
        public int CategoryId { get; set; }
        public Category Category { get; set; }
        public bool IsDeleted { get; set; }
        public DateTimeOffset CreateDate { get; set; }
        public DateTimeOffset ModifyDate { get; set; }
        public int CreateSessionId { get; set; }
        public int ModifySessionId { get; set; }
        public int SessionId { get; set; }
        public int RalbeTorAuditTrailLogId { get; set; }
    }

    /// <summary>
    /// Program maps query results onto this class by column name, so its properties have to match
    /// the selected columns Id, Name and Quantity.
    /// </summary>
    public class ItemRow
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary>
    /// EF's convention takes a property named after the class plus Id as the key, so
    /// RalbeTorEntityId is the key here; the same holds for the other RalbeTor* classes below.
    /// </summary>
    public class RalbeTorEntity : IRalbeTorEntity
    {
        public int RalbeTorEntityId { get; set; }
        public string EntityName { get; set; }
        public bool IsAuditTrailLogEnabled { get; set; }
    }

    public class RalbeTorEntityColumn : IRalbeTorEntityColumn
    {
        public int RalbeTorEntityColumnId { get; set; }
        public int RalbeTorEntityId { get; set; }
        public string ColumnName { get; set; }
        public string DataType { get; set; }
        public string LogFormat { get; set; }
    }

    public class RalbeTorAuditTrailLog : IRalbeTorAuditTrailLog
    {
        public int RalbeTorAuditTrailLogId { get; set; }
        public int EventType { get; set; }
        public DateTimeOffset EventTime { get; set; }
        public int? SessionId { get; set; }
        public int RalbeTorEntityId { get; set; }
        public int RecordId { get; set; }
        public int? ReferenceRalbeTorAuditTrailLogId { get; set; }
    }

    public class RalbeTorAuditTrailLogDetail : IRalbeTorAuditTrailLogDetail
    {
        public int RalbeTorAuditTrailLogDetailId { get; set; }
        public int RalbeTorAuditTrailLogId { get; set; }
        public string OldValue { get; set; }
        public string NewValue { get; set; }
        public int RalbeTorEntityColumnId { get; set; }
    }

    public class ExampleDbContext : DbContext
    {
        /// <summary>
        /// With no argument, EF6 picks the connection by convention from the context's name;
        /// Program only uses the connection-string constructor.
        /// </summary>
        public ExampleDbContext()
        {
        }

        public ExampleDbContext(string connectionString)
            : base(connectionString)
        {
        }

        public DbSet<Category> Categories { get; set; }
        public DbSet<Item> Items { get; set; }
        public DbSet<RalbeTorEntity> RalbeTorEntities { get; set; }
        public DbSet<RalbeTorEntityColumn> RalbeTorEntityColumns { get; set; }
        public DbSet<RalbeTorAuditTrailLog> RalbeTorAuditTrailLogs { get; set; }
        public DbSet<RalbeTorAuditTrailLogDetail> RalbeTorAuditTrailLogDetails { get; set; }
    }

    /// <summary>
    /// EF6 finds a DbConfiguration subclass in the context's assembly by itself, so these settings
    /// apply before the first context is used.
    /// </summary>
    public class ExampleDbConfiguration : DbConfiguration
    {
        public ExampleDbConfiguration()
        {
            SetProviderServices(SqlProviderServices.ProviderInvariantName, SqlProviderServices.Instance);
            SetProviderFactory(SqlProviderServices.ProviderInvariantName, SqlClientFactory.Instance);
            // A null initializer stops EF from creating or checking the database, so the tables
            // must already exist; Program.Start builds them from schema.sql.
            SetDatabaseInitializer<ExampleDbContext>(null);
        }
    }

    public class ExampleDataContext : EntityFrameworkDataContext<ExampleDbContext>
    {
        public ExampleDataContext(string connectionString)
            : base(connectionString)
        {
        }
    }

    public class ExampleSession : ISession
    {
        public int SessionId { get; set; }
        public int UserId { get; set; }
    }

    public class ExampleSessionManager : SessionManager
    {
        /// <summary>
        /// Each call builds a new session object with the same fixed ids, so every caller sees
        /// session 7 and user 3.
        /// </summary>
        public override ISession GetSession()
        {
            return new ExampleSession { SessionId = 7, UserId = 3 };
        }
    }

    public class ItemAuditHandler : AuditTrailNotificationHandler<Item>
    {
        /// <summary>
        /// Reads Entity, AuditTrailLog and AuditTrailLogDetail from every change, so all three must
        /// be set on each item in the list.
        /// </summary>
        public override void Notify(List<AuditTrailObject<Item>> list)
        {
            foreach (var change in list)
            {
                Console.WriteLine($"  handler told: {change.EventType} of {change.Entity.Name}, log {change.AuditTrailLog.RalbeTorAuditTrailLogId}, {change.AuditTrailLogDetail.Count} detail row(s)");
            }
        }
    }
}
