/*
 * Static entry point for endpoint discovery and configuration. Discover asks each requested endpoint
 * type for its endpoints through the Discovery event (the types subscribe in their static
 * constructors, which Discover runs first); RP1210 devices are read here from the RP1210 INI files.
 * GetEndPointConfiguration reads the configuration section an endpoint type names with
 * ConfigSectionNameAttribute, and PopulateEndPointInfo copies named parameters into an endpoint
 * info's [AlbeRixName] properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PRIVIVAN.AlbeRix.Application;
using PRIVIVAN.AlbeRix.Base;
using PRIVIVAN.AlbeRix.Config;
using PRIVIVAN.AlbeRix.EndPoints.RP1210;
using PRIVIVAN.AlbeRix.Helpers;
using PRIVIVAN.AlbeRix.Logging;

namespace PRIVIVAN.AlbeRix.EndPoints
{
    public static class EndPoint
    {
        /// <summary>
        /// Names the configuration section that holds an endpoint type's settings.
        /// </summary>
        [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
        public class ConfigSectionNameAttribute : Attribute
        {
            public string Name { get; private set; }

            public ConfigSectionNameAttribute(string name)
            {
                Name = name;
            }
        }

        /// <summary>
        /// A discovery request for one endpoint type. Handlers for that type add what they find to
        /// EndPoints. DiscoverParams[0] is the type's EndPointConfig (or null), DiscoverParams[1] an
        /// endpoint info made from that configuration to use as the template (or null).
        /// </summary>
        public class EndPointDiscoveryEventArg
        {
            public Type EndPointType { get; private set; }
            public List<IEndPointInfo> EndPoints { get; private set; }
            public object[] DiscoverParams { get; private set; }

            public EndPointDiscoveryEventArg(Type endPointType, params object[] discoverParams)
            {
                EndPointType = endPointType;
                EndPoints = new List<IEndPointInfo>();
                DiscoverParams = discoverParams;
            }
        }

        private const string RP1210_MAIN_INI = "RP121032.INI";

        public static event Action<EndPointDiscoveryEventArg> Discovery;

        /// <summary>
        /// Finds the endpoints available for each of the given endpoint types.
        /// </summary>
        public static IList<IEndPointInfo> Discover(List<Type> endPointTypes)
        {
            var ret = new List<IEndPointInfo>();

            foreach (var type in endPointTypes)
            {
                try
                {
                    // the endpoint types subscribe to Discovery in their static constructors
                    RuntimeHelpers.RunClassConstructor(type.TypeHandle);

                    EndPointConfig config = null;
                    IEndPointInfo template = null;
                    if (type.GetCustomAttributes(typeof(ConfigSectionNameAttribute), true).Length > 0)
                    {
                        config = GetEndPointConfiguration(type);
                        if (config != null && config.Parameters.Count > 0)
                        {
                            var endPoint = Activator.CreateInstance(type) as IComEndPoint;
                            template = endPoint.GetEndPointInfo(config.Parameters);
                        }
                    }

                    var arg = new EndPointDiscoveryEventArg(type, config, template);
                    if (typeof(RP1210EndPoint).IsAssignableFrom(type))
                    {
                        arg.EndPoints.AddRange(DiscoverRP1210EndPoints());
                    }
                    Discovery?.Invoke(arg);
                    ret.AddRange(arg.EndPoints);
                }
                catch (Exception ex)
                {
                    Log.EndPointLog.ErrorException("Endpoint discovery failed for type: " + type.ToString(), ex);
                }
            }

            return ret;
        }

        /// <summary>
        /// Reads the configuration section named by the type's ConfigSectionNameAttribute.
        /// </summary>
        public static EndPointConfig GetEndPointConfiguration(Type endPointType)
        {
            var attr = endPointType.GetCustomAttributes(typeof(ConfigSectionNameAttribute), true)
                .FirstOrDefault() as ConfigSectionNameAttribute;
            if (attr == null)
            {
                throw new ArgumentException("Endpoint type " + endPointType.ToString() + " names no configuration section.");
            }

            var section = App.Instance.Configuration.GetConfigSection(attr.Name);
            return section == null ? null : new EndPointConfig(attr.Name, section.Parameters);
        }

        /// <summary>
        /// Sets each [AlbeRixName] property of the info whose name is among the parameters, through the
        /// property's [AlbeRixValueConverter] method when it has one.
        /// </summary>
        public static void PopulateEndPointInfo(IEndPointInfo endPointInfo, IDictionary<string, string> parameters)
        {
            if (endPointInfo == null || parameters == null)
            {
                return;
            }

            var infoType = endPointInfo.GetType();
            foreach (var prop in Reflect.GetPropertiesWithAttributeType<AlbeRixNameAttribute>(infoType))
            {
                var key = parameters.Keys.FirstOrDefault(k => string.Equals(k, prop.Attribute.Name, StringComparison.OrdinalIgnoreCase));
                if (key == null || !prop.Property.CanWrite)
                {
                    continue;
                }

                string text = parameters[key];
                object value;
                var converter = prop.Property.GetCustomAttributes(typeof(AlbeRixValueConverterAttribute), true)
                    .FirstOrDefault() as AlbeRixValueConverterAttribute;
                if (converter != null)
                {
                    var method = infoType.GetMethod(converter.ConversionMethod,
                        BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.FlattenHierarchy,
                        null, new[] { typeof(string) }, null);
                    if (method == null)
                    {
                        throw new MissingMethodException(infoType.Name, converter.ConversionMethod);
                    }
                    value = method.Invoke(null, new object[] { text });
                }
                else if (prop.Property.PropertyType.IsEnum)
                {
                    value = Enum.Parse(prop.Property.PropertyType, text, true);
                }
                else
                {
                    value = Convert.ChangeType(text, prop.Property.PropertyType);
                }

                prop.Property.SetValue(endPointInfo, value);
            }
        }

        #region RP1210 discovery

        /// <summary>
        /// One endpoint for each device of each vendor listed in RP121032.INI, read from the vendor's
        /// own INI file in the Windows folder (else the folder windir names).
        /// </summary>
        private static IList<IEndPointInfo> DiscoverRP1210EndPoints()
        {
            var ret = new List<IEndPointInfo>();

            // Mono gives no Windows folder; windir names the same folder on Windows
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windowsDir))
            {
                windowsDir = Environment.GetEnvironmentVariable("windir") ?? string.Empty;
            }
            string mainIni = Path.Combine(windowsDir, RP1210_MAIN_INI);
            if (string.IsNullOrEmpty(windowsDir) || !File.Exists(mainIni))
            {
                Log.EndPointLog.Debug("No RP1210 configuration found: " + mainIni);
                return ret;
            }

            var main = ReadIni(mainIni);
            foreach (var apiName in SplitList(GetIniValue(main, "RP1210Support", "APIImplementations")))
            {
                try
                {
                    var vendor = ReadRP1210Vendor(apiName, Path.Combine(windowsDir, apiName + ".INI"));
                    if (vendor == null)
                    {
                        continue;
                    }

                    foreach (var device in vendor.SupportedDevices)
                    {
                        ret.Add(new RP1210EndPointInfo()
                        {
                            ConnectionString = device.DeviceID,
                            Description = vendor.Name + " - " + device.DeviceDescription,
                            Vendor = vendor,
                            Device = device
                        });
                    }
                }
                catch (Exception ex)
                {
                    Log.EndPointLog.ErrorException("Unable to read RP1210 vendor: " + apiName, ex);
                }
            }

            return ret;
        }

        private static RP1210VendorInfo ReadRP1210Vendor(string apiName, string iniPath)
        {
            if (!File.Exists(iniPath))
            {
                Log.EndPointLog.Debug("RP1210 vendor file not found: " + iniPath);
                return null;
            }

            var ini = ReadIni(iniPath);
            var vendor = new RP1210VendorInfo(apiName);

            var vendorSection = GetIniSection(ini, "VendorInformation");
            if (vendorSection == null)
            {
                return null;
            }
            SetIndexed(vendor, vendorSection);

            foreach (var id in SplitList(vendor.Devices))
            {
                var section = GetIniSection(ini, "DeviceInformation" + id);
                if (section != null)
                {
                    var device = new RP1210VendorInfo.DeviceInfo();
                    SetIndexed(device, section);
                    vendor.SupportedDevices.Add(device);
                }
            }

            foreach (var id in SplitList(vendor.Protocols))
            {
                var section = GetIniSection(ini, "ProtocolInformation" + id);
                if (section != null)
                {
                    var protocol = new RP1210VendorInfo.ProtocolInfo();
                    SetIndexed(protocol, section);
                    vendor.SupportedProtocols.Add(protocol);
                }
            }

            return vendor;
        }

        /// <summary>
        /// Copies INI keys into the properties of the same name; keys with no such property are skipped.
        /// </summary>
        private static void SetIndexed(IndexableProperty target, IDictionary<string, string> values)
        {
            foreach (var kvp in values)
            {
                try
                {
                    target[kvp.Key] = kvp.Value;
                }
                catch (Exception)
                {
                    // not a property of this record
                }
            }
        }

        private static IEnumerable<string> SplitList(string list)
        {
            if (string.IsNullOrEmpty(list))
            {
                return Enumerable.Empty<string>();
            }
            return list.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);
        }

        private static IDictionary<string, string> GetIniSection(IDictionary<string, IDictionary<string, string>> ini, string section)
        {
            IDictionary<string, string> values;
            return ini.TryGetValue(section, out values) ? values : null;
        }

        private static string GetIniValue(IDictionary<string, IDictionary<string, string>> ini, string section, string key)
        {
            var values = GetIniSection(ini, section);
            string value;
            return values != null && values.TryGetValue(key, out value) ? value : null;
        }

        /// <summary>
        /// Reads an INI file into its sections; section names match in any case, key names keep theirs.
        /// </summary>
        private static IDictionary<string, IDictionary<string, string>> ReadIni(string path)
        {
            var ini = new Dictionary<string, IDictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            IDictionary<string, string> current = null;

            foreach (var rawLine in File.ReadAllLines(path))
            {
                var line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#"))
                {
                    continue;
                }

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    var name = line.Substring(1, line.Length - 2).Trim();
                    if (!ini.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        ini.Add(name, current);
                    }
                    continue;
                }

                int eq = line.IndexOf('=');
                if (eq > 0 && current != null)
                {
                    current[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }

            return ini;
        }

        #endregion
    }
}
