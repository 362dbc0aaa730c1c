/*
 * Turns the maps held in MapStorage and SQLQuery trees into SQLCommand text with bound values, for
 * MySQL and MariaDB. Insert, Update and the single-item Delete read columns and identity values
 * straight from the map. Select and the query Delete go through From, which first names the root
 * query T0 and every joined query T1, T2 and so on, then writes the joins and WHERE. Criteria are
 * lambdas that AppendExpression walks recursively: each lambda parameter maps to a query alias,
 * and every part that uses no parameter is bound as a value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using DBMapper.Extension;

namespace DBMapper
{
    /// <summary>
    /// Builds MySQL/MariaDB commands from the maps in MapStorage and from SQLQuery; every value goes
    /// in as a parameter.
    /// </summary>
    public class SQLCommandFactory
    {
        private static SQLCommandFactory current_;
        public static SQLCommandFactory Current
        {
            // Setting null makes the next read create a new factory.
            get { return current_ ?? (current_ = new SQLCommandFactory()); }
            set { current_ = value; }
        }

        /// <summary>
        /// Comparisons with one SQL operator each; AppendExpression turns Equal and NotEqual
        /// against null into IS NULL and IS NOT NULL instead.
        /// </summary>
        static readonly Dictionary<ExpressionType, string> operators = new Dictionary<ExpressionType, string>
        {
            { ExpressionType.Equal, "=" },
            { ExpressionType.NotEqual, "<>" },
            { ExpressionType.LessThan, "<" },
            { ExpressionType.LessThanOrEqual, "<=" },
            { ExpressionType.GreaterThan, ">" },
            { ExpressionType.GreaterThanOrEqual, ">=" }
        };

        /// <summary>
        /// Backquotes the column name so reserved words still work as MySQL identifiers; table
        /// names are written as they are.
        /// </summary>
        static string Column(MappedProperty column)
        {
            return string.Format("`{0}`", column.ColumnName);
        }

        /// <summary>
        /// The given columns, or every column but identity and generated ones where none are given.
        /// </summary>
        static MappedProperty[] ColumnsOrWritable<T>(BaseMap<T> map, MappedProperty[] columns) where T : new()
        {
            // A null array and an empty one both mean that no columns were given.
            return columns != null && columns.Any() ? columns : map.Columns.Where(f => !f.IsIdentity && !f.IsGenerated).ToArray();
        }

        static void AppendIdentityWhere<T>(SQLCommand dbQuery, BaseMap<T> map, T item) where T : new()
        {
            // Several identity columns are joined with AND; a single Id column gives WHERE
            // `Id`=@arg with the item's id bound.
            dbQuery.Append("WHERE");
            int ind = 0;
            foreach (var column in map.Columns.Where(f => f.IsIdentity))
                dbQuery.Append((ind++ > 0 ? "AND " : "") + Column(column) + "=@arg", "arg", map.GetValue(item, column.Property));
        }

        /// <summary>
        /// The insert ends with SELECT LAST_INSERT_ID(), so ExecuteScalar reads the generated id.
        /// </summary>
        public SQLCommand InsertWithId<T>(T item) where T : new()
        {
            // No columns are passed, so the identity column is left out for the database to
            // assign, and the command then holds two statements.
            return Insert(new List<T>() { item }).Append("; SELECT LAST_INSERT_ID();");
        }

        public SQLCommand Insert<T>(List<T> items, params Expression<Func<T, object>>[] columns) where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            MappedProperty[] fields = ColumnsOrWritable(map, map.ToColumns(columns));
            // Example: two items and the writable columns Name and Age give INSERT INTO people
            // (`Name`,`Age`) VALUES (@arg,@arg),(@arg,@arg) with four bound values.
            SQLCommand dbQuery = new SQLCommand(string.Format("INSERT INTO {0} ({1}) VALUES", map.DBTable, string.Join(",", fields.Select(Column))));
            int ind = 0;
            foreach (T item in items)
            {
                dbQuery.Append((ind++ > 0 ? "," : "") + "(");
                int ind2 = 0;
                foreach (var field in fields)
                    dbQuery.Append((ind2++ > 0 ? "," : "") + "@arg", "arg", map.GetValue(item, field.Property));
                dbQuery.Append(")");
            }
            return dbQuery;
        }

        /// <summary>
        /// Where no columns are given, every column but identity and generated ones is updated, less
        /// the columns of the unique index where the map has exactly one: that key is what matched.
        /// </summary>
        public SQLCommand InsertOnDuplicateUpdate<T>(List<T> items, params Expression<Func<T, object>>[] columns) where T : new()
        {
            // An empty list gives an empty command instead of an INSERT without rows.
            if (!items.Any())
                return new SQLCommand();
            BaseMap<T> map = MapStorage.Get<T>();
            MappedProperty[] fields = map.ToColumns(columns);
            if (!fields.Any())
            {
                fields = ColumnsOrWritable(map, fields);
                // Example: Stock's writable columns are Code and Amount, and Code is its only
                // unique index, so only Amount is updated: ON DUPLICATE KEY UPDATE
                // `Amount`=VALUES(`Amount`).
                if (map.UniqueIndexes.Count == 1)
                    fields = fields.Except(map.UniqueIndexes.First()).ToArray();
            }
            // Every writable column is inserted; the given columns only pick which ones the
            // duplicate case overwrites.
            return Insert(items).Append("ON DUPLICATE KEY UPDATE " + string.Join(",", fields.Select(f => string.Format("{0}=VALUES({0})", Column(f)))));
        }

        public SQLCommand Update<T>(List<T> items, params Expression<Func<T, object>>[] columns) where T : new()
        {
            return Update(items, MapStorage.Get<T>().ToColumns(columns));
        }

        /// <summary>
        /// One UPDATE an item, all in one command, each matched by its identity columns.
        /// </summary>
        public SQLCommand Update<T>(List<T> items, MappedProperty[] columns) where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            // When no columns are given, identity columns stay out of SET, since the WHERE matches
            // on them.
            MappedProperty[] fields = ColumnsOrWritable(map, columns);
            SQLCommand dbQuery = new SQLCommand();
            foreach (T item in items)
            {
                dbQuery.Append(string.Format("UPDATE {0} SET", map.DBTable));
                int ind = 0;
                foreach (var field in fields)
                    dbQuery.Append((ind++ > 0 ? "," : "") + Column(field) + "=@arg", "arg", map.GetValue(item, field.Property));
                // Example: updating Age on the person with id 1 gives UPDATE people SET `Age`=@arg
                // WHERE `Id`=@arg; with 37 and 1 bound.
                AppendIdentityWhere(dbQuery, map, item);
                // The semicolon closes each item's statement, so several items make a
                // multi-statement command and an empty list an empty one.
                dbQuery.Append(";");
            }
            return dbQuery;
        }

        public SQLCommand Delete<T>(T item) where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            SQLCommand dbQuery = new SQLCommand(string.Format("DELETE FROM {0}", map.DBTable));
            AppendIdentityWhere(dbQuery, map, item);
            return dbQuery;
        }

        /// <summary>
        /// Deletes the rows of the query's table that its joins and WHERE select.
        /// </summary>
        public SQLCommand Delete<T>(SQLQuery<T> query) where T : new()
        {
            // MySQL's multi-table DELETE: naming T0 deletes only rows of the main table, never of
            // the joined ones.
            return From(query).Prepend("DELETE T0");
        }

        public SQLCommand Truncate<T>() where T : new()
        {
            return new SQLCommand(string.Format("TRUNCATE TABLE {0}", MapStorage.Table<T>()));
        }

        /// <summary>
        /// The query's table is T0. Columns: the given ones, else every mapped one where
        /// SelectOnlyMappedColumns is set, else T0.*.
        /// </summary>
        public SQLCommand Select<T>(SQLQuery<T> query, params Expression<Func<T, object>>[] columns) where T : new()
        {
            BaseMap<T> map = MapStorage.Get<T>();
            MappedProperty[] fields = map.ToColumns(columns);
            if (!fields.Any() && query.SelectOnlyMappedColumns)
                fields = map.Columns;
            // Columns carry the T0 prefix because joined tables may have columns of the same name.
            string fieldList = fields.Any() ? string.Join(",", fields.Select(f => "T0." + Column(f))) : "T0.*";

            SQLCommand dbQuery = From(query).Prepend(string.Format("SELECT {0}{1}", query.IsDistinct ? "DISTINCT " : "", fieldList));
            // Each order uses its property's first column on T0, so ordering is only by the main
            // table.
            if (query.Order != null)
                dbQuery.Append("ORDER BY " + string.Join(",", query.Order.Orders.Select(o =>
                    "T0." + Column(map.ToColumns(o.Property).First()) + (o.Type == SqlOrderType.Desc ? " DESC" : " ASC"))));
            // MySQL's LIMIT offset,count; a missing Start means 0, so Limit 10 alone gives LIMIT
            // 0,10.
            if (query.Limit.HasValue)
                dbQuery.Append("LIMIT @start,@limit", "start", query.Start ?? 0, "limit", query.Limit.Value);
            return dbQuery;
        }

        /// <summary>
        /// FROM the query's table, its joins and its WHERE, with the aliases T0, T1, ...
        /// </summary>
        static SQLCommand From(ISQLQuery query)
        {
            var aliases = new Dictionary<ISQLQuery, string>();
            // All aliases are assigned before any text is written, so a criterion can name a query
            // that is joined further down.
            GetAliases(query, aliases);
            SQLCommand dbQuery = new SQLCommand(string.Format("FROM {0} AS T0", query.QueryTable));
            AppendJoins(dbQuery, query, aliases);
            // Only the root query's WHERE goes here; joined queries filter inside their own
            // subselects.
            AppendWhere(dbQuery, query.WhereList, aliases);
            return dbQuery;
        }

        /// <summary>
        /// Depth-first over the joins; a query already named keeps its alias.
        /// </summary>
        static void GetAliases(ISQLQuery query, Dictionary<ISQLQuery, string> aliases)
        {
            // Also stops the walk when one query object is reached twice. Example: a root joining
            // A, which joins B, gives T0, T1 and T2.
            if (aliases.ContainsKey(query))
                return;
            aliases.Add(query, string.Format("T{0}", aliases.Count));
            foreach (IJoinedQuery join in query.Joins)
                foreach (ISQLQuery q in join.Queries)
                    GetAliases(q, aliases);
        }

        /// <summary>
        /// A joined query with a Where of its own joins as a filtered subselect under its alias.
        /// </summary>
        static void AppendJoins(SQLCommand dbQuery, ISQLQuery query, Dictionary<ISQLQuery, string> aliases)
        {
            foreach (IJoinedQuery join in query.Joins)
            {
                ISQLQuery joined = join.Query;
                dbQuery.Append(join.GetJoinType == JoinType.LeftOuter ? "LEFT OUTER JOIN" : "INNER JOIN");
                if (joined.WhereList.Any())
                {
                    // The subselect reuses the outer alias inside, so the WHERE's alias.column
                    // references resolve within it: (SELECT * FROM pet AS T1 WHERE ...) AS T1.
                    dbQuery.Append(string.Format("(SELECT * FROM {0} AS {1}", joined.QueryTable, aliases[joined]));
                    AppendWhere(dbQuery, joined.WhereList, aliases);
                    dbQuery.Append(string.Format(") AS {0}", aliases[joined]));
                }
                else
                    dbQuery.Append(string.Format("{0} AS {1}", joined.QueryTable, aliases[joined]));
                // Nested joins are written before this join's ON, so the ON clauses nest and the
                // inner join's ON comes first.
                AppendJoins(dbQuery, joined, aliases);

                int ind = 0;
                foreach (OnCriteria on in join.OnCriterias)
                {
                    dbQuery.Append(ind++ > 0 ? "AND" : "ON");
                    // The ON lambda has two parameters; mapping their names to the two queries
                    // lets (p, o) => p.OwnerId == o.Id resolve each side to its own alias.
                    var queries = new Dictionary<string, ISQLQuery>();
                    queries[on.ExpressionParameters[0]] = on.Query1;
                    queries[on.ExpressionParameters[1]] = on.Query2;
                    AppendExpression(dbQuery, on.Expression, queries, aliases, true);
                }
            }
        }

        static void AppendWhere(SQLCommand dbQuery, WhereCriterias where, Dictionary<ISQLQuery, string> aliases)
        {
            if (!where.Any())
                return;
            dbQuery.Append("WHERE");
            AppendCriterias(dbQuery, where, aliases);
        }

        static void AppendCriterias(SQLCommand dbQuery, WhereCriterias where, Dictionary<ISQLQuery, string> aliases)
        {
            // Each group is bracketed so an OR group nested in an AND keeps its meaning: ((a) AND
            // ((b) OR (c))).
            dbQuery.Append("(");
            int ind = 0;
            foreach (IWhereCriteria criteria in where)
            {
                // One flag covers the whole group: its members are all joined by OR, or all by
                // AND.
                if (ind++ > 0)
                    dbQuery.Append(where.OR ? "OR" : "AND");
                if (criteria is WhereCriterias)
                    AppendCriterias(dbQuery, (WhereCriterias)criteria, aliases);
                else
                {
                    var w = (WhereCriteria)criteria;
                    // A where lambda has one parameter, standing for the criterion's query.
                    var queries = new Dictionary<string, ISQLQuery>() { { w.ExpressionParameters[0], w.Query } };
                    AppendExpression(dbQuery, w.Expression, queries, aliases, true);
                }
            }
            dbQuery.Append(")");
        }

        class ParameterFinder : ExpressionVisitor
        {
            public bool Found;
            protected override Expression VisitParameter(ParameterExpression node)
            {
                Found = true;
                return node;
            }
        }

        static bool UsesParameter(Expression e)
        {
            var finder = new ParameterFinder();
            finder.Visit(e);
            return finder.Found;
        }

        static object Evaluate(Expression e)
        {
            // Compiles the part as a parameterless lambda and runs it, so captured variables are
            // read when the command is built.
            return Expression.Lambda(e).Compile().DynamicInvoke();
        }

        static bool IsNull(Expression e)
        {
            // A part that uses a parameter is a column, never a null constant, and is not
            // evaluated.
            return !UsesParameter(e) && Evaluate(e) == null;
        }

        static Expression StripConvert(Expression e)
        {
            // C# inserts conversions, for example when an int? property is compared with an int;
            // stripping them exposes the member or operator below.
            while (e.NodeType == ExpressionType.Convert || e.NodeType == ExpressionType.ConvertChecked)
                e = ((UnaryExpression)e).Operand;
            return e;
        }

        /// <summary>
        /// Writes a lambda body as SQL. Each parameter stands for a query (queries, by parameter
        /// name), and its properties for that query's alias and column; a part that uses no
        /// parameter is evaluated and bound. condition: the part stands where SQL wants a truth value,
        /// so a bool property alone means it is true.
        /// </summary>
        static void AppendExpression(SQLCommand dbQuery, Expression e, Dictionary<string, ISQLQuery> queries, Dictionary<ISQLQuery, string> aliases, bool condition)
        {
            if (!UsesParameter(e))
            {
                // Example: in p => p.Age > limit the right side uses no parameter, so the current
                // value of limit is bound.
                dbQuery.Append("@arg", "arg", Evaluate(e));
                return;
            }
            e = StripConvert(e);
            if (e.NodeType == ExpressionType.AndAlso || e.NodeType == ExpressionType.OrElse)
            {
                var b = (BinaryExpression)e;
                dbQuery.Append("(");
                // Both sides stand as conditions: p => p.Active && p.Age > 30 gives
                // (T0.`Active`=@arg AND (T0.`Age`>@arg)) with true and 30 bound.
                AppendExpression(dbQuery, b.Left, queries, aliases, true);
                dbQuery.Append(e.NodeType == ExpressionType.AndAlso ? "AND" : "OR");
                AppendExpression(dbQuery, b.Right, queries, aliases, true);
                dbQuery.Append(")");
                return;
            }
            if (e.NodeType == ExpressionType.Not)
            {
                dbQuery.Append("NOT (");
                AppendExpression(dbQuery, ((UnaryExpression)e).Operand, queries, aliases, true);
                dbQuery.Append(")");
                return;
            }
            if (operators.ContainsKey(e.NodeType))
            {
                var b = (BinaryExpression)e;
                dbQuery.Append("(");
                // A null constant on either side turns the comparison into a null test: p => p.Age
                // == null gives (T0.`Age` IS NULL), and p.Age != null gives IS NOT NULL.
                bool rightIsNull = IsNull(b.Right);
                if (rightIsNull || IsNull(b.Left))
                {
                    // Operands are written as values, so a bool column being compared gets no
                    // =@arg.
                    AppendExpression(dbQuery, rightIsNull ? b.Left : b.Right, queries, aliases, false);
                    dbQuery.Append(e.NodeType == ExpressionType.Equal ? "IS NULL" : "IS NOT NULL");
                }
                else
                {
                    AppendExpression(dbQuery, b.Left, queries, aliases, false);
                    dbQuery.Append(operators[e.NodeType]);
                    AppendExpression(dbQuery, b.Right, queries, aliases, false);
                }
                dbQuery.Append(")");
                return;
            }
            var member = e as MemberExpression;
            // Only a property read directly off a parameter is a column; a longer path such as
            // p.Name.Length does not match here.
            if (member != null && member.Expression is ParameterExpression)
            {
                ISQLQuery query = queries[((ParameterExpression)member.Expression).Name];
                // The query's own map turns the property name into its column.
                dbQuery.Append(aliases[query] + "." + Column(MapStorage.Get(query.BaseType).GetByPropertyName(member.Member.Name)));
                // A bool property alone as a condition, such as p => p.Active, becomes
                // T0.`Active`=@arg with true bound; under ! it becomes NOT (T0.`Active`=@arg).
                if (condition)
                    dbQuery.Append("=@arg", "arg", true);
                return;
            }
            var call = e as MethodCallExpression;
            if (call != null && call.Method.DeclaringType == typeof(IsInExtensions))
            {
                AppendExpression(dbQuery, call.Arguments[0], queries, aliases, false);
                // ISNULL takes no list; it writes only the null test.
                if (call.Method.Name == "ISNULL")
                {
                    dbQuery.Append("IS NULL");
                    return;
                }
                dbQuery.Append(call.Method.Name == "IsIn" ? "IN (" : "NOT IN (");
                int ind = 0;
                // The list is evaluated and each element bound: p.Id.IsIn(new[] { 1, 2 }) gives
                // T0.`Id` IN (@arg,@arg).
                foreach (object value in (IEnumerable)Evaluate(call.Arguments[1]))
                    dbQuery.Append((ind++ > 0 ? "," : "") + "@arg", "arg", value);
                dbQuery.Append(")");
                return;
            }
            LikeType like;
            // A method called on a string operand becomes LIKE when its name is a LikeType member.
            if (call != null && call.Object != null && call.Object.Type == typeof(string) && Enum.TryParse(call.Method.Name, out like))
            {
                AppendExpression(dbQuery, call.Object, queries, aliases, false);
                string value = (string)Evaluate(call.Arguments[0]);
                // StartsWith("A") binds A%, EndsWith binds %A, and any other LikeType name wraps
                // the value in % on both sides.
                dbQuery.Append("LIKE @arg", "arg", like == LikeType.StartsWith ? value + "%" : like == LikeType.EndsWith ? "%" + value : "%" + value + "%");
                return;
            }
            throw new Exception(string.Format("Expression {0} can't be converted to SQL", e));
        }
    }
}
