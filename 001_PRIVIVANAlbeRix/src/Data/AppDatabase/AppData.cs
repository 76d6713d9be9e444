/*
 * Wraps one IDBStore, created from the type argument and given the connection string, and maps
 * query results into descriptor objects through each descriptor's static Create method. Every
 * lookup issues a fresh QueryF call; only RefreshData caches anything, by filling EcuDescriptors.
 * A separate name/value map holds parameters set by the caller, and the data-item and packet
 * lookups are left to derived classes.
 */
using System;
using System.Collections.Generic;
using System.Security;
using  PRIVIVAN.AlbeRix.Data.DBStore;
using System.Linq;

namespace PRIVIVAN.AlbeRix.Data.AppDatabase
{
    /// <summary>
    /// The new() constraint lets the constructor build the store itself; the store opens its
    /// connection lazily on the first query.
    /// </summary>
    public class AppData<DataStore> : IAppData where DataStore:IDBStore, new()
    {
        private IDBStore _store;
        private Dictionary<string, object> _parameters;

        /// <summary>
        /// Stays null until RefreshData runs, and is replaced as a whole on each refresh.
        /// </summary>
        public IList<EcuDescriptor> EcuDescriptors { get; private set; }

        public AppData(SecureString connectionString)
        {
            _parameters = new Dictionary<string,object>();
            _store = new DataStore();
            _store.ConnectionString = connectionString;
        }

        public void SetDataParameter(string name, object value)
        {
            // Keys are lowered with the current culture, so "Speed" and "SPEED" address the same
            // entry; setting an existing key overwrites its value.
            string lowerKey = name.ToLower();

            if(!_parameters.ContainsKey(lowerKey))
            {
                _parameters.Add(lowerKey, value);
            }
            else
            {
                _parameters[lowerKey] = value;
            }
        }

        public object GetDataParameter(string name)
        {
            string lowerKey = name.ToLower();

            if(_parameters.ContainsKey(lowerKey))
            {
                return _parameters[lowerKey];
            }
            // A missing name and a stored null both come back as null.
            return null;
        }

        public IList<IDictionary<string, object>> Query(string query)
        {
            return _store.QueryF(query);
        }

        public void RefreshData()
        {
            EcuDescriptors = GetAllEcuDescriptors();
        }

        public IList<EcuDescriptor> GetAllEcuDescriptors()
        {
            List<EcuDescriptor> list = new List<EcuDescriptor>();

            var records = _store.QueryF("select * from Ecu");
            foreach (var r in records)
            {
                list.Add(EcuDescriptor.Create(r));
            }

            return  list;
        }

        public ComEngineDescriptor GetComEngineDescriptor(long id)
        {
            // Zero rows gives null and more than one row throws an Exception with an empty
            // message, so callers only ever get the single matching row.
            var result = _store.QueryF(string.Format("select * from ComEngine where Id == {0}", id));
            if(result.Count > 0)
            {
                if(result.Count > 1)
                {
                    throw new Exception("");
                }
                return ComEngineDescriptor.Create(result[0]);
            }

            return null;
        }

        public IList<ComEngineConfig> GetComEngineConfig(string configTable, long id)
        {
            IList<ComEngineConfig> configList = new List<ComEngineConfig>();

            // configTable and id are inserted into the SQL as is; unlike the ECU lookups, no rows
            // gives null rather than an empty list.
            var result = _store.QueryF(string.Format("select * from {0} where Id = {1}", configTable, id));
            if (result.Count > 0)
            {
                foreach (var c in result)
                {
                    configList.Add(ComEngineConfig.Create(c));
                }
            }
            else
            {
                return null;
            }

            return configList;
        }

        public IList<EcuDiscovery> GetDiscoveryForEcu(long ecuId)
        {
            IList<EcuDiscovery> list = new List<EcuDiscovery>();

            // Filters on EcuIndex, not EcuId; no matches yields an empty list.
            var ecuDiscovery = _store.QueryF(string.Format("select * from EcuDiscovery where EcuIndex == {0}", ecuId));
            foreach(var ed in ecuDiscovery)
            {
                list.Add(EcuDiscovery.Create(ed));
            }

            return list;
        }

        public Parameter GetParameter(long parameterId)
        {
            // Follows the same one-row rule as GetComEngineDescriptor: null for none, an exception
            // for duplicates.
            var result = _store.QueryF(string.Format("select * from Parameters where Id = {0}", parameterId));
            if (result.Count > 0)
            {
                if (result.Count > 1)
                {
                    throw new Exception("");
                }
                return Parameter.Create(result[0]);
            }

            return null;
        }

        public IList<EcuConfig> GetEcuConfig(long ecuId)
        {
            IList<EcuConfig> configList = new List<EcuConfig>();

            var config = _store.QueryF(string.Format("select * from EcuConfig where EcuId == {0}", ecuId));
            foreach(var c in config)
            {
                configList.Add(EcuConfig.Create(c));
            }

            return configList;
        }

        /// <summary>
        /// These lookups throw NotSupportedException here; a subclass has to override them to serve
        /// data items and packets.
        /// </summary>
        public virtual DataItemDescriptor GetDataItemDescriptor(long ecuId, string dataItemTagName)
        {
            throw new NotSupportedException();
        }

        public virtual DataItemDescriptor GetDataItemDescriptor(long ecuId, int dataItemId)
        {
            throw new NotSupportedException();
        }

        public virtual List<DataItemDescriptor> GetAllDataItems(long ecuId)
        {
            throw new NotSupportedException();
        }

        public virtual DataPacketDescriptor GetDataPacketDescriptor(long ecuId, int packetId)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Carries a parameter name as metadata, set once by the constructor.
    /// </summary>
    public class AppDataParameterAttribute:Attribute
    {
        public string ParameterName { get; set; }

        public AppDataParameterAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }
    }
}
