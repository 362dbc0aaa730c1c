/*
 * Builds parameterized SQL for a mapped type T as SQLCommand objects, using MySQL syntax such as
 * backquoted names, LAST_INSERT_ID() and ON DUPLICATE KEY UPDATE. Select first gives every query
 * reachable through joins an alias T0, T1 and so on. AddSelect then writes the root SELECT, while
 * AddJoinSelect and AddSelect recurse through the joins. RenderCriterias writes the WHERE and ON
 * groups against that alias map. The insert and update builders read column lists and the
 * identity, generated and unique-index flags from the mapper, attaching one value per placeholder
 * through SQLCommand.Append.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace DBMapper
{
    public class SQLCommandFactory<T> : ISQLCommandFactory
         where T : new()
    {
        /// <summary>
        /// Used only when the compared value is null, where SQL needs IS / IS NOT instead of = /
        /// &lt;&gt;; any other operator throws.
        /// </summary>
        static string GetNULLOperator(CriteriaOperator op)
        {
            string strOp = "";

            switch (op)
            {
                case CriteriaOperator.Equal:
                    strOp = "IS"; break;
                case CriteriaOperator.NotEqual:
                    strOp = "IS NOT"; break;
                default:
                    throw new Exception("Wrong Operator");
            }

            return strOp;
        }
        /// <summary>
        /// LikeStart, LikeEnd and IsIn fall to the default and throw.
        /// </summary>
        static string GetOperator(CriteriaOperator op)
        {
            string strOp = "";

            switch (op)
            {
                case CriteriaOperator.Equal:
                    strOp = "="; break;
                case CriteriaOperator.Less:
                    strOp = "<"; break;
                case CriteriaOperator.More:
                    strOp = ">"; break;
                case CriteriaOperator.LessEqual:
                    strOp = "<="; break;
                case CriteriaOperator.MoreEqual:
                    strOp = ">="; break;
                case CriteriaOperator.NotEqual:
                    strOp = "<>"; break;
                case CriteriaOperator.Like:
                    strOp = "LIKE"; break;
                default:
                    throw new Exception("Wrong Operator");
            }

            return strOp;
        }
        /// <summary>
        /// Writes a group as a parenthesized sequence: SQLCriteriaAnd and SQLCriteriaOr items emit
        /// only their keyword, nested groups recurse into their own parentheses, and the rest
        /// become comparisons. Every query referenced must already have an alias, or the dictionary
        /// lookup throws. Columns take their query's alias as a prefix except when that alias
        /// equals ignoredAlias.
        /// </summary>
        static void RenderCriterias(SQLCommand dbQuery, SQLCriteriaGroup group, Dictionary<ISQLQuery, string> aliases, string ignoredAlias = null)
        {
            dbQuery.Append("(");
            foreach (ISQLCriteria criteria in group.List)
            {
                if (criteria is SQLCriteriaAnd)
                    dbQuery.Append("AND");
                else if (criteria is SQLCriteriaOr)
                    dbQuery.Append("OR");
                else if (criteria is SQLCriteriaGroup)
                    RenderCriterias(dbQuery, criteria as SQLCriteriaGroup, aliases, ignoredAlias);
                else
                {
                    if (criteria is ISQLValueCriteria)
                    {
                        var sqlCriteria = criteria as ISQLValueCriteria;
                        object value = sqlCriteria.Value;
                        var query = sqlCriteria.GetQuery;
                        var op = sqlCriteria.Operation;

                        string field = sqlCriteria.GetField;

                        // Example: alias T0, field id, operator Equal and a null value give "T0.id
                        // IS NULL" with no parameter; the value 5 gives "T0.id = @arg" with 5
                        // passed to Append.
                        if (value == null)
                        {
                            string opText = string.Format("{0}{1} {2} NULL", ignoredAlias == aliases[query] ? "" : aliases[query] + ".", field, GetNULLOperator(op));
                            dbQuery.Append(opText);
                        }
                        else
                        {
                            string opText = string.Format("{0}{1} {2} @arg", ignoredAlias == aliases[query] ? "" : aliases[query] + ".", field, GetOperator(op));
                            dbQuery.Append(opText, "arg", value);
                        }
                    }
                    else if (criteria is ISQLMemberCriteria)
                    {
                        // A column-to-column comparison such as "T1.userId = T0.id"; no parameter
                        // is added, and GetOperator's set of operators applies.
                        var sqlCriteria = criteria as ISQLMemberCriteria;
                        string field1 = sqlCriteria.GetField1;
                        string field2 = sqlCriteria.GetField2;
                        var op = sqlCriteria.Operation;
                        var query1 = sqlCriteria.GetQuery1;
                        var query2 = sqlCriteria.GetQuery2;

                        string opText = string.Format("{0}{1} {2} {3}{4}", ignoredAlias ==  aliases[query1] ? "" : aliases[query1] + "."
                            , field1
                            , GetOperator(op)
                            , ignoredAlias == aliases[query2] ? "" : aliases[query2] + ".",
                            field2);


                        dbQuery.Append(opText);
                    }

                }
            }
            dbQuery.Append(")");
        }

        /// <summary>
        /// Each join defaults to INNER JOIN; only LeftOuter changes it, so any other join type is
        /// rendered as an inner join.
        /// </summary>
        private static void AddJoinSelect(SQLCommand dbQuery, ISQLQuery query, Dictionary<ISQLQuery, string> aliases)
        {
            foreach (IJoinedQuery join in query.Joins)
            {

                string joinType = "INNER JOIN";


                switch (join.GetJoinType)
                {
                    case JoinType.LeftOuter:
                        joinType = "LEFT OUTER JOIN"; break;
                }

                dbQuery.Append(joinType);

                // With joined set to true, the joined query is written as a table or a derived
                // table, and its own joins follow it recursively.
                AddSelect(dbQuery, join.GetQuery, aliases, true);

                // ON and its conditions are emitted only for a non-empty list.
                if (join.OnList.List.Any())
                {
                    dbQuery.Append("ON");
                    RenderCriterias (dbQuery, join.OnList, aliases);
                }
            }
        }

        /// <summary>
        /// For the root query (joined false) this writes SELECT ... FROM table AS alias, then the
        /// joins, then WHERE. A joined query with WHERE criteria becomes a derived table, e.g.
        /// "(SELECT * FROM orders WHERE (...)) AS T1". Its criteria are rendered with its own alias
        /// ignored, because inside the subquery the table is not yet named by that alias. A joined
        /// query without criteria is just "table AS alias".
        /// </summary>
        private static void AddSelect(SQLCommand dbQuery, ISQLQuery query, Dictionary<ISQLQuery, string> aliases, bool joined, string[] fields = null)
        {
            IMapper mapper = query.GetMapper;
            if (!joined)
            {
                // With fields given, each is qualified and backquoted, e.g. T0.`name`,T0.`age`;
                // otherwise T0.* selects every column.
                dbQuery.Append(string.Format("SELECT {0} FROM {1} AS {2}",
                    fields != null && fields.Any() ? string.Join(",", fields.Select(f => string.Format("{0}.`{1}`", aliases[query], f))) : string.Format("{0}.*", aliases[query]),
                    mapper.DBTable, aliases[query]));
                AddJoinSelect(dbQuery, query, aliases);

                if (query.WhereCriteria.List.Any())
                {
                    dbQuery.Append("WHERE");
                    RenderCriterias(dbQuery, query.WhereCriteria, aliases);
                }
            }
            else if (query.WhereCriteria.List.Any())
            {
                dbQuery.Append("(");
                dbQuery.Append(string.Format("SELECT * FROM {0} WHERE", mapper.DBTable));
                RenderCriterias(dbQuery, query.WhereCriteria, aliases, aliases[query]);
                dbQuery.Append(string.Format(") AS {0}", aliases[query]));

                AddJoinSelect(dbQuery, query, aliases);
            }
            else
            {
                dbQuery.Append(string.Format("{0} AS {1}", mapper.DBTable, aliases[query]));
                AddJoinSelect(dbQuery, query, aliases);
            }
        }
        /// <summary>
        /// Assigns aliases depth-first in visiting order: the root gets T0, the first query of the
        /// first join gets T1, that query's own joins come next, and so on. Queries that already
        /// have an alias are skipped, so a query reached twice keeps one alias and cycles end.
        /// </summary>
        private static void GetAliases(ISQLQuery query, Dictionary<ISQLQuery, string> aliases)
        {
            if (!aliases.ContainsKey(query))
            {
                aliases.Add(query, string.Format("T{0}", aliases.Count));

                if (query.Joins != null)
                {
                    if (query.Joins.Any())
                    {
                        foreach (IJoinedQuery join in query.Joins)
                            foreach (ISQLQuery q in join.GetQueries)
                                GetAliases(q, aliases);
                    }
                }
            }
        }

        public SQLCommand Select(SQLQuery<T> query, params System.Linq.Expressions.Expression<Func<T, object>>[] fields)
        {
            SQLCommand dbQuery = new SQLCommand();
            Dictionary<ISQLQuery, string> aliases = new Dictionary<ISQLQuery, string>();
            GetAliases(query, aliases);

            Mapper<T> mapper = MapperStorage.Get<T>();

            // Each field expression is resolved to its column name through the mapper; null or
            // empty fields mean all columns.
            string[] fds = fields != null && fields.Any() ? fields.Select(f=> mapper.getKey(mapper.getProperty(f))).ToArray() : null;


            AddSelect(dbQuery, query, aliases, false,fds);


            return dbQuery;
        }

        public SQLCommand BulkUpdate(List<T> items)
        {
            if (!items.Any())
                return new SQLCommand();

            Mapper<T> mapper = MapperStorage.Get<T>();
            string[] identityFields = mapper.Fields.Where(f => mapper.IsIdentity(f)).ToArray();
            string[] normalFields = mapper.Fields.Where(f => !mapper.IsIdentity(f) && !mapper.IsGenerated(f)).ToArray();

            SQLCommand dbQuery = new SQLCommand();

            foreach (T it in items)
            {
                dbQuery.Append(string.Format("UPDATE {0} SET ", mapper.DBTable));
                int cnt = 0;
                foreach (string f in normalFields)
                {
                    // The text is "`f`=@arg", and SQLCommand.Append receives the name and value
                    // alongside it.
                    dbQuery.Append((cnt++ > 0 ? "," : "") + string.Format("`{0}`=@arg", f), "arg", mapper.GetValue(it, f));
                }

                dbQuery.Append("WHERE");
                cnt = 0;

                foreach (string f in identityFields)
                    dbQuery.Append((cnt++ > 0 ? "AND " : "") + string.Format("`{0}`=@arg", f), "arg", mapper.GetValue(it, f));

                dbQuery.Append(";");
            }

            return dbQuery;
        }

        public SQLCommand BulkInsert(List<T> items)
        {
            if (!items.Any())
                return new SQLCommand();

            Mapper<T> mapper = MapperStorage.Get<T>();
            SQLCommand dbQuery = new SQLCommand(string.Format("INSERT INTO {0}", mapper.DBTable));

            string[] fields = mapper.Fields.Where(f => !mapper.IsIdentity(f) && !mapper.IsGenerated(f)).ToArray();
            dbQuery.Append("(" + string.Join(",", fields.Select(f => string.Format("`{0}`", f))) + ") VALUES");
            int ind = 0;
            foreach (T obj in items)
            {
                dbQuery.Append((ind++ > 0 ? "," : "") + "(");
                int ind2 = 0;
                foreach (string field in fields)
                    dbQuery.Append((ind2++ > 0 ? "," : "") + "@arg", "arg", mapper.GetValue(obj, field));
                dbQuery.Append(")");

            }


            return dbQuery;
        }

        /// <summary>
        /// Appends to BulkInsert an update list that sets every non-identity field as f= VALUES(f).
        /// When the mapper has exactly one unique index, that index's fields are dropped from the
        /// list, so the matching key is not rewritten. If no fields are left, no assignments follow
        /// the clause.
        /// </summary>
        private SQLCommand BulkInsertOnDuplicateUpdate(List<T> items)
        {
            if (!items.Any())
                return new SQLCommand();

            SQLCommand dbQuery = BulkInsert(items);

            Mapper<T> mapper = MapperStorage.Get<T>();
            dbQuery.Append("ON DUPLICATE KEY UPDATE");

            List<string> fields = mapper.Fields.Where(f => !mapper.IsIdentity(f)).ToList();

            if (mapper.UniqueIndexes.Count == 1)//simple primary key
                fields.RemoveAll(f => mapper.UniqueIndexes.First().Contains(f));

            if (fields.Any())
                dbQuery.Append(string.Join(",", fields.Select(s => string.Format("{0}= VALUES({0})", s))));
            return dbQuery;
        }

        /// <summary>
        /// A single-row insert followed by SELECT LAST_INSERT_ID(), so executing it as a scalar
        /// returns the generated identity, which Saver.Save relies on.
        /// </summary>
        public SQLCommand InsertWithId(T item)
        {
            Mapper<T> mapper = MapperStorage.Get<T>();

            string[] fields = mapper.Fields.Where(f => !mapper.IsIdentity(f) && !mapper.IsGenerated(f)).ToArray();
            SQLCommand dbQuery = new SQLCommand(string.Format("INSERT INTO {0}(", mapper.DBTable));

            dbQuery.Append(string.Join(",", fields.Select(f => string.Format("`{0}`", f))) + ") VALUES(");

            int ind = 0;
            foreach (string field in fields)
                dbQuery.Append((ind++ > 0 ? "," : "") + "@arg", "arg", mapper.GetValue(item, field));

            dbQuery.Append("); SELECT LAST_INSERT_ID();");

            return dbQuery;
        }

        /// <summary>
        /// Trims any leading and trailing semicolons from each command's text and adds exactly one,
        /// so "A;;" and "A" both become "A;". Each command's parameters are carried along via
        /// AppendDictionary.
        /// </summary>
        public static SQLCommand Combine(params SQLCommand[] commands)
        {
            SQLCommand cmd = new SQLCommand();

            foreach (var command in commands)
                cmd.AppendDictionary(command.Text.Trim(';') + ';', command.Parameters);

            return cmd;
        }

        /// <summary>
        /// Unlike BulkInsert, this includes generated fields and excludes only identity fields.
        /// </summary>
        public SQLCommand Insert(List<T> items)
        {
            Mapper<T> mapper = MapperStorage.Get<T>();
            SQLCommand dbQuery = new SQLCommand(string.Format("INSERT INTO {0}", mapper.DBTable));

            string[] fields = mapper.Fields.Where(f => !mapper.IsIdentity(f)).ToArray();
            dbQuery.Append("(" + string.Join(",", fields.Select(f => string.Format("`{0}`", f))) + ") VALUES");
            int ind = 0;
            foreach (T obj in items)
            {
                dbQuery.Append((ind++ > 0 ? "," : "") + "(");
                int ind2 = 0;
                foreach (string field in fields)
                    dbQuery.Append((ind2++ > 0 ? "," : "") + "@arg", "arg", mapper.GetValue(obj, field));
                dbQuery.Append(")");
            }

            return dbQuery;
        }

        /// <summary>
        /// Applies the same update-list rule as BulkInsertOnDuplicateUpdate but builds on Insert,
        /// so generated columns are both inserted and updated.
        /// </summary>
        public SQLCommand InsertOnDuplicateUpdate(List<T> items)
        {
            if (!items.Any())
                return new SQLCommand();

            SQLCommand dbQuery = Insert(items);

            Mapper<T> mapper = MapperStorage.Get<T>();
            dbQuery.Append("ON DUPLICATE KEY UPDATE");

            List<string> fields = mapper.Fields.Where(f => !mapper.IsIdentity(f)).ToList();


            if (mapper.UniqueIndexes.Count == 1)//simple primary key
                fields.RemoveAll(f => mapper.UniqueIndexes.First().Contains(f));

            if (fields.Any())
                dbQuery.Append(string.Join(",", fields.Select(s => string.Format("{0}= VALUES({0})", s))));
            return dbQuery;
        }


    }
}
