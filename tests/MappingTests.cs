/*
 * Tests how maps are found and built. It covers MapStorage finding a class's map by name, MapAll
 * with exclusions, and MapFrom copying another map's table, columns and unique indexes. It also
 * covers swapping a map at run time, rewriting table names through SQLCommand.GetDynamicTable, and
 * copying and reading property values by name. Note and its archive map have no table in the
 * database; only their map data is read.
 */
using System;
using System.Linq;
using Xunit;

namespace DBMapper.Tests
{
    public class Employee
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public decimal Salary { get; set; }
    }

    public class EmployeeMap : BaseMap<Employee>
    {
        public EmployeeMap()
        {
            Table("person");
            // Takes the Person columns that Employee also has, Id and Name; Salary has no Person
            // column and stays unmapped.
            MapFrom<Person>();
        }
    }

    public class StockView
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public string Place { get; set; }
    }

    public class StockViewMap : BaseMap<StockView>
    {
        public StockViewMap()
        {
            // Takes Stock's columns and unique index; MapAll then adds Place, which Stock lacks.
            MapFrom<Stock>();
            MapAll();
        }
    }

    public class StockTotal
    {
        public int Id { get; set; }
        public int Amount { get; set; }
    }

    public class StockTotalMap : BaseMap<StockTotal>
    {
        public StockTotalMap()
        {
            MapFrom<Stock>();
        }
    }

    public class Note
    {
        public int Id { get; set; }
        public string Text { get; set; }
        public string Secret { get; set; }
    }

    public class NoteMap : BaseMap<Note>
    {
        public NoteMap()
        {
            Table("note");
            // Every property but Secret becomes a column.
            MapAll(n => n.Secret);
        }
    }

    public class NoteArchiveMap : BaseMap<Note>
    {
        public NoteArchiveMap()
        {
            Table("note_archive");
            MapAll();
        }
    }

    public class Unmapped
    {
    }

    public class MappingTests : DbTest
    {
        [Fact]
        public void MapStorageFindsTheMapOfAClass()
        {
            var map = MapStorage.Get<Person>();
            Assert.Equal("person", MapStorage.Table<Person>());
            Assert.Equal(new[] { "Id", "Name", "Age", "Active" }, map.Columns.Select(c => c.ColumnName));
            Assert.True(map.GetByPropertyName("id").IsIdentity);
            Assert.Equal("pet_name", MapStorage.Get<Pet>().GetByPropertyName("Name").ColumnName);
            Assert.Equal("Code", MapStorage.Get<Stock>().UniqueIndexes.Single().Single().ColumnName);
            Assert.Equal(new[] { "Id", "Text" }, MapStorage.Get<Note>().Columns.Select(c => c.ColumnName));
            Assert.True(MapStorage.IsMapped(typeof(Pet)));
            Assert.False(MapStorage.IsMapped(typeof(Unmapped)));
            // The message shows the map class is looked up as the class name followed by Map.
            Assert.Equal("Map Class UnmappedMap is not found", Assert.Throws<Exception>(() => MapStorage.Get(typeof(Unmapped))).Message);

            Assert.Equal("note", MapStorage.Table<Note>());
            // Swaps Note's map for NoteArchiveMap from here on; a map built for another class is
            // refused.
            MapStorage.OverrideMapping(typeof(Note), typeof(NoteArchiveMap));
            Assert.Equal("note_archive", MapStorage.Table<Note>());
            Assert.Throws<Exception>(() => MapStorage.OverrideMapping(typeof(Person), typeof(NoteArchiveMap)));
        }

        [Fact]
        public void MapFromCopiesTheParentsColumnsAndIndexes()
        {
            Assert.Equal(new[] { "Id", "Name" }, MapStorage.Get<Employee>().Columns.Select(c => c.ColumnName));
            Assert.Equal(2, BaseReadFacade<Employee>.Reader.List(new SQLQuery<Employee>().Where(e => e.Name == "Bob")).Single().Id);
            var eve = new Employee { Name = "Eve" };
            BaseFacade<Employee>.Instance.Save(eve);
            // The seed holds four people, so auto-increment gives Eve id 5; person's Age allows
            // NULL and Active has a default, so inserting only Name works.
            Assert.Equal(5, eve.Id);

            var view = MapStorage.Get<StockView>();
            Assert.Equal("Code", view.UniqueIndexes.Single().Single().ColumnName);
            // Column lookup ignores case: place finds the Place column.
            Assert.Same(view.GetByPropertyName("Place"), view.GetByColumnName("place"));
            // Code is not among StockTotal's columns, so Stock's unique index is not copied.
            Assert.Empty(MapStorage.Get<StockTotal>().UniqueIndexes);
            Assert.Equal(new[] { "Id", "Amount" }, MapStorage.Get<StockTotal>().Columns.Select(c => c.ColumnName));
        }

        [Fact]
        public void GetDynamicTableRewritesTableNames()
        {
            Exec("CREATE TABLE old_person LIKE person; INSERT INTO old_person (Name, Active) VALUES ('Old', 1)");
            // A table name passed to SQLQuery replaces the map's table for that query.
            Assert.Equal("Old", BaseReadFacade<Person>.Reader.List(new SQLQuery<Person>("old_person")).Single().Name);
            // Static: while it is set, person is read as old_person. The finally block resets it
            // and drops the table, so later tests are unaffected.
            SQLCommand.GetDynamicTable = table => "old_" + table;
            try
            {
                Assert.Equal("Old", BaseReadFacade<Person>.Reader.List().Single().Name);
            }
            finally
            {
                SQLCommand.GetDynamicTable = null;
                Exec("DROP TABLE old_person");
            }
        }

        [Fact]
        public void PropertiesAreCopiedReadAndSetByName()
        {
            var ann = Find("Ann");
            var copy = new Person();
            BaseFacade<Person>.Copy(ann, copy);
            // Copy carries every mapped value across.
            Assert.Equal(new object[] { 1, "Ann", 30, true }, new object[] { copy.Id, copy.Name, copy.Age, copy.Active });

            Assert.True(BaseFacade<Person>.HasProperty("Age"));
            Assert.False(BaseFacade<Person>.HasProperty("Salary"));
            BaseFacade<Person>.SetPropertyValue(copy, "Age", 5);
            Assert.Equal(5, BaseFacade<Person>.GetPropertyValue(copy, "Age"));
            // An unknown property gives null instead of throwing.
            Assert.Null(BaseFacade<Person>.GetPropertyValue(copy, "Salary"));

            // A dotted path is followed step by step: Ann's name has length 3, and a null Name
            // along the path gives null.
            Assert.Equal(3, MapStorage.GetPropertyValue(copy, "Name.Length"));
            copy.Name = null;
            Assert.Null(MapStorage.GetPropertyValue(copy, "Name.Length"));
        }
    }
}
