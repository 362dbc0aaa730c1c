/*
 * Runs a short round trip against a MariaDB table. It points Connector.Current at a MySqlConnector
 * connection and recreates the people table. It then inserts, lists, filters, updates and deletes
 * Person rows through BaseFacade<Person>, printing the table after each step. The map makes Id the
 * identity column, so inserts leave it to AUTO_INCREMENT, and updates and deletes find rows by it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using DBMapper;
using DBMapper.Service;
using MySqlConnector;

namespace Example
{
    public class Person
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Age { get; set; }
    }

    public class PersonMap : BaseMap<Person>
    {
        public PersonMap()
        {
            Table("people");
            Map(p => p.Id).Identity();
            MapAll();
        }
    }

    public class MariaDbConnector : Connector
    {
        public override IDbConnection CreateConnection
        {
            get
            {
                // The DBMAPPER_CONNECTION environment variable, where set, replaces the default
                // connection string.
                return new MySqlConnection(Environment.GetEnvironmentVariable("DBMAPPER_CONNECTION")
                    ?? "Server=127.0.0.1;Port=3306;Database=dbmapper;User ID=dbmapper;Password=dbmapper");
            }
        }
    }

    public static class Program
    {
        static void Print(string title, List<Person> people)
        {
            Console.WriteLine(title);
            foreach (var p in people)
                Console.WriteLine("  {0} {1}, {2}", p.Id, p.Name, p.Age);
        }

        public static void Main()
        {
            Connector.Current = new MariaDbConnector();
            new SQLCommand("DROP TABLE IF EXISTS people; CREATE TABLE people (Id INT AUTO_INCREMENT PRIMARY KEY, Name VARCHAR(50) NOT NULL, Age INT NOT NULL)")
                .CreateCommand().ExecuteNonQuery();

            var people = BaseFacade<Person>.Instance;
            var ada = new Person { Name = "Ada", Age = 36 };
            var alan = new Person { Name = "Alan", Age = 41 };
            people.Save(new List<Person> { ada, alan });
            Print("Saved:", people.List());
            // With ages 36 and 41, only Alan passes Age > 40.
            Print("Older than 40:", people.List(new SQLQuery<Person>().Where(p => p.Age > 40)));

            ada.Age = 37;
            // Only the Age column is set, and the row is matched by ada's Id, so ada must carry
            // the id of her row.
            people.Update(ada, p => p.Age);
            Print("After Ada's birthday:", people.List());

            people.Delete(alan);
            Print("After deleting Alan:", people.List());
            Connector.Current.Close();
        }
    }
}
