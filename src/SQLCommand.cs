/*
 * Builds SQL text and its named parameters piece by piece, then turns them into an IDbCommand.
 * Every piece added through the constructor, Prepend, Append or Combine goes through AddSql.
 * AddSql renames the piece's @names to argN keys that are unique within this command and stores
 * their values in the one shared params_ dictionary. Arguments are given as alternating name and
 * value pairs. CreateCommand and CreateStoredProcedure use the current Connector's connection and
 * transaction when no connection is passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using System.Data.Common;
using DBMapper.Service;

namespace DBMapper
{
	/// <summary>
	/// SQL query generation tool.
	/// </summary>
	public class SQLCommand
	{
		public delegate string DbTableDelegate(string table);	// Table name convert
		public static DbTableDelegate GetDynamicTable {get;set;}	// Table name convert

		/// <summary>
		/// Combine commands
		/// </summary>
		public static SQLCommand Combine(params SQLCommand[] commands)
		{			
			SQLCommand com = new SQLCommand();
			foreach(SQLCommand command in commands)
				com.AppendParameters(command.Text.Trim(new char[]{';'}) + ";",command.Parameters);
			return com;
		}

		/// <summary>
		/// SQL query
		/// </summary>
		public string Text
		{
			get { return query_;}
		}

		/// <summary>
		/// Query parameters
		/// </summary>
		public Dictionary<string,object> Parameters
		{
			get { return params_;}
		}

		Dictionary<string, object> params_ = new Dictionary<string, object>();	// Query Data
		string query_ = "";		// Sql query
		int argIndex = 0;		// Auto increase argument index

		/// <summary>
		/// Create blank sql command
		/// </summary>
		public SQLCommand()
		{

		}

		/// <summary>
		/// Create command from query and data,
		/// </summary>
		public SQLCommand(string query,params object[] args)
		{		
			query_ = AddSql(query, ParamsToDictionary(args));
		}

		/// <summary>
		/// Precede sql query before command
		/// </summary>
		public SQLCommand Prepend(string sql, params object[] args)
		{
			return PrependParameters(sql,ParamsToDictionary(args));
		}

		/// <summary>
		/// Append sql query behind command
		/// </summary>
		public SQLCommand Append(string sql, params object[] args)
		{
			return AppendParameters(sql,ParamsToDictionary(args), " ");
		}

		/// <summary>
		/// Append sql query behind command
		/// </summary>
		public SQLCommand AppendParameters(string sql,Dictionary<string,object> args, string delimeter = " ")
		{
			// The delimiter is added even when query_ is still empty, so the text then starts with
			// a space.
			query_ = query_ + delimeter + AddSql(sql, args);		
			return this;
		}

		/// <summary>
		/// Precede sql query before command
		/// </summary>
		public SQLCommand PrependParameters(string sql, Dictionary<string, object> args)
		{
			query_ = AddSql(sql, args) + " " + query_;
			return this;
		}

		/// <summary>
		/// Create Stored Procedure
		/// </summary>
		public static IDbCommand CreateStoredProcedure(string name, IDbConnection conn, IDbTransaction tran, params object[] args)
		{
			// A null connection also replaces any transaction passed in with the connector's
			// transaction.
			if (conn == null)
			{
				conn = Connector.Current.Connection;
				tran = Connector.Current.Transaction;
			}

			Dictionary<string, object> param = ParamsToDictionary(args);

			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.StoredProcedure;
			cmd.CommandText = name;
			cmd.Transaction = tran;

			foreach (KeyValuePair<string, object> p in param)
			{
				IDbDataParameter parameter = cmd.CreateParameter();
				// The DbType is chosen from the runtime value, and the name is used exactly as the
				// caller wrote it.
				parameter.DbType = DataTypeConverter.Current.GetDBType(p.Value);
				parameter.Value = p.Value;
				parameter.ParameterName = p.Key;
				cmd.Parameters.Add(parameter);
			}

			return cmd;
		}

		/// <summary>
		/// Create parmeter query
		/// </summary>
		public IDbCommand CreateCommand(IDbConnection conn = null, IDbTransaction tran = null)
		{
			// As in CreateStoredProcedure, a passed transaction is ignored when the connection is
			// null.
			if (conn == null)
			{				
				conn = Connector.Current.Connection;
				tran = Connector.Current.Transaction;
			}

			IDbCommand cmd = conn.CreateCommand();
			cmd.CommandType = CommandType.Text;
			cmd.CommandText = query_;
			cmd.Transaction = tran;

			foreach (KeyValuePair<string, object> p in params_)
			{
				IDbDataParameter parameter = cmd.CreateParameter();
				parameter.DbType = DataTypeConverter.Current.GetDBType(p.Value);
				parameter.Value = p.Value;
				parameter.ParameterName = p.Key;
				cmd.Parameters.Add(parameter);
			}

			return cmd;

		}

		private string AddSql(string sql, Dictionary<string, object> args)
		{
			// Secure temp arguments
			if (args != null)
			{
				Dictionary<string, string> data = new Dictionary<string, string>();
				// Longer keys are replaced first. With keys "id" and "idx", replacing "@id" first
				// would corrupt "@idx" into "@<guid>x".
				List<string> keys = args.Keys.OrderByDescending(x => x.Length).ToList();
				foreach (string key in keys)
				{
					// GUIDs act as an intermediate step, so a final name like "@arg1" is never
					// rewritten by a caller key that is also named "arg1".
					data[key] = Guid.NewGuid().ToString();
					sql = sql.Replace("@" + key, "@" + data[key]);
				}

				foreach (KeyValuePair<string, string> d in data)
				{
					// argIndex is never reset, so each later piece continues the numbering, and
					// the loop skips names already taken.
					string realKey = string.Format("arg{0}", argIndex++);
					while (params_.ContainsKey(realKey))
						realKey = string.Format("arg{0}", argIndex++);
					sql = sql.Replace("@" + d.Value, "@" + realKey);
					params_[realKey] = args[d.Key];
				}
			}

			return sql.Trim();
		}

		private static Dictionary<string, object> ParamsToDictionary(params object[] args)
		{
			Dictionary<string, object> param = new Dictionary<string, object>();
			// The arguments are read in pairs: ("id", 5, "name", "x") gives {id: 5, name: "x"}.
			for (int c = 0; c < args.Length; c += 2)
				param[args[c] as string] = args[c + 1];
			return param;
		}
	}
}
