/*
 * Holds one adapter vendor's descriptive text fields together with lists of device and protocol
 * records, and each record type is its own IndexableProperty. All three types report property-name
 * case sensitivity by reading the same setting from the running application's configuration on
 * every access. Changing that setting therefore changes all of them at once, and none of them can
 * be set individually. The constructor fixes the implementation name and creates empty lists for
 * callers to fill.
 */
using PRIVIVAN.AlbeRix.Helpers;
using NLog;
using System;
using System.Collections.Generic;

namespace PRIVIVAN.AlbeRix.EndPoints.RP1210
{
    public class RP1210VendorInfo : IndexableProperty
    {
        #region IndexableClass Properties
        public override bool PropertiesCaseSensitive
        {
            get
            {
                // The value is read live rather than cached, so a configuration change takes
                // effect on the next access.
                return Application.App.Instance.Configuration.Rp1210IniIsCaseSensitive;
            }
            set
            {
                // Assigning always throws, and the getter has no backing field that could hold an
                // assigned value.
                throw new NotSupportedException("Use RP1210IniIsCaseSensitive in the current IConfig to modify this property.");
            }
        }
        #endregion

        #region Properties


        /// <summary>
        /// Gets and sets the Implementation DLL name.
        /// </summary>
        public string ApiImplementationName { get; private set; }
        /// <summary>
        /// With a private setter and creation in the constructor, this list exists from
        /// construction on; callers add entries to it rather than replace it.
        /// </summary>
        public IList<DeviceInfo> SupportedDevices { get; private set; }
        public IList<ProtocolInfo> SupportedProtocols { get; private set; }
        

        /// <summary>
        /// Gets and sets the Supported rp1210_protocols.
        /// </summary>
        public string Protocols { get; set; }

        /// <summary>
        /// gets and sets the list of Device_IDs that are supported by Vendor.
        /// </summary>
        public string Devices { get; set; }

        public string TimestampWeight { get; set; }

        public string ErrorString { get; set; }

        public string MessageString { get; set; }

        public string Fax { get; set; }

        public string Telephone { get; set; }

        public string Postal { get; set; }

        public string Country { get; set; }

        public string State { get; set; }

        public string City { get; set; }


        public string Address2 { get; set; }


        public string Address1 { get; set; }

        public string Name { get; set; }
        #endregion

        /// <summary>
        /// The name is stored as given; null or empty values are not rejected.
        /// </summary>
        public RP1210VendorInfo(string apiImplementationName)
        {
            this.ApiImplementationName = apiImplementationName;
            SupportedDevices = new List<DeviceInfo>();
            SupportedProtocols = new List<ProtocolInfo>();
        }

        /// <summary>
        /// The getter below matches the outer class's, so device records always agree with their
        /// vendor on case sensitivity.
        /// </summary>
        public class DeviceInfo:IndexableProperty
        {
            #region IndexableClass Properties
            public override bool PropertiesCaseSensitive
            {
                get
                {
                    return Application.App.Instance.Configuration.Rp1210IniIsCaseSensitive;
                }
                set
                {
                    throw new NotSupportedException("Use RP1210IniIsCaseSensitive in the current " +
                        "IConfig to modify this property.");
                }
            }
            #endregion

            public string DeviceID { get; set; }
            public string DeviceName { get; set; }
            public string DeviceDescription { get; set; }
            public string DeviceParams { get; set; }
        }

        public class ProtocolInfo:IndexableProperty
        {
            #region IndexableClass Properties
            public override bool PropertiesCaseSensitive
            {
                get
                {
                    return Application.App.Instance.Configuration.Rp1210IniIsCaseSensitive;
                }
                set
                {
                    throw new NotSupportedException("Use RP1210IniIsCaseSensitive in the current " +
                        "IConfig to modify this property.");
                }
            }
            #endregion
            /// <summary>
            /// This is raw text, separate from the outer SupportedDevices list, and nothing here
            /// links the two.
            /// </summary>
            public string Devices { get; set; }
            public string ProtocolParams { get; set; }
            public string ProtocolString { get; set; }
            public string ProtocolDescription { get; set; }
            public string ProtocolSpeed { get; set; }
        }
    }
}
