/*
 * Tests the Transactor helpers on the shared current connection and TransactorWC on a
 * caller-supplied connection. Each overload is run to success or failure and the person count is
 * checked to prove rollback. Failure is reported through a bool with an exception or message, a
 * result value, or a rethrown exception. The last block shows that Transactor.Run inside an outer
 * transaction on Connector.Current is undone when that outer transaction rolls back.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBMapper.Service;
using Xunit;

namespace DBMapper.Tests
{
    public class TransactionTests : DbTest
    {
        /// <summary>
        /// Saves a person with only a name, through the facade that manages its own connection.
        /// </summary>
        static void Save(string name)
        {
            BaseFacade<Person>.Instance.Save(new Person { Name = name });
        }

        [Fact]
        public void TransactorCommitsRollsBackAndJoins()
        {
            var eve = new Person { Name = "Eve" };
            // The unnamed second person makes the list save fail; Eve's insert is rolled back too
            // and no Id is left on her.
            Assert.ThrowsAny<Exception>(() => BaseFacade<Person>.Instance.Save(new List<Person> { eve, new Person() }));
            Assert.Equal(4, Count("person"));
            Assert.Null(eve.Id);

            string message;
            // On failure the bool overload returns false, passes out the exception message and
            // undoes the Save.
            Assert.False(Transactor.Run(new Transactor.InTranProcess(() => { Save("Eve"); throw new Exception("stop"); }), out message));
            Assert.Equal("stop", message);
            Assert.Equal(4, Count("person"));

            long count;
            // The count is taken inside the transaction, so it already includes Fay.
            Transactor.Run(new Transactor.InTranProcessWithResult<long>(() => { Save("Fay"); return Count("person"); }), out count);
            Assert.Equal(5, count);

            Exception error;
            int result;
            Assert.False(Transactor.Run(new Transactor.InTranProcessWithResult<int>(() => { Save("Gil"); throw new InvalidOperationException(); }), out error, out result));
            Assert.IsType<InvalidOperationException>(error);
            Assert.True(Transactor.Run(new Transactor.InTranProcessWithResult<int>(() => 7), out message, out result, IsolationLevel.Serializable));
            Assert.Equal(7, result);
            // The overload without out parameters rethrows, after rolling back Hal.
            Assert.Throws<InvalidOperationException>(() => Transactor.Run(new Transactor.InTranProcess(() => { Save("Hal"); throw new InvalidOperationException(); })));
            Assert.True(Transactor.Run(new Transactor.InTranProcess(() => Save("Ivy")), out error));
            // Only Fay and Ivy were committed, so 4 + 2 = 6.
            Assert.Equal(6, Count("person"));

            Connector.Current.BeginTransaction();
            // Run joins the open outer transaction, so the Rollback below also discards Jon.
            Transactor.Run(new Transactor.InTranProcess(() => Save("Jon")));
            Connector.Current.Rollback();
            Connector.Current.BeginTransaction();
            Save("Kim");
            Connector.Current.Commit();
            // Jon is missing from the final names, while Kim, committed in its own outer
            // transaction, is listed.
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan", "Fay", "Ivy", "Kim" }, Loader.LoadColumn<string>(new SQLCommand("SELECT Name FROM person ORDER BY Id").CreateCommand(), "Name"));
        }

        [Fact]
        public void TransactorWCRunsOnTheGivenConnection()
        {
            // Inserts on the connection and transaction passed in, so the insert belongs to the
            // running transaction.
            TransactorWC.InTranProcess insert = (c, t) => new SQLCommand("INSERT INTO person (Name, Active) VALUES ('Eve', 1)").CreateCommand(c, t).ExecuteNonQuery();
            using (var conn = Open())
            {
                TransactorWC.InTranProcess fail = (c, t) => { insert(c, t); throw new InvalidOperationException("undo"); };
                Exception error;
                Assert.False(TransactorWC.Run(conn, fail, out error));
                Assert.IsType<InvalidOperationException>(error);
                string message;
                Assert.False(TransactorWC.Run(conn, fail, out message));
                Assert.Equal("undo", message);
                Assert.Throws<InvalidOperationException>(() => TransactorWC.Run(conn, fail));
                // All three failure forms rolled back their inserts.
                Assert.Equal(4, Count("person"));

                long count;
                TransactorWC.Run(conn, (c, t) => { insert(c, t); return Loader.LoadScalar<long>(new SQLCommand("SELECT COUNT(*) FROM person").CreateCommand(c, t)); }, out count);
                // The count runs in the same transaction and sees its own uncommitted insert.
                Assert.Equal(5, count);
                Assert.False(TransactorWC.Run<long>(conn, (c, t) => { insert(c, t); throw new Exception("no"); }, out message, out count));
                Assert.True(TransactorWC.Run(conn, insert, out error, IsolationLevel.ReadCommitted));
                Assert.True(TransactorWC.Run(conn, (c, t) => 1, out error, out count));
            }
            // Two inserts were committed, by the count run and the ReadCommitted run; the last run
            // returns 1 without inserting.
            Assert.Equal(6, Count("person"));
        }
    }
}
