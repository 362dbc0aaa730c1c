/*
 * Tests the older name-based mapping API on the person table. A Mapper is built by hand with field
 * names, an identity, a unique index and generated fields. The tests check its value conversion in
 * SetValue and GetValue, and run SQLCriteria fragments as WHERE clauses against the seeded rows.
 */
using System.Linq;
using DBMapper.Service;
using Xunit;

namespace DBMapper.Tests
{
    public class LegacyPerson
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
        public Kind? Kind { get; set; }
    }

    public class LegacyTests : DbTest
    {
        /// <summary>
        /// Built once; the test expects MapperStorage to return this same instance for
        /// LegacyPerson.
        /// </summary>
        static readonly Mapper<LegacyPerson> mapper = CreateMapper();

        static Mapper<LegacyPerson> CreateMapper()
        {
            var map = new Mapper<LegacyPerson>(true, "person");
            map.Map(p => p.Id, "id", true);
            map.MapPropertyNames(p => p.Name, p => p.Age);
            map.Map(p => p.Kind, "kind_id");
            map.AddUniqueIndex(p => p.Name);
            map.AddGeneratedFields(p => p.Age);
            return map;
        }

        [Fact]
        public void MapperMapsPropertiesToFields()
        {
            Assert.Same(mapper, MapperStorage.Get<LegacyPerson>());
            Assert.Equal("person", MapperStorage.Get(typeof(LegacyPerson)).DBTable);
            Assert.Equal(new[] { "id", "Name", "Age", "kind_id" }, mapper.Fields);
            Assert.True(mapper.IsIdentity("id"));
            Assert.True(mapper.IsGenerated("Age"));
            Assert.False(mapper.IsGenerated("Name"));
            Assert.Equal("Name", mapper.UniqueIndexes.Single().Single());

            var item = new LegacyPerson();
            // The name is matched regardless of case, and the long 7 is converted to the int
            // property.
            mapper.SetValue(item, "ID", 7L);
            // An int becomes the nullable enum, 1 giving Kind.Dog.
            mapper.SetValue(item, "kind_id", 1);
            Assert.Equal(7, item.Id);
            Assert.Equal(Kind.Dog, item.Kind);
            mapper.SetValue(item, "kind_id", null);
            // Null sets a nullable property to null but a plain int to 0.
            mapper.SetValue(item, "Age", null);
            Assert.Null(item.Kind);
            Assert.Equal(0, item.Age);
            Assert.Equal(7, mapper.GetValue(item, "Id"));
        }

        [Fact]
        public void SQLCriteriaGivesACommandFragment()
        {
            var single = SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.More, 30).Create();
            Assert.Equal("Age > @arg0", single.Text);
            Assert.Equal(30, single.Parameters["arg0"]);
            Assert.Equal("Age IS NULL", SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.Equal, (object)null).Create().Text);
            // A property on the right gives its field name, not a parameter.
            Assert.Equal("Age < id", SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.Less, p => p.Id).Create().Text);

            // On the seeded rows, Age > 35 or Name = Dan matches Bob and Dan.
            var either = SQLCriteria.OR<LegacyPerson>(
                SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.More, 35),
                SQLCriteria.Where<LegacyPerson>(p => p.Name, SQLCriteria.Operators.Equal, "Dan")).Create();
            // Age <= 30 and Name <> Dan matches Ann only; Cid's NULL age fails every comparison.
            var both = SQLCriteria.AND<LegacyPerson>(
                SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.LessEqual, 30),
                SQLCriteria.Where<LegacyPerson>(p => p.Name, SQLCriteria.Operators.NotEqual, "Dan")).Create();
            // The two fragments are joined with OR, so the rows are Ann, Bob and Dan, sorted by
            // name.
            var cmd = new SQLCommand("SELECT Name FROM person WHERE").AppendParameters(either.Text, either.Parameters)
                .Append("OR").AppendParameters(both.Text, both.Parameters).Append("ORDER BY Name");
            Assert.Equal(new[] { "Ann", "Bob", "Dan" }, Loader.LoadColumn<string>(cmd.CreateCommand(), "Name"));

            // (Age > 35 or Name = Dan) and Name <> Bob leaves Dan: Bob passes the OR but fails the
            // last test.
            var nested = SQLCriteria.AND<LegacyPerson>(
                SQLCriteria.OR<LegacyPerson>(
                    SQLCriteria.Where<LegacyPerson>(p => p.Age, SQLCriteria.Operators.More, 35),
                    SQLCriteria.Where<LegacyPerson>(p => p.Name, SQLCriteria.Operators.Equal, "Dan")),
                SQLCriteria.Where<LegacyPerson>(p => p.Name, SQLCriteria.Operators.NotEqual, "Bob")).Create();
            cmd = new SQLCommand("SELECT Name FROM person WHERE").AppendParameters(nested.Text, nested.Parameters);
            Assert.Equal(new[] { "Dan" }, Loader.LoadColumn<string>(cmd.CreateCommand(), "Name"));
        }
    }
}
