/*
 * Exercises the read and delete paths of the mapper against four seeded people: Ann (Id 1, Age 30,
 * active), Bob (inactive, Age above 35), Cid (no Age) and Dan (active, Age below 28). Most tests
 * build an SQLQuery<Person> with filters, ordering, paging, column choices or joins. They then
 * read rows through BaseReadFacade<Person>.Reader and compare the sorted names. The join tests
 * also rely on pets owned by Ann (two) and Bob (one). The last test deletes rows inside a
 * committed transaction and reads what remains.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DBMapper.Extension;
using DBMapper.Service;
using Xunit;

namespace DBMapper.Tests
{
    public class QueryTests : DbTest
    {
        /// <summary>
        /// Lists people for the query, reading only the given columns when any are passed, and
        /// returns their names sorted, so assertions do not depend on row order; duplicates from
        /// joins are kept.
        /// </summary>
        static string[] Names(SQLQuery<Person> query, params Expression<Func<Person, object>>[] columns)
        {
            return BaseReadFacade<Person>.Reader.List(query, columns).Select(p => p.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void ListWithoutQueryReturnsEveryRow()
        {
            var people = BaseReadFacade<Person>.Reader.List();
            Assert.Equal(new[] { "Ann", "Bob", "Cid", "Dan" }, people.Select(p => p.Name).OrderBy(n => n));
            var ann = people.Single(p => p.Name == "Ann");
            Assert.Equal(1, ann.Id);
            Assert.Equal(30, ann.Age);
            Assert.True(ann.Active);
            Assert.Null(people.Single(p => p.Name == "Cid").Age);

            // Reading on a connection the caller opens and disposes must give the same four rows
            // as the facade that manages its own connection.
            using (var conn = Open())
                Assert.Equal(4, BaseReadFacadeWC<Person>.Reader.List(conn).Count);
        }

        [Fact]
        public void WhereComparesColumnsValuesAndNulls()
        {
            // A captured local is used rather than a constant, so the where translation must
            // evaluate closure values.
            int min = 26;
            Assert.Equal(new[] { "Ann" }, Names(new SQLQuery<Person>().Where(p => p.Age > min && p.Active)));
            // Cid's null Age fails the comparison, so only the explicit null check brings Cid back
            // beside Bob.
            Assert.Equal(new[] { "Bob", "Cid" }, Names(new SQLQuery<Person>().Where(p => !(p.Age <= 35) || p.Age == null)));
            Assert.Equal(new[] { "Ann", "Bob", "Dan" }, Names(new SQLQuery<Person>().Where(p => p.Age != null)));
            Assert.Equal(new[] { "Bob" }, Names(new SQLQuery<Person>().Where(p => !p.Active)));
        }

        [Fact]
        public void WhereCriteriasWithOrIsOneGroup()
        {
            var query = new SQLQuery<Person>();
            // With OR set, both conditions form one group, giving (Name = Bob OR Age < 28) AND
            // Active: Bob is inactive and Ann is 30, so only Dan remains.
            var either = new WhereCriterias { OR = true }
                .Where<Person>(query, p => p.Name == "Bob")
                .Where<Person>(query, p => p.Age < 28);
            query.Where(either).Where(p => p.Active);
            Assert.Equal(new[] { "Dan" }, Names(query));
        }

        [Fact]
        public void WhereWithIsInIsNullAndLike()
        {
            // IsIn takes a list typed like the column, here nullable ints, because Id is nullable.
            Assert.Equal(new[] { "Ann", "Cid" }, Names(new SQLQuery<Person>().Where(p => p.Id.IsIn(new List<int?> { 1, 3 }))));
            Assert.Equal(new[] { "Cid", "Dan" }, Names(new SQLQuery<Person>().Where(p => p.Name.IsNotIn(new List<string> { "Ann", "Bob" }))));
            Assert.Equal(new[] { "Cid" }, Names(new SQLQuery<Person>().Where(p => p.Age.ISNULL())));
            Assert.Equal(new[] { "Dan" }, Names(new SQLQuery<Person>().Where(p => p.Name.StartsWith("D"))));
            Assert.Equal(new[] { "Ann", "Dan" }, Names(new SQLQuery<Person>().Where(p => p.Name.EndsWith("n"))));
            Assert.Equal(new[] { "Bob" }, Names(new SQLQuery<Person>().Where(p => p.Name.Contains("o"))));
        }

        [Fact]
        public void OrderLimitAndDistinct()
        {
            var query = new SQLQuery<Person>() { Start = 1, Limit = 2 };
            // Sorted by Active descending, then Age descending with the null Age last, then Name,
            // the rows are Ann, Dan, Cid, Bob; Start 1 skips Ann and Limit 2 keeps Dan and Cid.
            query.Order = SqlOrder<Person>.By(p => p.Active, SqlOrderType.Desc).Desc(p => p.Age).Asc(p => p.Name);
            Assert.Equal(new[] { "Dan", "Cid" }, BaseReadFacade<Person>.Reader.List(query).Select(p => p.Name));

            query = new SQLQuery<Person>() { Limit = 1 };
            query.Order = SqlOrder<Person>.By(p => p.Age, SqlOrderType.Desc);
            Assert.Equal("Bob", BaseReadFacade<Person>.Reader.List(query).Single().Name);

            // Only the Active column is read, so Distinct leaves one row per value, true and
            // false.
            Assert.Equal(2, BaseReadFacade<Person>.Reader.List(new SQLQuery<Person>().Distinct, p => p.Active).Count);
        }

        [Fact]
        public void ChosenColumnsAndMappedColumnsOnly()
        {
            var people = BaseReadFacade<Person>.Reader.List(new SQLQuery<Person>().Where(p => p.Name == "Ann"), p => p.Name);
            Assert.Equal("Ann", people.Single().Name);
            // Columns that were not selected stay at their default, so Id and Age come back null.
            Assert.Null(people.Single().Id);
            Assert.Null(people.Single().Age);

            var query = new SQLQuery<Person>() { SelectOnlyMappedColumns = true };
            Assert.Equal("SELECT T0.`Id`,T0.`Name`,T0.`Age`,T0.`Active` FROM person AS T0", SQLCommandFactory.Current.Select(query).Text);
            Assert.Equal(4, BaseReadFacade<Person>.Reader.List(query).Count);
        }

        [Fact]
        public void JoinsInnerLeftAndFiltered()
        {
            var inner = new SQLQuery<Person>();
            // An inner join repeats a person once per matching pet, which is why Ann appears
            // twice.
            inner.Join<Pet>((p, pet) => p.Id == pet.OwnerId);
            Assert.Equal(new[] { "Ann", "Ann", "Bob" }, Names(inner));

            var left = new SQLQuery<Person>().Left;
            left.Join<Pet>((p, pet) => p.Id == pet.OwnerId);
            left.Where(p => p.Name != "Bob");
            // The left join keeps Cid and Dan, who own no pets, while the where clause drops Bob.
            Assert.Equal(new[] { "Ann", "Ann", "Cid", "Dan" }, Names(left));

            var dogOwners = new SQLQuery<Person>();
            // The first lambda filters the joined Pet table, so only owners of a dog match.
            dogOwners.Join<Pet>(pet => pet.Kind == Kind.Dog, (p, pet) => p.Id == pet.OwnerId);
            Assert.Equal(new[] { "Ann" }, Names(dogOwners));

            var catOwners = new SQLQuery<Person>().Distinct;
            // Joining a filtered Pet query with Kind in the ON condition yields cat owners;
            // Distinct collapses Ann's repeated rows.
            catOwners.Join(new SQLQuery<Pet>().Where(pet => pet.Name != "Rex")).ON((p, pet) => p.Id == pet.OwnerId && pet.Kind == Kind.Cat);
            Assert.Equal(new[] { "Ann", "Bob" }, Names(catOwners));
        }

        [Fact]
        public void DeleteByQueryRemovesSelectedRowsOnly()
        {
            using (var conn = Open())
            using (var tran = conn.BeginTransaction())
            {
                // Age > 26 removes Ann (30) and Bob; Cid's null Age does not match, so Cid is
                // deleted by name on the next line.
                BaseFacadeWC<Person>.Instance.Delete(conn, tran, new SQLQuery<Person>().Where(p => p.Age > 26));
                RemoverWC.Delete(conn, tran, new SQLQuery<Person>().Where(p => p.Name == "Cid"));
                tran.Commit();
            }
            // A null query reads every remaining row.
            Assert.Equal(new[] { "Dan" }, Names(null));
        }
    }
}
