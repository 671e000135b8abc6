using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using System.ServiceModel;
using System.Reflection;
using Minotia.Configuration;
using MinoTia.Tracing;
namespace MinoTia.Security.Authorization.DataUtil
{
    /// <summary>
    /// Base class for strongly typed business entities that are read through stored procedures
    /// </summary>
    public class DB<T> where T : new()
    {
        /// <summary>
        /// This is the key looked up under connectionStrings in the current service's
        /// configuration.
        /// </summary>
        private const string CONNECTION_NAME = "Authorization";

        protected readonly string _connection;

        #region Constructors
        public DB()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                //Get the owning configuration from the OperationContext
                System.Configuration.Configuration config = Minotia.Configuration.ConfigurationManager.GetCurrentServiceConfiguration();
                // The error message reads OperationContext.Current, so this constructor expects to
                // run inside a WCF operation.
                if (config == null)
                    throw new ApplicationException(string.Format(
                        "Configuration not found for endpoint {0}", OperationContext.Current.Channel.LocalAddress.Uri.ToString()));

                //Get the value for the connection string for the property key
                if ((config.ConnectionStrings == null)
                    || (config.ConnectionStrings.ConnectionStrings[CONNECTION_NAME] == null))
                    throw new ApplicationException(string.Format(
                        "Connection string '{0}' not found in '{1}' for endpoint '{2}'",
                        CONNECTION_NAME,
                        config.FilePath,
                        OperationContext.Current.Channel.LocalAddress.Uri.ToString()));

                // The connection string is read once here. Later configuration changes are not
                // seen by this instance.
                _connection = config.ConnectionStrings.ConnectionStrings[CONNECTION_NAME].ConnectionString;
            }
            finally
            {
                // This runs in finally so the exit trace is written even when the constructor
                // throws.
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// The string is not checked here; a bad value first fails at conn.Open().
        /// </summary>
        public DB(string connection)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                _connection = connection;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        public string ConnectionString
        {
            get { return _connection; }
        }
        #endregion


        #region PDR methods

        /// <summary>
        /// Executes the specified sproc and creates an entry in 
        /// the return list for each DataRow returned by the procedure.
        /// 
        /// This method assumes a 1..1 correlation between the entity
        /// column names and the table column names.
        /// </summary>
        public virtual List<T> ExecuteReader(string procName)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                // A null parameter array is passed on to DBUtil, so the procedure runs with no
                // parameters.
                return ExecuteReader(procName, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Executes the specified sproc with the supplied parameters
        /// and creates an entry in the return list for each DataRow 
        /// returned by the procedure.
        /// 
        /// This method assumes a 1..1 correlation between the entity
        /// column names and the table column names
        /// </summary>
        public virtual List<T> ExecuteReader(string procName, params SqlParameter[] parameters)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                List<T> ret = new List<T>();
                // The connection is opened per call and disposed on return. Rows are mapped inside
                // the using block because the reader needs the open connection.
                using (SqlConnection conn = new SqlConnection(_connection))
                {
                    conn.Open();
                    var reader = DBUtil.ExecuteReader(conn, procName, parameters);
                    while (reader.Read())
                    {
                        // Value types start from default(T), boxed so that SetValue fills the value
                        // that is added; reference types need the public parameterless constructor
                        // that the new() constraint requires.
                        object elem = typeof(T).IsValueType ? default(T) : new T();

                        // Every public property is looked up by name for each row, so adding a
                        // property to T makes it expect a matching column.
                        PropertyInfo[] properties = typeof(T).GetProperties();
                        foreach (var pi in properties)
                        {
                            try
                            {
                                // A property with no column of the same name, an incompatible
                                // column type or a DBNull value throws here, and the empty catch
                                // leaves that property at its default. A missing column therefore
                                // never fails the read.
                                pi.SetValue(elem, reader[pi.Name], null);
                            }
                            catch { }
                        }
                        ret.Add((T)elem);
                    }
                }
                return ret;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Executes the specified sproc with the supplied parameters
        /// and returns the first entry in the result list 
        /// </summary>
        public virtual T ReadOne(string procName, params SqlParameter[] parameters)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                T ret = default(T);

                List<T> lst = ExecuteReader(procName, parameters);
                // With no rows this returns default(T), which is null for reference types. All
                // rows are still read and mapped before the first is taken.
                if (lst.Count > 0)
                    ret = lst[0];
                return ret;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Execute the specified sproc using ExecuteScalar, and returns
        /// the resulting value cast to T
        /// </summary>
        public virtual T ExecuteScalar(string procName, params SqlParameter[] parameters)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(MethodBase.GetCurrentMethod(), start);
            try
            {
                T ret;
                using (SqlConnection conn = new SqlConnection(_connection))
                {
                    conn.Open();
                    // The cast unboxes, so T must match the column's CLR type exactly. For
                    // example, an int result with T as long throws InvalidCastException. A DBNull
                    // result also throws. A null result, returned when there are no rows, fails
                    // for value types.
                    ret = (T)DBUtil.ExecuteScalar(conn, procName, parameters);
                }
                return ret;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion
    }
}
