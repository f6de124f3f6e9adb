using RalbeTor.Core;
using RalbeTor.Example;
using System;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace RalbeTor.Tests
{
    public class StandInFixture : IDisposable
    {
        public StandInFixture()
        {
            // Port 0 is passed in and the port actually used is read back from server.Port. The
            // Guid file name gives each test run a new, empty database file.
            var server = new SqlServerStandIn.SqlServer(0, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".db"));
            ConnectionString = $"Data Source=127.0.0.1,{server.Port};User ID=sa;Password=standin";
            Db = Program.Start(ConnectionString);
        }

        public string ConnectionString { get; }
        public ExampleDataContext Db { get; }

        /// <summary>
        /// Only the context is disposed here; the server object is not kept in a field.
        /// </summary>
        public void Dispose()
        {
            Db.Dispose();
        }
    }

    public class DataContextTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture fixture;
        private readonly ExampleDataContext db;

        public DataContextTests(StandInFixture fixture)
        {
            this.fixture = fixture;
            db = fixture.Db;
        }

        /// <summary>
        /// Insert runs before InsertAll so that category.Id is filled in before the items reference
        /// it. Items get quantities by position: ("Rake", "Hose") gives Rake 1 and Hose 2. Later
        /// tests rely on these numbers. The returned id scopes each test's queries.
        /// </summary>
        private int NewCategory(params string[] items)
        {
            var category = new Category { Name = "Category" };
            db.Insert(category);
            db.InsertAll(items.Select((name, i) => Program.NewItem(name, i + 1, category.Id)).ToList());
            return category.Id;
        }

        [Fact]
        public void PersistInsertsUpdatesReloadsAndDeletes()
        {
            int categoryId = NewCategory("Saw");
            // Single holds because the category was created with exactly one item.
            var item = db.DoGet<Item>(i => i.CategoryId == categoryId).Single();
            item.Quantity = 8;
            db.Update(item);
            // A second context stands for another session: reading 8 there proves that Update
            // reached the database.
            using (var other = new ExampleDataContext(fixture.ConnectionString))
            {
                var copy = other.DoGetByKey<Item>(item.Id);
                Assert.Equal(8, copy.Quantity);
                copy.Quantity = 9;
                other.Update(copy);
            }
            // DoReload must bring the other session's 9 into the already loaded item, not keep the
            // 8 held in memory.
            db.DoReload(item);
            Assert.Equal(9, item.Quantity);

            var doomed = Enumerable.Range(0, 5).Select(i => new Category { Name = "Doomed" }).ToList();
            db.InsertAll(doomed);
            // The third id is read before any delete runs. Each of the five rows is then removed
            // through a different Delete overload: by key, by entity, by predicate and by list.
            int third = doomed[2].Id;
            db.Delete<Category>(doomed[0].Id);
            db.Delete(doomed[1]);
            db.Delete<Category>(c => c.Id == third);
            db.Delete<Category>(doomed.Skip(3).ToList());
            Assert.Empty(db.DoGet<Category>(c => c.Name == "Doomed"));
        }

        [Fact]
        public void DeleteOfSoftDeletableKeepsRowThatOnlyReadsWithDeletedShow()
        {
            int categoryId = NewCategory("Hose", "Shovel");
            // Item rows are only marked deleted. The plain DoGet overloads hide them, while
            // DoGetWithDeleted still returns them with IsDeleted set.
            db.Delete<Item>(i => i.CategoryId == categoryId && i.Name == "Hose");
            Assert.Equal(new[] { "Shovel" }, db.DoGet<Item, string>(i => i.CategoryId == categoryId, i => i.Name));
            Assert.Equal(new[] { "Shovel" }, db.DoGet<Item>(i => i.CategoryId == categoryId).Select(i => i.Name));
            // A null predicate reads every Item row across all categories.
            Assert.DoesNotContain(db.DoGet<Item>(null), i => i.IsDeleted);
            Assert.Equal(new[] { "Hose", "Shovel" }, db.DoGetWithDeleted<Item, string>(i => i.CategoryId == categoryId, i => i.Name));
            Assert.True(db.DoGetWithDeleted<Item>(i => i.CategoryId == categoryId && i.Name == "Hose").Single().IsDeleted);
        }

        [Fact]
        public void SaveSetsDateAndSessionTrails()
        {
            var before = DateTimeOffset.Now;
            var item = Program.NewItem("Ladder", 1, NewCategory());
            var preset = Program.NewItem("Glue", 1, item.CategoryId);
            preset.SessionId = 5;
            db.InsertAll(new[] { item, preset });
            Assert.InRange(item.CreateDate, before, DateTimeOffset.Now);
            // The item without a preset SessionId ends with 7 in all three session fields, while
            // preset keeps the 5 it was given.
            Assert.Equal((7, 7, 7, 5), (item.CreateSessionId, item.ModifySessionId, item.SessionId, preset.SessionId));
            var created = item.CreateDate;
            item.Quantity = 2;
            db.Update(item);
            // Update must leave CreateDate unchanged and only move ModifyDate forward; the second
            // context then checks the new ModifyDate was stored.
            Assert.Equal(created, item.CreateDate);
            Assert.True(item.ModifyDate > created);
            using (var other = new ExampleDataContext(fixture.ConnectionString))
            {
                Assert.Equal(item.ModifyDate, other.DoGetByKey<Item>(item.Id).ModifyDate);
            }
        }

        [Fact]
        public void AuditTrailLogsEachChangeAndTellsHandlers()
        {
            // Console output is captured because a change handler writes to it. The finally block
            // restores the original writer even if a save throws, so other tests keep normal
            // output.
            var console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            var item = Program.NewItem("Drill", 1, NewCategory());
            try
            {
                db.Insert(item);
                item.Quantity = 4;
                db.Update(item);
                db.Delete(item);
            }
            finally
            {
                Console.SetOut(console);
            }
            // The logs are ordered by id, so insert, update and delete come out as event types 1,
            // 2 and 3. Each later log points back to the one before it. The item itself keeps the
            // id of the last log.
            var logs = db.DoGet<RalbeTorAuditTrailLog>(l => l.RecordId == item.Id).OrderBy(l => l.RalbeTorAuditTrailLogId).ToList();
            Assert.Equal(new[] { 1, 2, 3 }, logs.Select(l => l.EventType));
            Assert.Equal(new int?[] { null, logs[0].RalbeTorAuditTrailLogId, logs[1].RalbeTorAuditTrailLogId }, logs.Select(l => l.ReferenceRalbeTorAuditTrailLogId));
            Assert.Equal(logs[2].RalbeTorAuditTrailLogId, item.RalbeTorAuditTrailLogId);
            string Details(int logId) => string.Join(";", db.DoGet<RalbeTorAuditTrailLogDetail>(d => d.RalbeTorAuditTrailLogId == logId)
                .OrderBy(d => d.RalbeTorEntityColumnId).Select(d => d.OldValue + ">" + d.NewValue));
            // Details lists "old>new" for each column in column-id order. The insert log has empty
            // old values, the delete log has empty new values, and the update log lists only the
            // changed Quantity, "1>4".
            Assert.Equal($">Drill;>1;>2026-03-01;>{item.CategoryId};>7", Details(logs[0].RalbeTorAuditTrailLogId));
            Assert.Equal("1>4", Details(logs[1].RalbeTorAuditTrailLogId));
            Assert.Equal($"Drill>;4>;2026-03-01>;{item.CategoryId}>;7>", Details(logs[2].RalbeTorAuditTrailLogId));
            Assert.Contains("Update of Drill", output.ToString());
        }

        [Fact]
        public void TransactionCommitKeepsAndRollbackLeavesNothing()
        {
            int categoryId = NewCategory();
            using (var transaction = db.BeginTransaction())
            {
                db.Insert(Program.NewItem("Kept", 1, categoryId));
                transaction.Commit();
            }
            // The log count is taken after the commit. The rollback below must leave both the Item
            // table and the audit log count unchanged.
            int logs = db.DoGet<RalbeTorAuditTrailLog>(null).Count();
            using (var other = new ExampleDataContext(fixture.ConnectionString))
            {
                // The rollback runs on its own context, so the shared context never has a
                // transaction left open.
                other.BeginTransaction(IsolationLevel.ReadCommitted);
                other.Insert(Program.NewItem("Dropped", 1, categoryId));
                other.Rollback();
            }
            Assert.Equal(new[] { "Kept" }, db.DoGetWithDeleted<Item, string>(i => i.CategoryId == categoryId, i => i.Name));
            Assert.Equal(logs, db.DoGet<RalbeTorAuditTrailLog>(null).Count());
        }

        [Fact]
        public void ValidateRaisesOnEmptyRequiredField()
        {
            // A separate context keeps the invalid Item out of the shared one. The expected error
            // message names the failing field in parentheses.
            using (var other = new ExampleDataContext(fixture.ConnectionString))
            {
                other.DoInsert(new Item { Name = "" });
                Assert.Contains("(Name)", Assert.Throws<Exception>(() => other.Validate()).Message);
            }
        }

        [Fact]
        public void GetEntityRelationsListsForeignKeys()
        {
            var relation = Assert.Single(db.GetEntityRelations(typeof(Item)));
            Assert.Equal(("Item", "CategoryId", "Category", "Id", typeof(Category).FullName),
                (relation.ForeignKeyEntityName, relation.ForeignKeyColumnName, relation.PrimaryKeyEntityName, relation.PrimaryKeyColumnName, relation.PrimaryKeyEntityFullName));
        }

        [Fact]
        public async Task SelectQueryFillsDataTable()
        {
            int categoryId = NewCategory("Rake", "Hose");
            string Names(DataTable table) => string.Join(",", table.Rows.Cast<DataRow>().Select(r => r[0]));
            // Plain values bind by position as @p0 and @p1: category and quantity 2 match only
            // Hose.
            Assert.Equal("Hose", Names(db.SelectQuery("SELECT Name FROM Items WHERE CategoryId = @p0 AND Quantity = @p1", categoryId, 2)));
            Assert.Equal("Rake", Names(db.SelectQuery("SELECT Name FROM Items WHERE CategoryId = @c AND Name <> @name",
                new SelectQueryParameter { Name = "@c", Value = categoryId }, new SqlParameter("@name", "Hose"))));
            // The SqlParameter named "p1" without "@" still binds @p1, and the plain value 1 then
            // binds @p2, which matches Rake.
            Assert.Equal("Rake", Names(db.SelectQuery("SELECT Name FROM Items WHERE CategoryId = @p1 AND Quantity = @p2", new SqlParameter("p1", categoryId), 1)));
            // The overload that takes a connection string runs the query on a connection separate
            // from the context's.
            Assert.Equal("2", Names(db.SelectQuery(fixture.ConnectionString + ";Application Name=Other", "SELECT COUNT(1) FROM Items WHERE CategoryId = " + categoryId)));
            // Two parameters that both resolve to @c must raise ArgumentException. The call runs
            // on Task.Run with a 10 second limit, so a hang fails the test instead of blocking it.
            await Assert.ThrowsAsync<ArgumentException>(() => Task.Run(() => db.SelectQuery("SELECT @c",
                new SelectQueryParameter { Name = "c", Value = 1 }, new SqlParameter("@c", 2))).WaitAsync(TimeSpan.FromSeconds(10)));
        }

        [Fact]
        public void RawSqlQueriesAndCommands()
        {
            int categoryId = NewCategory("Saw", "Drill");
            Assert.Equal(2, db.ExecuteSqlCommand("UPDATE Items SET Quantity = 10 WHERE CategoryId = @p0", categoryId));
            // ExecuteStoreCommand uses {0}-style placeholders where ExecuteSqlCommand uses @p0.
            // Each returns the count of affected rows: 2, then 1.
            Assert.Equal(1, db.ExecuteStoreCommand("UPDATE Items SET Quantity = 20 WHERE CategoryId = {0} AND Name = {1}", categoryId, "Drill"));
            Assert.Equal(new[] { "Saw 10", "Drill 20" }, db.SelectQuery<ItemRow>("SELECT Id, Name, Quantity FROM Items WHERE CategoryId = @p0", categoryId).Select(r => r.Name + " " + r.Quantity));
            Assert.Equal(new[] { "Saw", "Drill" }, db.DoSqlQuery<Item>("SELECT * FROM Items WHERE CategoryId = @p0", categoryId).Select(i => i.Name));
        }

        [Fact]
        public void StoredProcedureAndFunctionsRun()
        {
            int categoryId = NewCategory("Saw", "Drill");
            // With a restock of 10, Saw 1 and Drill 2 become 11 and 12. Restocking by 1 again
            // affects 2 rows, after which the quantities are 12 + 13 = 25.
            Assert.Equal(new[] { "Saw 11", "Drill 12" }, db.ExecuteStoredProcedure<ItemRow>("RestockCategory", categoryId, 10).Select(r => r.Name + " " + r.Quantity));
            Assert.Equal(2, db.ExecuteStoredProcedure("RestockCategory", categoryId, 1));
            Assert.Equal(25, db.ExecuteScalarFunction<int>("dbo.CategoryQuantity", categoryId));
            Assert.Equal(new[] { "Saw", "Drill" }, db.ExecuteTableValuedFunction<ItemRow>("ItemsOfCategory", categoryId).Select(r => r.Name));
        }

        [Fact]
        public void BulkInsertCopiesRows()
        {
            // Only a Name column is supplied. Three inserts, through the plain context, a separate
            // connection string and a committed transaction, must give three "Bulk" rows.
            var table = new DataTable();
            table.Columns.Add("Name");
            table.Rows.Add("Bulk");
            db.BulkInsert(table, "Categories");
            db.BulkInsert(fixture.ConnectionString + ";Application Name=Other", table, "Categories");
            using (var transaction = db.BeginTransaction())
            {
                db.BulkInsert(table, "Categories");
                transaction.Commit();
            }
            Assert.Equal(3, db.DoGet<Category>(c => c.Name == "Bulk").Count());
        }

        [Fact]
        public void SelectQueryAsJsonReadsForJsonPath()
        {
            int categoryId = NewCategory("Saw", "Drill");
            string query = "SELECT Name, Quantity FROM Items WHERE CategoryId = @p0 FOR JSON PATH";
            // The same FOR JSON PATH query is read three ways: as a raw string, as an indexable
            // JSON array, and deserialized into ItemRow objects.
            Assert.Equal("[{\"Name\":\"Saw\",\"Quantity\":1},{\"Name\":\"Drill\",\"Quantity\":2}]", db.SelectQueryAsJsonString(query, categoryId));
            Assert.Equal("Drill", (string)db.SelectQueryAsJson(query, categoryId)[1]["Name"]);
            Assert.Equal(new[] { 1, 2 }, db.SelectQueryAsJson<ItemRow>(query, categoryId).Select(r => r.Quantity));
        }

        [Fact]
        public void ResolveOfUnregisteredServiceFailsOnlyWhenRequired()
        {
            // Resolving an unregistered service returns null, unless required is true, in which
            // case it throws InvalidOperationException.
            Assert.Null(DependencyFactory.Resolve<IDisposable>());
            Assert.Throws<InvalidOperationException>(() => DependencyFactory.Resolve<IDisposable>(true));
        }
    }
}
