/*
 * Covers writing people and stock rows through the facades and the connection-taking savers and
 * removers. It checks id assignment on insert and updates of chosen columns. It also checks
 * batched inserts without ids with progress reporting, insert-or-update on a duplicate key,
 * deletes and truncation. Ids follow the four seeded people, so the first new row gets 5. Tests
 * that take a connection commit explicitly or use the *InTransaction forms before reading back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DBMapper.Service;
using Xunit;

namespace DBMapper.Tests
{
    public class SaveTests : DbTest
    {
        /// <summary>
        /// Progress sink that never aborts and records the reported range and every value, so the
        /// batching steps can be checked.
        /// </summary>
        class Recorder : IProgress
        {
            public List<int> Values = new List<int>();
            public int Min, Max;
            public void Start() { }
            public bool Abort() { return false; }
            public void Stop() { }
            public void Title(string title) { }
            public void Message(string text) { }
            public void Log(string text) { }
            public void Range(int min, int max) { Min = min; Max = max; }
            public void Progress(int value) { Values.Add(value); }
        }

        [Fact]
        public void SaveInsertsNewItemsWithIdsAndUpdatesSavedOnes()
        {
            var eve = new Person { Name = "Eve", Age = 22, Active = true };
            BaseFacade<Person>.Instance.Save(eve);
            // Inserting assigns the new key to the object, 5 after the four seeded rows.
            Assert.Equal(5, eve.Id);

            var ann = Find("Ann");
            ann.Age = 31;
            var fay = new Person { Name = "Fay" };
            // A mixed list updates Ann, who has an Id, and inserts Fay, who gets 6.
            BaseFacade<Person>.Instance.Save(new List<Person> { ann, fay });
            Assert.Equal(6, fay.Id);
            Assert.Equal(31, Find("Ann").Age);
            Assert.Equal(22, Find("Eve").Age);
            Assert.Equal(6, Count("person"));
        }

        [Fact]
        public void SaveOnTheCallersConnection()
        {
            var gil = new Person { Name = "Gil", Active = true };
            var hal = new Person { Name = "Hal" };
            using (var conn = Open())
            {
                using (var tran = conn.BeginTransaction())
                {
                    BaseFacadeWC<Person>.Instance.Save(conn, tran, gil);
                    BaseFacadeWC<Person>.Instance.Save(conn, tran, new List<Person> { hal });
                    tran.Commit();
                }
                gil.Age = 60;
                // Gil already has Id 5 and is updated; the new Ivy is inserted and gets 7.
                SaverWC.SaveInTransaction(new List<Person> { gil, new Person { Name = "Ivy" } }, conn);
            }
            Assert.Equal(new int?[] { 5, 6 }, new[] { gil.Id, hal.Id });
            Assert.Equal(60, Find("Gil").Age);
            Assert.Equal(7, Find("Ivy").Id);
        }

        [Fact]
        public void UpdateChangesOnlyTheChosenColumns()
        {
            var ann = Find("Ann");
            ann.Age = 50;
            ann.Active = false;
            // Only Age is written, so the Active change stays in memory and the row stays active.
            BaseFacade<Person>.Instance.Update(ann, p => p.Age);
            Assert.Equal(50, Find("Ann").Age);
            Assert.True(Find("Ann").Active);

            var bob = Find("Bob");
            bob.Age = 41;
            bob.Name = "Rob";
            // Only Name is written; Bob's Age stays 40 and the row is now found as Rob.
            Saver.Update(bob, p => p.Name);
            Assert.Equal(40, Find("Rob").Age);

            using (var conn = Open())
            {
                var cid = Find("Cid");
                cid.Age = 70;
                cid.Name = "Kid";
                // The column list comes from the mapping, so Name stays Cid while Age becomes 70.
                SaverWC.UpdateInTransaction(cid, conn, MapStorage.Get<Person>().ToColumns(p => p.Age));
            }
            Assert.Equal(70, Find("Cid").Age);

            var dan = Find("Dan");
            dan.Age = 26;
            // Without columns every mapped column is written.
            BaseFacade<Person>.Instance.Update(dan);
            Assert.Equal(26, Find("Dan").Age);

            // Updating an object with no Id throws a plain Exception instead of inserting it.
            var unsaved = Assert.Throws<Exception>(() => BaseFacade<Person>.Instance.Update(new Person { Name = "New" }, p => p.Age));
            Assert.Equal("Can't update not saved item", unsaved.Message);
        }

        [Fact]
        public void FastSaveWithoutIdStoresEveryItemInSteps()
        {
            var items = Enumerable.Range(0, 250).Select(i => new Person { Name = "P" + i, Age = i }).ToList();
            var progress = new Recorder();
            // 250 items in steps of 100 report the range 0 to 250 and progress after each batch:
            // 100, 200, then 250.
            BaseFacade<Person>.Instance.FastSaveWithoutId(items, 100, progress);
            Assert.Equal(254, Count("person"));
            Assert.Equal(new[] { 0, 250 }, new[] { progress.Min, progress.Max });
            Assert.Equal(new[] { 100, 200, 250 }, progress.Values);
            Assert.Equal(249, Find("P249").Age);

            using (var conn = Open())
            {
                using (var tran = conn.BeginTransaction())
                {
                    // Items already stored are inserted again as new rows: 3 here in steps of 2,
                    // then 5 more, so 254 + 3 + 5 = 262.
                    BaseFacadeWC<Person>.Instance.FastSaveWidthoutId(conn, tran, items.Take(3).ToList(), 2);
                    tran.Commit();
                }
                SaverWC.FastSaveWithoutIdInTransaction(items.Take(5).ToList(), conn, 2);
            }
            Assert.Equal(262, Count("person"));
        }

        [Fact]
        public void InsertOnDuplicateUpdateUpdatesTheRowWithTheSameKey()
        {
            Exec("INSERT INTO stock (Code, Amount) VALUES ('A', 1), ('B', 2), ('C', 3)");
            BaseFacade<Stock>.Instance.InsertOnDuplicateUpdate(new Stock { Code = "A", Amount = 10 });
            // B exists and its Amount changes to 20, while D is new and is inserted with 4.
            Saver.InsertOnDuplicateUpdate(new List<Stock> { new Stock { Code = "B", Amount = 20 }, new Stock { Code = "D", Amount = 4 } }, 1, null, s => s.Amount);
            using (var conn = Open())
                SaverWC.FastInsertOnDuplicateUpdate(new List<Stock> { new Stock { Code = "C", Amount = 30 } }, conn, null);

            var stock = BaseReadFacade<Stock>.Reader.List().OrderBy(s => s.Code).ToList();
            Assert.Equal(new[] { "A", "B", "C", "D" }, stock.Select(s => s.Code));
            // Every existing code now holds its new amount and D keeps 4; the row count shows no
            // duplicate codes.
            Assert.Equal(new[] { 10, 20, 30, 4 }, stock.Select(s => s.Amount));
        }

        [Fact]
        public void DeleteRemovesTheItemAndRefusesOneWithoutId()
        {
            BaseFacade<Person>.Instance.Delete(Find("Ann"));
            Remover.Delete(Find("Bob"));
            using (var conn = Open())
            {
                using (var tran = conn.BeginTransaction())
                {
                    BaseFacadeWC<Person>.Instance.Delete(conn, tran, Find("Cid"));
                    tran.Commit();
                }
                // Only Id is set, and that is enough to delete Dan's row.
                RemoverWC.DeleteInTransaction(new Person { Id = 4 }, conn);
            }
            Assert.Equal(0, Count("person"));

            // Deleting an object without an Id throws rather than touching the table.
            var noId = Assert.Throws<Exception>(() => BaseFacade<Person>.Instance.Delete(new Person { Name = "Eve" }));
            Assert.Equal("Can't delete item without id", noId.Message);
        }

        [Fact]
        public void TruncateEmptiesTheTable()
        {
            using (var conn = Open())
                RemoverWC.Truncate<Pet>(conn, null);
            Assert.Equal(0, Count("pet"));
            Assert.Equal(4, Count("person"));
        }
    }
}
