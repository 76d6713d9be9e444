/*
 * Application data access with named parameters that can be set and read. Raw queries return rows
 * as dictionaries keyed by column name, and a refresh call reloads the data. Lookups keyed by
 * numeric ids return ECU, communication-engine, discovery, configuration, parameter, data-item and
 * data-packet descriptors. A data item can be found either by tag name or by numeric id within an
 * ECU.
 */
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    public interface IAppData
    {
        void SetDataParameter(string name, object value);

        object GetDataParameter(string name);

        IList<IDictionary<string, object>> Query(string query);

        void RefreshData();

        IList<EcuDescriptor> GetAllEcuDescriptors();

        ComEngineDescriptor GetComEngineDescriptor(long id);

        IList<ComEngineConfig> GetComEngineConfig(string configTable, long id);

        IList<EcuDiscovery> GetDiscoveryForEcu(long ecuId);

        Parameter GetParameter(long parameterId);

        IList<EcuConfig> GetEcuConfig(long ecuId);

        DataItemDescriptor GetDataItemDescriptor(long ecuId, string dataItemTagName);
        DataItemDescriptor GetDataItemDescriptor(long ecuId, int dataItemId);

        List<DataItemDescriptor> GetAllDataItems(long ecuId);

        DataPacketDescriptor GetDataPacketDescriptor(long ecuId, int packetId);
    }
}
