/*
 * Shared fixture for the database tests: entity classes and maps for the person, pet and stock
 * tables, and a connector reading the same connection string. DbTest's constructor drops,
 * recreates and seeds all three tables before every test. Parallel test runs are turned off for
 * the assembly because every test rewrites the same tables.
 */
using System;
using System.Data;
using System.Linq;
using DBMapper.Service;
using MySqlConnector;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DBMapper.Tests
{
    /// <summary>
    /// Stored in pet.Kind as an INT, so Cat is 0 and Dog is 1.
    /// </summary>
    public enum Kind { Cat, Dog }

    public class Person
    {
        public int? Id { get; set; }
        public string Name { get; set; }
        public int? Age { get; set; }
        public bool Active { get; set; }
        /// <summary>
        /// Has only a getter; MappingTests expects Person's columns to be Id, Name, Age and Active,
        /// so it is not a column.
        /// </summary>
        public string Nick { get { return Name; } }
    }

    public class PersonMap : BaseMap<Person>
    {
        public PersonMap()
        {
            Table("person");
            Map(p => p.Id).Identity();
            MapAll();
        }
    }

    public class Pet
    {
        public int Id { get; set; }
        public int OwnerId { get; set; }
        public string Name { get; set; }
        public Kind Kind { get; set; }
    }

    public class PetMap : BaseMap<Pet>
    {
        public PetMap()
        {
            Table("pet");
            Map(p => p.Id).Identity();
            Map(p => p.Name).Column("pet_name");
            MapAll();
        }
    }

    public class Stock
    {
        public int Id { get; set; }
        public string Code { get; set; }
        public int Amount { get; set; }
    }

    public class StockMap : BaseMap<Stock>
    {
        public StockMap()
        {
            Table("stock");
            Map(s => s.Id).Identity();
            MapAll();
            // Matches the UNIQUE constraint on stock.Code; the factory's on-duplicate update
            // leaves this column out when it is the map's only unique index.
            AddUniqueIndex(s => s.Code);
        }
    }

    public class TestConnector : Connector
    {
        public static readonly string ConnectionString = Environment.GetEnvironmentVariable("DBMAPPER_CONNECTION")
            ?? "Server=127.0.0.1;Port=3306;Database=dbmapper;User ID=dbmapper;Password=dbmapper";

        public override IDbConnection CreateConnection
        {
            get { return new MySqlConnection(ConnectionString); }
        }
    }

    /// <summary>
    /// Each test class derives from it: every test starts on Connector.Current with fresh tables.
    /// </summary>
    public abstract class DbTest
    {
        /// <summary>
        /// Static, so all test instances share one connector.
        /// </summary>
        static readonly TestConnector connector = new TestConnector();

        protected DbTest()
        {
            Connector.Current = connector;
            // Auto-increment gives Ann, Bob, Cid and Dan ids 1 to 4; Cid has a NULL age and Bob is
            // the only inactive one. Rex (Dog) and Tom (Cat) belong to Ann, and Kit (Cat) to Bob.
            Exec(@"DROP TABLE IF EXISTS person, pet, stock;
                CREATE TABLE person (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Age INT NULL, Active BOOL NOT NULL DEFAULT 0);
                CREATE TABLE pet (Id INT AUTO_INCREMENT PRIMARY KEY, OwnerId INT NOT NULL, pet_name VARCHAR(50), Kind INT NOT NULL);
                CREATE TABLE stock (Id INT AUTO_INCREMENT PRIMARY KEY, Code VARCHAR(20) NOT NULL UNIQUE, Amount INT NOT NULL);
                INSERT INTO person (Name, Age, Active) VALUES ('Ann', 30, 1), ('Bob', 40, 0), ('Cid', NULL, 1), ('Dan', 25, 1);
                INSERT INTO pet (OwnerId, pet_name, Kind) VALUES (1, 'Rex', 1), (1, 'Tom', 0), (2, 'Kit', 0);");
        }

        protected static void Exec(string sql, params object[] args)
        {
            new SQLCommand(sql, args).CreateCommand().ExecuteNonQuery();
        }

        protected static MySqlConnection Open()
        {
            // A connection of its own, outside Connector.Current.
            var conn = new MySqlConnection(TestConnector.ConnectionString);
            conn.Open();
            return conn;
        }

        protected static Person Find(string name)
        {
            // Single throws unless exactly one person has the name.
            return BaseReadFacade<Person>.Reader.List(new SQLQuery<Person>().Where(p => p.Name == name)).Single();
        }

        protected static long Count(string table)
        {
            // MySQL returns COUNT(*) as a BIGINT, hence long.
            return Loader.LoadScalar<long>(new SQLCommand("SELECT COUNT(*) FROM " + table).CreateCommand());
        }
    }
}
