/*
 * Holds process-wide RalbeTor metadata: the entity and column catalogue read from the database,
 * and the concrete classes of the given assemblies. Initialize loads all of it, and lookups go by
 * type name, column name or base type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace RalbeTor.Core
{
    public interface IRalbeTorEntity
    {
        int RalbeTorEntityId { get; }
        string EntityName { get; }
        bool IsAuditTrailLogEnabled { get; }
    }

    public interface IRalbeTorEntityColumn
    {
        int RalbeTorEntityColumnId { get; }
        int RalbeTorEntityId { get; }
        string ColumnName { get; }
        string DataType { get; }
        string LogFormat { get; }
    }

    public class RalbeTorBootstrapper
    {
        private List<IRalbeTorEntity> entities = new List<IRalbeTorEntity>();
        private List<IRalbeTorEntityColumn> columns = new List<IRalbeTorEntityColumn>();
        private List<Type> types = new List<Type>();

        public static RalbeTorBootstrapper Instance { get; } = new RalbeTorBootstrapper();

        /// <summary>
        /// Replaces all three lists, and ToList copies the rows so later lookups don't re-run the
        /// queries. Until this runs, the lists are empty and every GetEntity or GetEntityColumn
        /// call throws.
        /// </summary>
        public void Initialize(IEnumerable<IRalbeTorEntity> entities, IEnumerable<IRalbeTorEntityColumn> columns, params Assembly[] assemblies)
        {
            this.entities = entities.ToList();
            this.columns = columns.ToList();
            types = assemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsClass && !t.IsAbstract).ToList();
        }

        public IRalbeTorEntity GetEntity(Type type)
        {
            // Matches on the short type name, so Item finds the row whose EntityName is "Item".
            // With no match, First throws InvalidOperationException.
            return entities.First(e => e.EntityName == type.Name);
        }

        public IRalbeTorEntityColumn GetEntityColumn(int entityId, string name)
        {
            return columns.First(c => c.RalbeTorEntityId == entityId && c.ColumnName == name);
        }

        public IEnumerable<Type> GetDerivedTypes(Type type)
        {
            // IsAssignableFrom includes the type itself when it is concrete, plus every
            // implementer or subclass; for example, AuditTrailNotificationHandler<Item> yields
            // ItemAuditHandler.
            return types.Where(t => type.IsAssignableFrom(t));
        }
    }
}
