/*
 * Runs the example end to end against a SQL Server connection string passed as the first argument.
 * Start builds the schema, registers the factories RalbeTor resolves, and loads the entity
 * catalogue into the bootstrapper. Main then drives one ExampleDataContext through writes, a
 * reload, deletes, audit-log reads, transactions, validation, raw SQL, routines, bulk inserts and
 * JSON queries, printing each result. The steps share one database, so later output (counts,
 * names, category ids) depends on what earlier steps wrote.
 */
using RalbeTor.Core;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace RalbeTor.Example
{
    public static class Program
    {
        public static ExampleDataContext Start(string connectionString)
        {
            var db = new ExampleDataContext(connectionString);
            // Splits schema.sql into batches at lines holding only GO, because GO is a client-side
            // separator and not T-SQL; with Multiline, ^ and $ match at each line.
            foreach (var batch in Regex.Split(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "schema.sql")), @"^GO\s*$", RegexOptions.Multiline))
            {
                db.ExecuteSqlCommand(batch);
            }
            // The factories are registered before the first write, so anything resolving these
            // types through DependencyFactory gets the example's classes instead of null.
            DependencyFactory.Register<SessionManager>(() => new ExampleSessionManager());
            DependencyFactory.Register<IRalbeTorAuditTrailLog>(() => new RalbeTorAuditTrailLog());
            DependencyFactory.Register<IRalbeTorAuditTrailLogDetail>(() => new RalbeTorAuditTrailLogDetail());
            // A null filter reads every catalogue row. Scanning this assembly puts its concrete
            // classes, ItemAuditHandler among them, into the bootstrapper's type list.
            RalbeTorBootstrapper.Instance.Initialize(db.DoGet<RalbeTorEntity>(null), db.DoGet<RalbeTorEntityColumn>(null), typeof(Program).Assembly);
            return db;
        }

        public static Item NewItem(string name, int quantity, int categoryId)
        {
            // Every item gets the same fixed AvailableFrom with a +01:00 offset; the trail and
            // delete properties are left at their defaults.
            return new Item { Name = name, Quantity = quantity, CategoryId = categoryId, AvailableFrom = new DateTimeOffset(2026, 3, 1, 9, 0, 0, TimeSpan.FromHours(1)) };
        }

        public static void Main(string[] args)
        {
            // args[0] must be given; without it this line throws IndexOutOfRangeException before
            // any connection is opened.
            string connectionString = args[0];
            using var db = Start(connectionString);
            Console.WriteLine($"Connection string: {db.GetConnectionString()}; command timeout: {db.GetCommandTimeout()?.ToString() ?? "provider default"}");

            var hammer = NewItem("Hammer", 5, 1);
            // Insert saves at once. InsertAll stages all five items and saves them in one
            // SaveChanges, and Update marks the whole hammer as modified before its own save.
            db.Insert(hammer);
            db.InsertAll(new[] { NewItem("Saw", 2, 1), NewItem("Drill", 1, 1), NewItem("Rake", 4, 2), NewItem("Hose", 3, 2), NewItem("Shovel", 6, 2) });
            hammer.Quantity = 8;
            db.Update(hammer);
            Console.WriteLine($"Insert, InsertAll, Update: {string.Join(", ", db.DoGet<Item>(null).Select(i => $"{i.Id} {i.Name} x{i.Quantity}"))}");
            Console.WriteLine($"Trails of {hammer.Name}: created {hammer.CreateDate:u}, modified {hammer.ModifyDate:u}, create/modify session {hammer.CreateSessionId}/{hammer.ModifySessionId}, session {hammer.SessionId}");
            // The SQL UPDATE bypasses the tracked hammer object, so the object still shows 8 until
            // DoReload copies the stored 9 back. DoGetByKey(2) returns whichever item got Id 2.
            db.ExecuteSqlCommand("UPDATE Items SET Quantity = @p0 WHERE Id = @p1", 9, hammer.Id);
            db.DoReload(hammer);
            Console.WriteLine($"DoReload after ExecuteSqlCommand: {hammer.Name} x{hammer.Quantity}; DoGetByKey(2): {db.DoGetByKey<Item>(2).Name}");

            // Uses the three delete overloads in turn: by key, by loaded item and by filter.
            // Single throws unless exactly one item has that name.
            db.Delete<Item>(db.DoGet<Item>(i => i.Name == "Drill").Single().Id);
            db.Delete(db.DoGet<Item>(i => i.Name == "Shovel").Single());
            db.Delete<Item>(i => i.Name == "Hose");
            // The first count comes from DoGet and the second from DoGetWithDeleted, so the two
            // numbers differ only if deleted items are still stored. The category 2 name lists
            // compare the same way.
            Console.WriteLine($"Soft delete by key, item, filter: DoGet {db.DoGet<Item>(null).Count()} rows, DoGetWithDeleted {db.DoGetWithDeleted<Item>(null).Count()} rows, "
                + $"garden names: {string.Join(", ", db.DoGet<Item, string>(i => i.CategoryId == 2, i => i.Name))}, with deleted: {string.Join(", ", db.DoGetWithDeleted<Item, string>(i => i.CategoryId == 2, i => i.Name))}");

            // Lists every audit log with its detail rows. The stored int EventType is cast back to
            // AuditEventTypes for printing (1 Insert, 2 Update, 3 Delete); any other value prints
            // as a number.
            foreach (var log in db.DoGet<RalbeTorAuditTrailLog>(null))
            {
                var details = db.DoGet<RalbeTorAuditTrailLogDetail>(d => d.RalbeTorAuditTrailLogId == log.RalbeTorAuditTrailLogId).Select(d => $"{d.RalbeTorEntityColumnId}: {d.OldValue} -> {d.NewValue}");
                Console.WriteLine($"Audit log {log.RalbeTorAuditTrailLogId}: {(AuditEventTypes)log.EventType} of item {log.RecordId}, session {log.SessionId}, previous log {log.ReferenceRalbeTorAuditTrailLogId}; {string.Join("; ", details)}");
            }

            // Ladder is inserted inside an explicit transaction and kept by Commit.
            using (var transaction = db.BeginTransaction())
            {
                db.Insert(NewItem("Ladder", 1, 1));
                transaction.Commit();
            }
            // A second context inserts Glue inside its own transaction and then rolls back through
            // the context, so the category 1 names printed next include Ladder but not Glue.
            using (var other = new ExampleDataContext(connectionString))
            {
                other.BeginTransaction(IsolationLevel.ReadCommitted);
                other.Insert(NewItem("Glue", 1, 1));
                other.Rollback();
            }
            Console.WriteLine($"Transactions: committed Ladder, rolled back Glue: {string.Join(", ", db.DoGet<Item, string>(i => i.CategoryId == 1, i => i.Name))}");

            using (var other = new ExampleDataContext(connectionString))
            {
                // DoInsert only stages the item and no SaveChanges follows, so nothing reaches the
                // database. The empty Name breaks [Required], and any exception from Validate is
                // printed instead of ending the run.
                other.DoInsert(new Item { Name = "", CategoryId = 1 });
                try
                {
                    other.Validate();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Validate: " + e.Message);
                }
            }

            foreach (var relation in db.GetEntityRelations(typeof(Item)))
            {
                Console.WriteLine($"Relation: {relation.ForeignKeyEntityName}.{relation.ForeignKeyColumnName} -> {relation.PrimaryKeyEntityFullName}.{relation.PrimaryKeyColumnName}");
            }

            // Plain values bind by position to @p0, @p1 and so on, as the query text shows.
            var table = db.SelectQuery("SELECT Name, Quantity FROM Items WHERE CategoryId = @p0 AND IsDeleted = @p1 ORDER BY Name", 1, false);
            Console.WriteLine($"SelectQuery, plain values: {string.Join(", ", table.Rows.Cast<DataRow>().Select(r => $"{r["Name"]} x{r["Quantity"]}"))}");
            // Named SelectQueryParameter objects and provider SqlParameter objects can be mixed in
            // one call.
            table = db.SelectQuery("SELECT Name FROM Items WHERE CategoryId = @CategoryId AND Name <> @name", new SelectQueryParameter { Name = "@CategoryId", Value = 2 }, new SqlParameter("@name", "Hose"));
            Console.WriteLine($"SelectQuery, SelectQueryParameter and DbParameter: {string.Join(", ", table.Rows.Cast<DataRow>().Select(r => r["Name"]))}");
            // Appending Application Name produces a different connection string for the same
            // database, which the overloads taking a connection string use.
            string otherConnectionString = connectionString + ";Application Name=RalbeTor.Example.Other";
            Console.WriteLine($"SelectQuery on another connection string: {db.SelectQuery(otherConnectionString, "SELECT COUNT(1) FROM Items").Rows[0][0]} item rows");

            Console.WriteLine($"SelectQuery<ItemRow>: {string.Join(", ", db.SelectQuery<ItemRow>("SELECT Id, Name, Quantity FROM Items WHERE IsDeleted = 0").Select(r => $"{r.Name} x{r.Quantity}"))}");
            Console.WriteLine($"DoSqlQuery<Item>: {string.Join(", ", db.DoSqlQuery<Item>("SELECT * FROM Items WHERE CategoryId = @p0", 2).Select(i => $"{i.Name} deleted={i.IsDeleted}"))}");
            // ExecuteStoreCommand uses {0}-style placeholders rather than @p0, and it returns the
            // number of rows changed.
            Console.WriteLine($"ExecuteStoreCommand: {db.ExecuteStoreCommand("UPDATE Items SET Quantity = Quantity + 1 WHERE CategoryId = {0} AND IsDeleted = 0", 1)} rows");

            Console.WriteLine($"ExecuteStoredProcedure<ItemRow>: {string.Join(", ", db.ExecuteStoredProcedure<ItemRow>("RestockCategory", 1, 10).Select(r => $"{r.Name} x{r.Quantity}"))}");
            Console.WriteLine($"ExecuteStoredProcedure count: {db.ExecuteStoredProcedure("RestockCategory", 2, 10)} rows");
            Console.WriteLine($"ExecuteScalarFunction: tools quantity {db.ExecuteScalarFunction<int>("dbo.CategoryQuantity", 1)}");
            Console.WriteLine($"ExecuteTableValuedFunction: {string.Join(", ", db.ExecuteTableValuedFunction<ItemRow>("ItemsOfCategory", 2).Select(r => $"{r.Name} x{r.Quantity}"))}");

            // One single-column DataTable is reused and its only row is renamed between three bulk
            // inserts into Categories: on the context's own connection, on another connection
            // string, and inside a committed transaction.
            table = new DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("Paint");
            db.BulkInsert(table, "Categories");
            table.Rows[0]["Name"] = "Toys";
            db.BulkInsert(otherConnectionString, table, "Categories");
            using (var transaction = db.BeginTransaction())
            {
                table.Rows[0]["Name"] = "Books";
                db.BulkInsert(table, "Categories");
                transaction.Commit();
            }
            var categories = db.DoGet<Category>(null).ToList();
            Console.WriteLine($"BulkInsert: {string.Join(", ", categories.Select(c => c.Name))}");
            // Keeps the categories with Id 1 and 2, which the items reference, and deletes the
            // rest as a list. The explicit <Category> makes overload resolution pick the
            // IEnumerable overload over the object-key one.
            db.Delete<Category>(categories.Where(c => c.Id > 2).ToList());
            Console.WriteLine($"Delete list (hard delete): {string.Join(", ", db.DoGet<Category>(null).Select(c => c.Name))}");

            // FOR JSON PATH makes the server return the rows as JSON text, which the three JSON
            // methods then read.
            string query = "SELECT Id, Name, Quantity FROM Items WHERE IsDeleted = 0 FOR JSON PATH";
            Console.WriteLine($"SelectQueryAsJsonString: {db.SelectQueryAsJsonString(query)}");
            Console.WriteLine($"SelectQueryAsJson: {db.SelectQueryAsJson(query).Count} objects; SelectQueryAsJson<ItemRow>: {string.Join(", ", db.SelectQueryAsJson<ItemRow>(query).Select(r => r.Name))}");
        }
    }
}
