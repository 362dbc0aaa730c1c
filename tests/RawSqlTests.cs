/*
 * Runs hand-written SQL through SQLCommand and every Loader form: entity lists, single rows, one
 * column, key/value pairs and scalars. Each command carries named parameters supplied as
 * name/value pairs or dictionaries. Fragments can be prepended, appended or combined into one
 * command. A stored procedure is also created and called with named arguments.
 */
using System.Collections.Generic;
using System.Linq;
using DBMapper.Service;
using Xunit;

namespace DBMapper.Tests
{
    public class RawSqlTests : DbTest
    {
        [Fact]
        public void RawSqlIsReadWithEachLoaderForm()
        {
            // The appended fragment brings its own parameter, so the query is Age > 26 AND Active,
            // which only Ann meets.
            var cmd = new SQLCommand("SELECT * FROM person WHERE Age > @min", "min", 26).Append("AND Active = @active ORDER BY Name", "active", true);
            Assert.Equal(new[] { "Ann" }, Loader.LoadList<Person>(cmd.CreateCommand()).Select(p => p.Name));
            // A new DB command is created for each load from the same SQLCommand.
            Assert.Equal(30, Loader.LoadSingle<Person>(cmd.CreateCommand()).Age);
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan" }, Loader.LoadColumn<string>(new SQLCommand("SELECT Name FROM person ORDER BY Name").CreateCommand(), "Name"));
            var pairs = Loader.LoadPair<int, string>(new SQLCommand("SELECT Id, Name FROM person WHERE Id < @id ORDER BY Id", "id", 3).CreateCommand(), "Id", "Name");
            Assert.Equal(new[] { new KeyValuePair<int, string>(1, "Ann"), new KeyValuePair<int, string>(2, "Bob") }, pairs);
            // COUNT(*) is read as long, matching the 64-bit count MySQL returns.
            Assert.Equal(4L, Loader.LoadScalar<long>(new SQLCommand("SELECT COUNT(*) FROM person").CreateCommand()));

            // The list starts with one item, yet holds four afterwards, so loading replaces the
            // contents rather than adding to them.
            var list = new List<Person> { new Person() };
            string error = null;
            Assert.True(Loader.LoadList(new SQLCommand("SELECT * FROM person").CreateCommand(), list, ref error));
            Assert.Equal(4, list.Count);
            // On failure the method returns false and writes the database error, which names the
            // missing table, into error.
            Assert.False(Loader.LoadList(new SQLCommand("SELECT * FROM nosuch").CreateCommand(), list, ref error));
            Assert.Contains("nosuch", error);
        }

        [Fact]
        public void FragmentsKeepTheirOwnParameters()
        {
            // Three fragments each bind @name to a different value, 35, Bob and Dan, and the
            // result Bob and Dan shows each fragment keeps its own value; the null dictionary adds
            // no parameters.
            var cmd = new SQLCommand("Name = @name", "name", "Bob")
                .Prepend("SELECT Name FROM person WHERE Age > @name AND", "name", 35)
                .AppendParameters("OR Name = @name", new Dictionary<string, object> { { "name", "Dan" } })
                .PrependParameters("SELECT Name FROM (", null)
                .Append(") AS t ORDER BY Name");
            Assert.Equal(new[] { "Bob", "Dan" }, Loader.LoadColumn<string>(cmd.CreateCommand(), "Name"));

            var combined = SQLCommand.Combine(
                new SQLCommand("INSERT INTO person (Name, Active) VALUES (@name, @active)", "name", "Eve", "active", true),
                new SQLCommand("SELECT COUNT(*) FROM person WHERE Name = @name OR Age = @age", "name", "Eve", "age", 25));
            // Both statements bind @name to Eve; the count finds the just-inserted Eve plus Dan,
            // who is 25, giving 2.
            Assert.Equal(2L, Loader.LoadScalar<long>(combined.CreateCommand()));
        }

        [Fact]
        public void StoredProcedureTakesNamedArguments()
        {
            Exec("DROP PROCEDURE IF EXISTS older_than; CREATE PROCEDURE older_than(IN minAge INT) SELECT * FROM person WHERE Age > minAge ORDER BY Name");
            // Parameters after the two nulls are name/value pairs, so minAge 28 selects Ann and
            // Bob.
            var people = Loader.LoadList<Person>(SQLCommand.CreateStoredProcedure("older_than", null, null, "minAge", 28));
            Assert.Equal(new[] { "Ann", "Bob" }, people.Select(p => p.Name));
        }
    }
}
