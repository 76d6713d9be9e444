/*
 * Holds fixed data item and data packet descriptor tables for two ECUs, selected by ecuId 0
 * (CTIS_ID) or 1 (BUS_ID), and serves lookups from them. The static constructor runs once before
 * first use and indexes each ECU's item list by Id and by Tag, and its packet list by Id, into
 * separate dictionaries. The getters pick a dictionary or list by ecuId and throw for any other
 * id. Each data item names a packet of the same ECU through PacketId and carries its parse and
 * conversion expressions as text.
 */
using PRIVIVAN.AlbeRix.Data.AppDatabase;
using System;
using System.Collections.Generic;

namespace PRIVIVAN.SeldeNo.Data
{
    /// <summary>
    /// Static, so every caller in the process shares the same tables; only the static constructor
    /// writes to them.
    /// </summary>
    static class DataItemDb
    {

        /// <summary>
        /// ECU ids accepted by every getter. BUS_ID is derived as CTIS_ID+1, so they are 0 and 1,
        /// and changing CTIS_ID shifts both. The items' ControllerId values (0 for CTIS, 1 for bus)
        /// match these ids.
        /// </summary>
        private const int CTIS_ID = 0;
        private const int BUS_ID = CTIS_ID+1;

        //The lookup dictionaries that return a data item for a given id or tag for each ECU.
        private static Dictionary<int, DataItemDescriptor> _ctisDataItemIdLookup;
        private static Dictionary<string, DataItemDescriptor> _ctisDataItemNameLookup;
        /// <summary>
        /// Kept apart from the CTIS dictionaries so that the same tag can exist once per ECU, as
        /// VBAT and ENGRPM do. Within one ECU, a repeated tag makes the static constructor fail.
        /// </summary>
        private static Dictionary<int, DataItemDescriptor> _busDataItemIdLookup;
        private static Dictionary<string, DataItemDescriptor> _busDataItemNameLookup;

        //The lookup dictionary that returns a data packet for a given id for a given ECU.
        private static Dictionary<int, DataPacketDescriptor> _ctisDataPacketIdLookup;
        private static Dictionary<int, DataPacketDescriptor> _busDataPacketIdLookup;

        //The list of data items for each ECU.
        private static List<DataItemDescriptor> _ctisDataItems = new List<DataItemDescriptor>()
            {
                new DataItemDescriptor()
{Id=1,Tag="VBAT",Name="Battery Voltage",Description="Battery Voltage.",ParseExpression="return data[3]",ConversionExpression="return data * 0.2",PacketId=1,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=32,ErrorValue=254,NotAvailableValue=255,ControllerId=0},
new DataItemDescriptor()
{Id=2,Tag="ENGRPM",Name="Engine RPM",Description="Engine RPM.",ParseExpression="return data[6]",ConversionExpression="return data * 20.0 * 0.001",PacketId=1,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=10,ErrorValue=254,NotAvailableValue=255,ControllerId=0},
new DataItemDescriptor()
{Id=3,Tag="SUPPRES",Name="Supply Pressure",Description="Supply Pressure.",ParseExpression="return data[5]",ConversionExpression="return data",PacketId=2,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=260,ErrorValue=254,NotAvailableValue=255,ControllerId=0},
new DataItemDescriptor()
{Id=4,Tag="CHXPSI_1",Name="Ch1 Pressure",Description="CTIS Channel 1 Pressure.",ParseExpression="return (data[0] | (data[1] << 8))",ConversionExpression="return data * 0.10f",PacketId=3,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=0},
new DataItemDescriptor()
{Id=5,Tag="CHXPSI_2",Name="Ch2 Pressure",Description="CTIS Channel 2 Pressure.",ParseExpression="return (data[2] | (data[3] << 8))",ConversionExpression="return data * 0.10f",PacketId=3,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=0},
new DataItemDescriptor()
{Id=6,Tag="CHXPSI_3",Name="Ch3 Pressure",Description="CTIS Channel 3 Pressure.",ParseExpression="return (data[4] | (data[5] << 8))",ConversionExpression="return data * 0.10f",PacketId=3,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=0},
new DataItemDescriptor()
{Id=7,Tag="CHXPSI_4",Name="Ch4 Pressure",Description="CTIS Channel 4 Pressure.",ParseExpression="return (data[6] | (data[7] << 8))",ConversionExpression="return data * 0.10f",PacketId=3,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=0}

        
            };
        /// <summary>
        /// The CTIS items above scale single bytes: a battery raw value of 60 gives 60 * 0.2 =
        /// 12.0, and an engine RPM raw value of 100 gives 100 * 20.0 * 0.001 = 2.0. The channel
        /// pressures are 16-bit little-endian values times 0.10. In these CTIS packets, and in
        /// every bus packet except 9, Message ends with the two IdFilter bytes reversed and then
        /// 0x00. For example, IdFilter "0xFF 0x03" pairs with "... 0x03 0xFF 0x00".
        /// </summary>
        private static List<DataPacketDescriptor> _ctisDataPackets = new List<DataPacketDescriptor>()
            {
                new DataPacketDescriptor()
            {
                // Id is the key that CTIS items use in PacketId: items 1 and 2 read packet 1, item
                // 3 reads packet 2, and items 4 to 7 read packet 3.
                Id=1,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x01",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x01 0xFF 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=2,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x00",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x00 0xFF 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=3,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x03",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x03 0xFF 0x00",
                Tag=""
            }

            };
        /// <summary>
        /// Bus items, Ids 8 to 24, continue the CTIS numbering even though lookups are per ECU. In
        /// ParseExpression, data is the packet's bytes; in ConversionExpression, it is the parsed
        /// number. Bag pressure bytes 0xE8 0x03 parse to 1000 and convert to 100.0. Height bytes
        /// 0xE8 0x80 parse to 33000 and convert to 3300 - 3200 = 100. ControllerKeys (BUS_FRONT,
        /// BUS_REAR, BUS_CENTER, GLOBAL or unset) decides which SeldelioController gets an item
        /// from GetDataItems.
        /// </summary>
        private static List<DataItemDescriptor> _busDataItems = new List<DataItemDescriptor>()
            {
                new DataItemDescriptor()
{Id=8,Tag="VBAT",Name="Battery Voltage",Description="Battery Voltage.",ParseExpression="return data[3]",ConversionExpression="return data * 0.2",PacketId=4,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=32,ErrorValue=254,NotAvailableValue=255,ControllerId=1},
new DataItemDescriptor()
{Id=9,Tag="ENGRPM",Name="Engine RPM",Description="Engine RPM.",ParseExpression="return data[5]",ConversionExpression="return data * 20 * 0.001",PacketId=4,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=10,ErrorValue=254,NotAvailableValue=255,ControllerId=1},
new DataItemDescriptor()
{Id=10,Tag="VSPEED",Name="Vehicle Speed",Description="Vehicle Speed.",ParseExpression="return data[4]",ConversionExpression="return data * 0.50",PacketId=4,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=100,ErrorValue=254,NotAvailableValue=255,ControllerId=1},
new DataItemDescriptor()
{Id=11,Tag="SUPPLYPRESS",Name="Supply Pressure",Description="Supply Pressure.",ParseExpression="return data[5]",ConversionExpression="return data * 8 * 0.145038",PacketId=10,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=140,ErrorValue=254,NotAvailableValue=255,ControllerId=1},
new DataItemDescriptor()
{Id=12,Tag="CHXBAGPRESS_FL",Name="LeftBagPressure",Description="Front Left Bag Pressure.",ParseExpression="return ((data[1] << 8) | data[0])",ConversionExpression="return data * 0.10",PacketId=5,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_FRONT"},
new DataItemDescriptor()
{Id=13,Tag="CHXBAGPRESS_FR",Name="RightBagPressure",Description="Front Right Bag Pressure.",ParseExpression="return ((data[3] << 8) | data[2])",ConversionExpression="return data * 0.10",PacketId=5,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_FRONT"},
new DataItemDescriptor()
{Id=14,Tag="CHXBAGPRESS_RL",Name="LeftBagPressure",Description="Rear Left Bag Pressure.",ParseExpression="return ((data[5] << 8) | data[4])",ConversionExpression="return data * 0.10",PacketId=5,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_REAR"},
new DataItemDescriptor()
{Id=15,Tag="CHXBAGPRESS_RR",Name="RightBagPressure",Description="Rear Right Bag Pressure.",ParseExpression="return ((data[7] << 8) | data[6])",ConversionExpression="return data * 0.10",PacketId=5,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_REAR"},
new DataItemDescriptor()
{Id=16,Tag="CHXBAGPRESS_CL",Name="LeftBagPressure",Description="Center Left Bag Pressure.",ParseExpression="return ((data[1] << 8) | data[0])",ConversionExpression="return data * 0.10",PacketId=6,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_CENTER"},
new DataItemDescriptor()
{Id=17,Tag="CHXBAGPRESS_CR",Name="RightBagPressure",Description="Center Right Bag Pressure.",ParseExpression="return ((data[3] << 8) | data[2])",ConversionExpression="return data * 0.10",PacketId=6,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=200,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_CENTER"},
new DataItemDescriptor()
{Id=18,Tag="CHXHEIGHT_FL",Name="LeftHeight",Description="Front Left Height.",ParseExpression="return ((data[1] << 8) | data[0])",ConversionExpression="return (data * 0.10) - 3200",PacketId=7,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_FRONT"},
new DataItemDescriptor()
{Id=19,Tag="CHXHEIGHT_FR",Name="RightHeight",Description="Front Right Height.",ParseExpression="return ((data[3] << 8) | data[2])",ConversionExpression="return (data * 0.10) - 3200",PacketId=7,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_FRONT"},
new DataItemDescriptor()
{Id=20,Tag="CHXHEIGHT_RL",Name="LeftHeight",Description="Rear Left Height.",ParseExpression="return ((data[5] << 8) | data[4])",ConversionExpression="return (data * 0.10) - 3200",PacketId=7,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_REAR"},
new DataItemDescriptor()
{Id=21,Tag="CHXHEIGHT_RR",Name="RightHeight",Description="Rear Right Height.",ParseExpression="return ((data[7] << 8) | data[6])",ConversionExpression="return (data * 0.10) - 3200",PacketId=7,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_REAR"},
new DataItemDescriptor()
{Id=22,Tag="CHXHEIGHT_CL",Name="LeftHeight",Description="Center Left Height.",ParseExpression="return ((data[1] << 8) | data[0])",ConversionExpression="return (data * 0.10) - 3200",PacketId=8,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_CENTER"},
new DataItemDescriptor()
{Id=23,Tag="CHXHEIGHT_CR",Name="RightHeight",Description="Center Right Height.",ParseExpression="return ((data[3] << 8) | data[2])",ConversionExpression="return (data * 0.10) - 3200",PacketId=8,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=150,ErrorValue=65278,NotAvailableValue=65535,ControllerId=1,ControllerKeys="BUS_CENTER"},
new DataItemDescriptor()
{Id=24,Tag="DOORSTATE",Name="Door State",Description="Door State.",ParseExpression="return data[0] & 0x0F",ConversionExpression="return data",PacketId=9,DefaultUnit="",FormatString="",Interval=100,EnumId=0,UnitAbbreviate=false,MinValue=0,MaxValue=5,ErrorValue=14,NotAvailableValue=15,ControllerId=1,ControllerKeys="GLOBAL"}

            };
        /// <summary>
        /// Bus packets 4 to 10. Packet 4 feeds battery, RPM and speed (items 8 to 10); 5 feeds the
        /// front and rear bag pressures; 6 the center ones; 7 and 8 the heights; 9 the door state;
        /// and 10 the supply pressure. Packet 9 alone has an empty Message and a three-byte
        /// IdFilter.
        /// </summary>
        private static List<DataPacketDescriptor> _busDataPackets = new List<DataPacketDescriptor>()
            {
                new DataPacketDescriptor()
            {
                // DataOffset, Filter, IdFilterOffset and Tag are the same (0, empty, 1, empty) in
                // every packet of both lists. Only Id, IdFilter and Message differ.
                Id=4,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x08",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x08 0xFF 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=5,
                DataOffset=0,
                Filter="",
                IdFilter="0xFE 0x58",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x58 0xFE 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=6,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x06",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x06 0xFF 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=7,
                DataOffset=0,
                Filter="",
                IdFilter="0xFE 0x59",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x59 0xFE 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=8,
                DataOffset=0,
                Filter="",
                IdFilter="0xFF 0x05",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0x05 0xFF 0x00",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=9,
                DataOffset=0,
                Filter="",
                IdFilter="0xFE 0x4E 0x21",
                IdFilterOffset=1,
                Message="",
                Tag=""
            },
        new DataPacketDescriptor()
            {
                Id=10,
                DataOffset=0,
                Filter="",
                IdFilter="0xFE 0xAE",
                IdFilterOffset=1,
                Message="0x18 0xEA {SA} 0xF9 0xAE 0xFE 0x00",
                Tag=""
            }

            };

        //Static constructor initializer.
        static DataItemDb()
        {
            //DataItem Dictionaries.
            _ctisDataItemIdLookup = new Dictionary<int, DataItemDescriptor>();
            _ctisDataItemNameLookup = new Dictionary<string, DataItemDescriptor>();

            //DataItem Dictionaries.
            foreach (var v in _ctisDataItems)
            {
                // Dictionary.Add throws ArgumentException on a duplicate key. A repeated Id here
                // therefore makes this static constructor fail, and every later use of DataItemDb
                // then throws TypeInitializationException.
                _ctisDataItemIdLookup.Add(v.Id, v);

                // Tag is the key for the by-name getter. A duplicate or null Tag also throws here.
                _ctisDataItemNameLookup.Add(v.Tag, v);
            }

            //DataItem Dictionaries.
            _busDataItemIdLookup = new Dictionary<int, DataItemDescriptor>();
            _busDataItemNameLookup = new Dictionary<string, DataItemDescriptor>();

            //DataItem Dictionaries.
            foreach (var v in _busDataItems)
            {
                // The same rule applies to the bus list: Ids 8 to 24 and their Tags must each be
                // unique within it.
                _busDataItemIdLookup.Add(v.Id, v);

                _busDataItemNameLookup.Add(v.Tag, v);
            }

            //DataPackets
            _ctisDataPacketIdLookup = new Dictionary<int, DataPacketDescriptor>();
            foreach (var v in _ctisDataPackets)
            {
                // Packet Ids need only be unique within one list, because CTIS and bus packets go
                // into separate dictionaries.
                _ctisDataPacketIdLookup.Add(v.Id, v);
            }
            _busDataPacketIdLookup = new Dictionary<int, DataPacketDescriptor>();
            foreach (var v in _busDataPackets)
            {
                _busDataPacketIdLookup.Add(v.Id, v);
            }

          }

        // Data access methods.

        public static DataItemDescriptor GetDataItemDescriptor(long ecuId, string dataItemTagName)
        {
            // An unknown tag throws KeyNotFoundException from the indexer, and a null tag throws
            // ArgumentNullException. For example, (1, "VBAT") returns item 8, while (0, "VBAT")
            // returns item 1.
            if (ecuId == CTIS_ID) return _ctisDataItemNameLookup[dataItemTagName];
            if (ecuId == BUS_ID) return _busDataItemNameLookup[dataItemTagName];

            // Any ecuId other than 0 or 1 ends here with a plain Exception that carries no
            // message.
            throw new Exception();
        }

        public static DataItemDescriptor GetDataItemDescriptor(long ecuId, int dataItemId)
        {
            // Id lookup is per ECU: (1, 3) throws KeyNotFoundException because item 3 exists only
            // in the CTIS table.
            if (ecuId == CTIS_ID) return _ctisDataItemIdLookup[dataItemId];
            if (ecuId == BUS_ID) return _busDataItemIdLookup[dataItemId];

            throw new Exception();
        }

        public static List<DataItemDescriptor> GetAllDataItems(long ecuId)
        {
            List<DataItemDescriptor> res = new List<DataItemDescriptor>();

            List < DataItemDescriptor > source;
            if (ecuId == CTIS_ID) source = _ctisDataItems;
            else if (ecuId == BUS_ID) source = _busDataItems;
            else throw new Exception();

            // Copies the chosen list into a new one, in declaration order, so callers can add,
            // remove or reorder entries without changing the static table.
            foreach (var v in source)
            {
                res.Add(v);
            }
            return res;
        }

        public static DataPacketDescriptor GetDataPacketDescriptor(long ecuId, int packetId)
        {
            // Unlike the item getters, this returns what Clone() gives for the stored packet, cast
            // back to DataPacketDescriptor, rather than the table entry itself. An unknown packet
            // id throws KeyNotFoundException.
            if (ecuId == CTIS_ID) return (DataPacketDescriptor)_ctisDataPacketIdLookup[packetId].Clone();
            if (ecuId == BUS_ID) return (DataPacketDescriptor)_busDataPacketIdLookup[packetId].Clone();

            throw new Exception();
        }


    }
}
