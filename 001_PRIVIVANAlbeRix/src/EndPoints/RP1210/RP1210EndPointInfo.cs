//-------------------------------------------------------------------
// <summary>
//  Information about the end point, in RP1210 format
// </summary>
//-------------------------------------------------------------------

namespace PRIVIVAN.AlbeRix.EndPoints.RP1210
{
   using System;
   using PRIVIVAN.AlbeRix.API.RP1210;
   using PRIVIVAN.AlbeRix.Base;
   using PRIVIVAN.AlbeRix.EndPoints;

   /// <summary>
   /// Used to hold infomation about the RP1210 connection.
   /// </summary>
   public class RP1210EndPointInfo : IEndPointInfo, ICloneable
   {
      [AlbeRixName("ConnectionString")]
      public string ConnectionString { get; set; }

      [AlbeRixName("Description")]
      public string Description { get; set; }

      /// <summary>
      /// Fixed for every instance, so this info always selects RP1210EndPoint whatever its
      /// contents.
      /// </summary>
      public Type EndPointType { get { return typeof(RP1210EndPoint); } }

      /// <summary>
      /// The converter attribute names ProtocolFromString below, which turns the text into this
      /// enum value and throws on any name it does not list.
      /// </summary>
      [AlbeRixName("Protocol")]
      [AlbeRixValueConverter("ProtocolFromString")]
      public RP1210API.Protocol Protocol { get; set; }

      /// <summary>
      /// RP1210EndPoint.Connect appends this as ":Baud=&lt;value&gt;" to the protocol string; null
      /// or empty adds no suffix, and a "Baud" parameter in the endpoint configuration replaces it.
      /// </summary>
      public string ProtocolSpeed { get; set; }

      public RP1210VendorInfo Vendor { get; set; }

      public RP1210VendorInfo.DeviceInfo Device { get; set; }

      /// <summary>
      /// Connect passes 0 as the last ClientConnect argument when this is true and 1 when it is
      /// false.
      /// </summary>
      public bool HardwareHandlesTransport { get; set; }

      /// <summary>
      /// Initializes a new instance of the RP1210EndPointInfo class with defatult parameters.
      /// </summary>
      public RP1210EndPointInfo()
      {
      }

      /// <summary>
      /// MemberwiseClone copies strings, Protocol and the flag, but would leave Device and Vendor
      /// shared with the source, so both are rebuilt below and edits to the clone's fields do not
      /// reach the original.
      /// </summary>
      public object Clone()
      {
         var newOne = (RP1210EndPointInfo)this.MemberwiseClone();

         // A null Device stays null in the clone, as MemberwiseClone already copied the null.
         if (this.Device != null)
         {
            newOne.Device = new RP1210VendorInfo.DeviceInfo();
            newOne.Device.DeviceDescription = this.Device.DeviceDescription;
            newOne.Device.DeviceID = this.Device.DeviceID;
            newOne.Device.DeviceName = this.Device.DeviceName;
            newOne.Device.DeviceParams = this.Device.DeviceParams;
         }

         if (this.Vendor != null)
         {
            // The constructor takes ApiImplementationName, which Connect later uses to create the
            // RP1210API wrapper; the remaining vendor fields are assigned one by one.
            newOne.Vendor = new RP1210VendorInfo(this.Vendor.ApiImplementationName);
            newOne.Vendor.Address1 = this.Vendor.Address1;
            newOne.Vendor.Address2 = this.Vendor.Address2;
            newOne.Vendor.City = this.Vendor.City;
            newOne.Vendor.Country = this.Vendor.Country;
            newOne.Vendor.Devices = this.Vendor.Devices;
            newOne.Vendor.ErrorString = this.Vendor.ErrorString;
            newOne.Vendor.Fax = this.Vendor.Fax;
            newOne.Vendor.MessageString = this.Vendor.MessageString;
            newOne.Vendor.Name = this.Vendor.Name;
            newOne.Vendor.Postal = this.Vendor.Postal;
            newOne.Vendor.Protocols = this.Vendor.Protocols;
            newOne.Vendor.State = this.Vendor.State;
            newOne.Vendor.Telephone = this.Vendor.Telephone;
            newOne.Vendor.TimestampWeight = this.Vendor.TimestampWeight;

            // Each supported device becomes a new DeviceInfo appended to the clone's list, in the
            // source order.
            foreach (var devInfo in this.Vendor.SupportedDevices)
            {
               var newDevInfo = new RP1210VendorInfo.DeviceInfo();
               newDevInfo.DeviceDescription = devInfo.DeviceDescription;
               newDevInfo.DeviceID = devInfo.DeviceID;
               newDevInfo.DeviceName = devInfo.DeviceName;
               newDevInfo.DeviceParams = devInfo.DeviceParams;

               newOne.Vendor.SupportedDevices.Add(newDevInfo);
            }

            // Supported protocols are copied entry by entry in the same way, so the clone's list
            // holds its own ProtocolInfo objects.
            foreach (var protoInfo in this.Vendor.SupportedProtocols)
            {
               var newProtoInfo = new RP1210VendorInfo.ProtocolInfo();
               newProtoInfo.Devices = protoInfo.Devices;
               newProtoInfo.ProtocolDescription = protoInfo.ProtocolDescription;
               newProtoInfo.ProtocolParams = protoInfo.ProtocolParams;
               newProtoInfo.ProtocolString = protoInfo.ProtocolString;
               newProtoInfo.ProtocolSpeed = protoInfo.ProtocolSpeed;

               newOne.Vendor.SupportedProtocols.Add(newProtoInfo);
            }
         }

         return newOne;
      }

      /// <summary>
      /// Matches by exact, case-sensitive equality: "J1939" gives J1939, while "j1939", an empty
      /// string or null falls through every branch to the exception.
      /// </summary>
      public static RP1210API.Protocol ProtocolFromString(string protocolString)
      {
         if (protocolString == "CAN")
         {
            return RP1210API.Protocol.CAN;
         }
         else if (protocolString == "J2284")
         {
            return RP1210API.Protocol.J2284;
         }
         else if (protocolString == "J1939")
         {
            return RP1210API.Protocol.J1939;
         }
         else if (protocolString == "ISO15765")
         {
             return RP1210API.Protocol.ISO15765;
         }
         else if (protocolString == "J1708")
         {
            return RP1210API.Protocol.J1708;
         }
         else if (protocolString == "PLC")
         {
            return RP1210API.Protocol.PLC;
         }
         else if (protocolString == "J1850_104k")
         {
            return RP1210API.Protocol.J1850_104k;
         }
         else if (protocolString == "J1850_416k")
         {
            return RP1210API.Protocol.J1850_416k;
         }
         else if (protocolString == "ISO9141")
         {
            return RP1210API.Protocol.ISO9141;
         }
         else if (protocolString == "KWP2000")
         {
            return RP1210API.Protocol.KWP2000;
         }
         else
         {
            // The message carries the rejected text so a bad configuration value can be found in
            // the log.
            throw new ArgumentException(string.Format("Request to convert unknown RP1210 protocol string {0}.", protocolString));
         }
      }
   }
}
