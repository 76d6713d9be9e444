/*
 * Supplies SQLiteConnection instances to DBStoreBase: the SecureString is turned into a connection
 * string through ToClrString, then opened and cached in the shared _connection field.
 */
using System;
using System.Data;
using SQLiteConnection = Mono.Data.Sqlite.SqliteConnection;
using System.Security;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.Data.DBStore.SQLite
{
    public class SQLiteDBStore : DBStoreBase
    {   
         public SQLiteDBStore() {}

         public SQLiteDBStore(SecureString connectionString):base(connectionString) { }

        protected override IDbConnection OpenConnection(SecureString connectionString)
        {
            // Returns the existing connection when one is already open; if Open throws, the
            // exception is rethrown unchanged and _connection keeps its earlier value.
            if (!IsConnected)
            {
                try
                {
                    SQLiteConnection connection =
                        new SQLiteConnection(connectionString.ToClrString());

                    connection.Open();

                    _connection = connection;
                    return _connection;
                }
                catch(Exception)
                {
                    throw;
                }
            }

            return _connection;
        }
    }
}
