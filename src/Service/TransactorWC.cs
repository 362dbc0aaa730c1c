/*
 * Runs a delegate inside a database transaction and reports how it went. TransactorWC opens the
 * transaction on a connection the caller passes and hands both to the delegate. Transactor uses
 * the transaction on Connector.Current and begins one only when none is open. Each delegate type
 * has three overloads: one returns false with the exception, one returns false with its message,
 * and one throws the exception instead.
 */
using System;
using System.Data;

namespace DBMapper.Service
{
    public static class TransactorWC
    {   
        /// <summary>
        /// Work that returns a value; Run passes it the connection and the transaction it has just
        /// begun.
        /// </summary>
        public delegate T InTranProcessWithResult<T>(IDbConnection conn, IDbTransaction tran);    
        public static bool Run<T>(IDbConnection conn, InTranProcessWithResult<T> process, out Exception exception, out T result, IsolationLevel? level = null)
        {
            IDbTransaction tr = null;
            result = default(T); 
            exception = null; 
                   
            try
            {
                // A null level uses the connection's default isolation.
                tr = level.HasValue?conn.BeginTransaction(level.Value):conn.BeginTransaction();
                result = process(conn, tr);
                // Commit sits inside the try, so a failed commit is rolled back and reported like
                // any failure in process.
                tr.Commit();  
                return true; 
            }
            catch (Exception ex)
            { 
                // tr is still null when BeginTransaction itself failed, and then there is nothing
                // to roll back.
                if (tr != null)
                    tr.Rollback(); 
                exception = ex; 
            }
                       
            return false;   
        }
        public static bool Run<T>(IDbConnection conn, InTranProcessWithResult<T> process, out string message, out T result, IsolationLevel? level = null)
        {
            message = string.Empty;
            Exception exception;
            bool res = Run(conn, process, out exception, out result, level);
            // exception is set only on failure, so message stays empty on success.
            if (!res)
                message = exception.Message;
            return res;
        }
        public static void Run<T>(IDbConnection conn, InTranProcessWithResult<T> process, out T result, IsolationLevel? level = null) 
        {                       
            Exception exception;
            if (!Run(conn, process, out exception, out result, level))
                throw exception;
        }
        public delegate void InTranProcess(IDbConnection conn, IDbTransaction tran); 
        public static bool Run(IDbConnection conn, InTranProcess process, out Exception exception, IsolationLevel? level = null)
        {                   
            IDbTransaction tr = null;
            exception = null;  
            
            try
            {
                tr = level.HasValue ? conn.BeginTransaction(level.Value) : conn.BeginTransaction();
                process(conn, tr);
                tr.Commit();  
                return true; 
            }
            catch (Exception ex)
            { 
                if (tr != null)
                    tr.Rollback(); 
                exception = ex; 
            }
                       
            return false;            
        }
        public static bool Run(IDbConnection conn, InTranProcess process, out string message, IsolationLevel? level = null)
        {
            message = string.Empty;
            Exception exception;
            bool res = Run(conn, process, out exception, level);
            if (!res)
                message = exception.Message;
            return res;
        }
        public static void Run(IDbConnection conn, InTranProcess process, IsolationLevel? level = null)
        {
            Exception exception;
            if (!Run(conn, process, out exception, level))
                throw exception;
        }
    }

     public static class Transactor
     {
         public delegate T InTranProcessWithResult<T>();
         public static bool Run<T>(InTranProcessWithResult<T> process, out Exception exception, out T result, IsolationLevel? level = null)
         {       
             result = default(T);   
             exception = null;
             // An open transaction on Connector.Current means this call is nested. It then neither
             // begins, commits nor rolls back, leaving that to the outermost Run.
             bool nested = Connector.Current.Transaction != null;
                        
             try
             {       
                if(!nested)    
                    Connector.Current.BeginTransaction(level);               
                result = process();   
                if(!nested)    
                    Connector.Current.Commit();     
                   
                return true; 
             }
             catch (Exception ex)
             {
                 // A nested failure is only reported here. Through the throwing overload it
                 // propagates to the outermost Run, which rolls back. A false result that the
                 // caller ignores lets the outer transaction commit.
                 if(!nested)    
                     Connector.Current.Rollback();  
                 exception = ex;  
             }
                       
             return false;           
         }
         public static bool Run<T>(InTranProcessWithResult<T> process, out string message, out T result, IsolationLevel? level = null)
         {
             message = string.Empty;
             Exception exception;
             bool res = Run(process, out exception, out result, level);
             if (!res)
                 message = exception.Message;
             return res;
         }
         public static void Run<T>(InTranProcessWithResult<T> process, out T result, IsolationLevel? level = null) 
         {                       
             Exception exception;
             if (!Run(process, out exception, out result, level))
                 throw exception;
         }
         public delegate void InTranProcess(); 
         public static bool Run(InTranProcess process, out Exception exception, IsolationLevel? level = null)
         {                   
             exception = null;
             // Same nesting rule as the generic Run: only the call that finds no open transaction
             // owns begin, commit and rollback.
             bool nested = Connector.Current.Transaction != null;
            
             try
             {
                if(!nested)  
                    Connector.Current.BeginTransaction(level);

                  process();   
                
                if(!nested)  
                   Connector.Current.Commit();   

                return true; 
             }
             catch (Exception ex)
             { 
                  if(!nested)  
                     Connector.Current.Rollback();  
                 exception = ex; 
             }
                       
             return false;            
         }
         public static bool Run(InTranProcess process, out string message, IsolationLevel? level = null)
         {
             message = string.Empty;
             Exception exception;
             bool res = Run(process, out exception, level);
             if (!res)
                 message = exception.Message;
             return res;
         }
         public static void Run(InTranProcess process, IsolationLevel? level = null)
         {
             Exception exception;
             // For example, Saver.Save inside another Transactor.Run: the inner call only runs the
             // work, and its exception reaches the outer Run, which rolls back.
             if (!Run(process, out exception, level))
                 throw exception;
         }
     }
}
