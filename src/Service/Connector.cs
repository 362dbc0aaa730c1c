using System;
using System.Data;
using System.Data.SqlClient;
using System.Threading;

namespace DBMapper.Service
{
	/// <summary>
	/// Connector Generator
	/// </summary>
	public abstract class Connector : IConnector
	{
		public delegate IDbConnection GetConnectionDelegate();
		protected IDbConnection conn_ = null;		// Connection
		protected IDbTransaction tran_ = null;		// Transaction
		/// <summary>
		/// Stops threads from creating two connections at once. It is a Mutex, so WaitOne and
		/// ReleaseMutex must run on the same thread.
		/// </summary>
		private Mutex mut = new Mutex();

		public static IConnector Current {get;set;}

		public abstract IDbConnection CreateConnection{get;}

		/// <summary>
		/// If connection is broken, then this value is true.
		/// </summary>
		public bool IsDisconnected
		{
			get
			{
				return conn_ == null || conn_.State == ConnectionState.Broken || conn_.State == ConnectionState.Closed;
			}
		}

		/// <summary>
		/// Re-connecting.
		/// </summary>
		public bool IsConnecting
		{
			get
			{
				return conn_ != null && conn_.State == ConnectionState.Connecting;
			}
		}

		/// <summary>
		/// Close DB Connection
		/// </summary>
		public void Close()
		{
			if(conn_ != null)
			{
				// tran_ is cleared with the connection because a transaction cannot outlive it.
				conn_.Close();
				conn_ = null;
				tran_ = null;
			}
		}

		/// <summary>
		/// Get DB Connection
		/// </summary>
		public virtual IDbConnection Connection
		{
			get
			{
				mut.WaitOne();
				try
				{
					// Waits in 100 ms steps while a connect is in progress, still holding the mutex.
					while(IsConnecting)
						System.Threading.Thread.Sleep(100);

					if(IsDisconnected)
					{
						string err = "";
						// When Open fails, its error is thrown and the next call connects again.
						conn_ = CreateConnection;
						if (!OpenConnection(conn_, ref err))
							throw new Exception(err);
					}
					return conn_;
				}
				finally
				{
					// Released whether the connection was made or CreateConnection or Open threw.
					mut.ReleaseMutex();
				}
			}
		}

		/// <summary>
		/// Transaction start
		/// </summary>
		public void BeginTransaction(IsolationLevel? level = null)
		{
			// A second call while a transaction is open does nothing and keeps the first isolation
			// level.
			if(tran_ == null)
				tran_ = level == null ? Connection.BeginTransaction() : Connection.BeginTransaction(level.Value);
		}

		/// <summary>
		/// Transaction commit
		/// </summary>
		public void Commit()
		{
			if(tran_ != null)
				tran_.Commit();
			// Cleared even without a transaction, so the next BeginTransaction starts a new one.
			tran_ = null;
		}

		/// <summary>
		/// Transaction rollback
		/// </summary>
		public void Rollback()
		{
			if(tran_ != null)
				tran_.Rollback();
			tran_ = null;
		}

		/// <summary>
		/// DB Transaction
		/// </summary>
		public IDbTransaction Transaction
		{
			get
			{
				return tran_;
			}
		}

		/// <summary>
		/// Open DB connection
		/// </summary>
		private bool OpenConnection(IDbConnection conn, ref string err)
		{
			try
			{
				conn.Open();
				return true;
			}
			catch (Exception ex)
			{
				err = ex.Message;
			}
			return false;
		}
	}
}
