/*
 * Runs SQL against one shared ADO.NET connection, which subclasses create through OpenConnection.
 * Every public call takes the same lock and opens the connection if it is missing or not Open. It
 * then executes the command, and a finally block closes the connection only when KeepOpen is
 * false, so by default the connection stays open across calls until CloseConnection. Query returns
 * rows as value arrays in column order, while QueryF and QueryByName return one column-name
 * dictionary per row.
 */
using System;

using System.Data;
using System.Security;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.DBStore
{
    public abstract class DBStoreBase : IDBStore
    {
        protected IDbConnection _connection;

        protected abstract IDbConnection OpenConnection(SecureString connectionString);

        /// <summary>
        /// A connection that is null, Closed or Broken counts as disconnected, so the next call
        /// opens a fresh one.
        /// </summary>
        public bool IsConnected
        {
            get
            {
                return _connection != null
                    && _connection.State == ConnectionState.Open;
            }
        }

        public SecureString ConnectionString { get; set; }

        /// <summary>
        /// Defaults to true in the parameterless constructor, which the other constructor chains
        /// to.
        /// </summary>
        public bool KeepOpen { get; set; }

        public DBStoreBase() { KeepOpen = true; }

        public DBStoreBase(SecureString connectionString) : this()
        {
            ConnectionString = connectionString;
        }

        /// <summary>
        /// Makes sure two callers never issue commands on _connection at the same time, and never
        /// open or close it in the middle of a command.
        /// </summary>
        private object _syncLock = new object();

        /// <summary>
        /// Builds "update &lt;table&gt; set &lt;columns&gt;[ where &lt;where&gt;]" by plain
        /// concatenation, so columns and where must already be valid SQL fragments; a null where
        /// updates every row of the table.
        /// </summary>
        public void Update(string table, string columns, string where = null)
        {
            lock (_syncLock)
            {
                if (!IsConnected)
                {
                    // Stores what the subclass returns; the shown subclasses also set _connection
                    // themselves before returning it.
                    _connection = OpenConnection(ConnectionString);
                }

                try
                {
                    IDbCommand cmd = _connection.CreateCommand();
                    string text = "update " + table + " set " + columns;
                    if (where != null)
                    {
                        text += " where " + where;
                    }
                    cmd.CommandText = text;
                    cmd.Connection = _connection;
                    cmd.ExecuteNonQuery();
                }
                finally
                {
                    // Runs whether or not the command threw, so with KeepOpen false a failing
                    // statement still releases the connection.
                    if (!KeepOpen)
                    {
                        CloseConnection();
                    }
                }
            }// lock
        }

        public List<object[]> Query(string query)
        {
            lock (_syncLock)
            {
                if (!IsConnected)
                {
                    _connection = OpenConnection(ConnectionString);
                }

                try
                {
                    var list = new List<object[]>();
                    var cmd = _connection.CreateCommand();
                    cmd.CommandText = query;
                    cmd.Connection = _connection;

                    // All rows are read into memory before returning; an empty result gives an
                    // empty list, not null.
                    var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var obj = new Object[reader.FieldCount];
                        reader.GetValues(obj);
                        list.Add(obj);
                    }

                    reader.Close();
                    return list;
                }
                finally
                {
                    if (!KeepOpen)
                    {
                        CloseConnection();
                    }
                }
            } // lock
        }

        public IList<IDictionary<string, object>> QueryF(string query)
        {
            lock (_syncLock)
            {
                if (!IsConnected)
                {
                    _connection = OpenConnection(ConnectionString);
                }

                try
                {
                    IList<IDictionary<string, object>> list = new List<IDictionary<string, object>>();
                    var cmd = _connection.CreateCommand();
                    cmd.CommandText = query;
                    cmd.Connection = _connection;

                    var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        IDictionary<string, object> dict = new Dictionary<string, object>();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            // Dictionary.Add throws ArgumentException if two result columns share
                            // a name, such as two Id columns from a join, so such queries need
                            // column aliases.
                            dict.Add(reader.GetName(i), reader.GetValue(i));
                        }
                        list.Add(dict);
                    }

                    reader.Close();
                    return list;
                }
                finally
                {
                    if (!KeepOpen)
                    {
                        CloseConnection();
                    }
                }
            }// lock
        }

        public List<IDictionary<string, object>> QueryByName(string query, bool closeOnComplete = false)
        {
            lock (_syncLock)
            {
                if (!IsConnected)
                {
                    _connection = OpenConnection(ConnectionString);
                }

                try
                {
                    var list = new List<IDictionary<string, object>>();
                    var cmd = _connection.CreateCommand();
                    cmd.CommandText = query;
                    cmd.Connection = _connection;

                    var reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        var values = new Object[reader.FieldCount];
                        reader.GetValues(values);

                        var record = new Dictionary<string, object>();
                        for (int i = 0; i < values.Length; i++)
                        {
                            // Gives the same row shape as QueryF, built from a GetValues snapshot,
                            // and the same duplicate-name rule applies.
                            record.Add(reader.GetName(i), values[i]);
                        }

                        list.Add(record);
                    }

                    reader.Close();
                    return list;
                }
                finally
                {
                    if (!KeepOpen)
                    {
                        CloseConnection();
                    }
                }
            } // lock
        }

        /// <summary>
        /// Does nothing unless the connection is Open, and sets the field to null afterwards so
        /// IsConnected reports false and the next query reopens.
        /// </summary>
        public void CloseConnection()
        {
            if (IsConnected)
            {
                _connection.Close();
                _connection.Dispose();
                _connection = null;
            }
        }
    } // class


} // namespace
