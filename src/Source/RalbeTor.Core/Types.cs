/*
 * Plain data types: a foreign-key-to-primary-key relation as GetEntityRelations returns it, a
 * named query parameter with an optional type name, and a transaction that can commit, roll back
 * and be disposed.
 */
namespace RalbeTor.Core
{
    public class EntityRelation
    {
        public string ForeignKeyEntityName { get; set; }
        public string ForeignKeyColumnName { get; set; }
        public string PrimaryKeyColumnName { get; set; }
        public string PrimaryKeyEntityFullName { get; set; }
        public string PrimaryKeyEntityName { get; set; }
    }

    public class SelectQueryParameter
    {
        public string Name { get; set; }
        public object Value { get; set; }
        public string TypeName { get; set; }
    }

    public interface IDbTransaction : System.IDisposable
    {
        void Commit();
        void Rollback();
    }
}
