/*
 * Database store contract exposing connection status, a connection string held as a SecureString
 * and a keep-open flag. Queries return rows either as object arrays or as dictionaries keyed by
 * column name. It also offers explicit connection closing and an update call taking a table,
 * columns and an optional where clause.
 */
using System.Collections.Generic;
using System.Security;

namespace PRIVIVAN.AlbeRix.Data.DBStore
{
    public interface IDBStore
    {
        bool IsConnected { get; }
        SecureString ConnectionString { get; set; }
        bool KeepOpen { get; set; }

        /// <summary>
        /// Execute query.
        /// </summary>
        /// <param name="query">Query text</param>
        List<object[]> Query(string query);
        IList<IDictionary<string, object>> QueryF(string query);

        List<IDictionary<string, object>> QueryByName(string query, bool closeOnComplete = false);

        void CloseConnection();
        void Update(string table, string columns, string where = null);
    }
}
