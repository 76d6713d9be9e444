/*
 * Application data layer whose four descriptor lookups all forward to DataItemDb, so they follow
 * its rules. The ecuId must be 0 or 1, unknown keys throw, GetAllDataItems returns a fresh list,
 * and packet lookups return the result of Clone().
 */
using PRIVIVAN.AlbeRix;
using PRIVIVAN.AlbeRix.Data;
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using System.Collections.Generic;
using System.Security;

using PRIVIVAN.AlbeRix.Data.DBStore;

namespace PRIVIVAN.SeldeNo.Data
{
    /// <summary>
    /// DataStore must implement IDBStore and have a public parameterless constructor.
    /// </summary>
    public class SeldelioAppData<DataStore> : AppData<DataStore> where DataStore: IDBStore, new()
    {

        public SeldelioAppData(SecureString connectionString) : base(connectionString)
        {
        }

        public override DataItemDescriptor GetDataItemDescriptor(long ecuId, string dataItemName)
        {
            return DataItemDb.GetDataItemDescriptor(ecuId, dataItemName);
        }

        public override DataItemDescriptor GetDataItemDescriptor(long ecuId, int dataItemId)
        {
            return DataItemDb.GetDataItemDescriptor(ecuId, dataItemId);
        }

        public override List<DataItemDescriptor> GetAllDataItems(long ecuId)
        {
            return DataItemDb.GetAllDataItems(ecuId);
        }

        public override DataPacketDescriptor GetDataPacketDescriptor(long ecuId, int packetId)
        {
            return DataItemDb.GetDataPacketDescriptor(ecuId, packetId);
        }
    }
}
