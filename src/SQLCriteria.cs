/*
 * Builds WHERE fragments as a tree: Single nodes hold text like "field op @arg" and its value,
 * while And and Or nodes hold child criteria. Create renders the tree recursively into an
 * SQLCommand, joining children with AND or OR inside parentheses. Column names come from the
 * mapper registered for T, so that mapper must exist before Where is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace DBMapper
{
	public class SQLCriteria
	{
		public enum Operators
		{
			Equal,
			More,
			Less,
			MoreEqual,
			LessEqual,
			NotEqual,
			LikeStart,
			LikeEnd,
			Like,
			IsIn
		};

		public enum Types
		{
			And,
			Or,
			Single,
		};

		/// <summary>
		/// Parameter name to value, filled only for Single nodes that compare against a value.
		/// </summary>
		private Dictionary<String, Object> values_ = new Dictionary<String, Object>();

		private Types type_;
		private string query_;
		private List<SQLCriteria> list_;
		private Type objectType;

		private SQLCriteria(Types type, Type t, SQLCriteria[] list = null)
		{
			type_ = type;
			list_ = (list == null) ? new List<SQLCriteria>() : list.ToList();
			objectType = t;
		}

		public void Append(List<SQLCriteria> list)
		{
			list_.AddRange(list);
		}

		public SQLCommand Create()
		{
			if (type_ == Types.Single)
			{
				return new SQLCommand().AppendParameters(query_, values_, "");
			}
			else
			{
				SQLCommand command = new SQLCommand();
				// An And or Or node with no children renders as an empty command, without
				// parentheses.
				if (list_.Any())
				{
					command.Append("(");
					int i = 0;
					foreach (SQLCriteria c in list_)
					{
						// A separator goes before every child but the first, so children a, b, c
						// give the sequence (, a, AND, b, AND, c, ).
						if (i > 0)
							command.Append((type_ == Types.And) ? "AND" : "OR");
						// Each child renders itself, so a nested AND/OR child adds its own group.
						SQLCommand child = c.Create();
						command.AppendParameters(child.Text, child.Parameters);
						i++;
					}
					command.Append(")");
				}

				return command;
			}
		}

		public static SQLCriteria Where<T>(Expression<Func<T, Object>> member, Operators op, Object value) where T : new()
		{
			SQLCriteria criteria = new SQLCriteria(Types.Single, typeof(T));

			var mapper = MapperStorage.Get<T>();
			var property = mapper.getProperty(member);
			var field = mapper.getKey(property);

			// A null value can only use Equal or NotEqual, which become IS NULL and IS NOT NULL;
			// other operators throw.
			if (value == null)
			{
				criteria.query_ = string.Format("{0} {1} NULL", field, GetNULLOperator(op));
			}
			else
			{
				// LikeStart, LikeEnd and IsIn have no case in GetOperator and throw here.
				criteria.query_ = string.Format("{0} {1} @arg", field, GetOperator(op));
				// Every single criterion uses the same argument name arg; joining several relies
				// on AppendParameters to keep them apart.
				criteria.values_["arg"] = value;
			}
			return criteria;
		}

		/// <summary>
		/// Compares two columns of T directly, so no parameter value is stored.
		/// </summary>
		public static SQLCriteria Where<T>(Expression<Func<T, Object>> member1, Operators op, Expression<Func<T, Object>> member2) where T : new()
		{
			SQLCriteria criteria = new SQLCriteria(Types.Single, typeof(T));

			var mapper = MapperStorage.Get<T>();
			var property1 = mapper.getProperty(member1);
			var property2 = mapper.getProperty(member2);

			var field1 = mapper.getKey(property1);
			var field2 = mapper.getKey(property2);

			criteria.query_ = string.Format("{0} {1} {2}", field1, GetOperator(op), field2);

			return criteria;
		}

		private static string GetNULLOperator(Operators op)
		{
			string result = "";
			switch (op)
			{
				case Operators.Equal:
					result = "IS";
					break;
				case Operators.NotEqual:
					result = "IS NOT";
					break;

				default:
					throw new Exception("Wrong Operator");
			}
			return result;
		}

		private static string GetOperator(Operators op)
		{
			string result = "";
			switch (op)
			{
				case Operators.Equal:
					result = "=";
					break;
				case Operators.Less:
					result = "<";
					break;
				case Operators.More:
					result = ">";
					break;
				case Operators.LessEqual:
					result = "<=";
					break;
				case Operators.MoreEqual:
					result = ">=";
					break;
				case Operators.NotEqual:
					result = "<>";
					break;
				case Operators.Like:
					result = "LIKE";
					break;
				default:
					throw new Exception("Wrong Operator");
			}
			return result;
		}

		/// <summary>
		/// T is only recorded on the node; the children are taken as given.
		/// </summary>
		public static SQLCriteria AND<T>(params SQLCriteria[] list)
		{
			return new SQLCriteria(Types.And, typeof(T), list);
		}

		public static SQLCriteria OR<T>(params SQLCriteria[] list)
		{
			return new SQLCriteria(Types.Or, typeof(T), list);
		}
	}
}
