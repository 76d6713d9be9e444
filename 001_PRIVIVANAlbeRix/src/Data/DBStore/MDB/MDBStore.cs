/*
 * Follows the same pattern as the SQLite store but uses OleDbConnection, so the connection string
 * must name an OLE DB provider and data source.
 */
using System;
using System.Data;
using System.Data.OleDb;
using System.Security;
using PRIVIVAN.AlbeRix.Helpers;

namespace PRIVIVAN.AlbeRix.Data.DBStore.MDB
{
    public class MDBStore : DBStoreBase
    {
        public MDBStore() { }

        public MDBStore(SecureString connectionString):base(connectionString) { }
      
        protected override IDbConnection OpenConnection(SecureString connectionString)
        {
            if (!IsConnected)
            {
                try
                {
                    OleDbConnection connection =
                        new OleDbConnection(connectionString.ToClrString());

                    // If Open fails, the exception propagates as is and _connection is left
                    // untouched; when a connection is already open, the cached one is returned
                    // instead.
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
