/*
 * Holds the settings SerialEndPoint uses to open a port: port name, baud rate, parity, data bits
 * and stop bits, plus a display description. SerialEndPoint.Connect hands these values to the
 * SerialPort constructor, and DiscoverEndPoints either clones a template once per port name or
 * builds one with the five-argument constructor. The static FromString methods turn configuration
 * text into each typed value, and the converter attributes on the properties name them.
 */
namespace PRIVIVAN.AlbeRix.EndPoints
{
   using System;
   using System.IO.Ports;
   using Base;

   /// <summary>
   /// Defines the property parameters for connecting to a serial port.
   /// </summary>
   public class SerialEndPointInfo : IEndPointInfo, ICloneable
   {
      /// <summary>
      /// Holds the port name that Connect passes as the first SerialPort constructor argument.
      /// </summary>
      private string _connectionString;
      [AlbeRixName("ConnectionString")]
      public string ConnectionString
      {
         get
         {
            return _connectionString;
         }
         set
         {
            _connectionString = value;
         }
      }

      public Type EndPointType { get { return typeof(SerialEndPoint); } }
      
      /// <summary>
      /// Neither constructor sets this and Clone does not copy it, so every clone starts with
      /// false.
      /// </summary>
      public bool HardwareHandlesTransport
      {
         get; set;
      }

      private int _baudRate;
      [AlbeRixName("BaudRate")]
      [AlbeRixValueConverter("BaudRateFromString")]
      public int BaudRate
      {
         get
         {
            return _baudRate;
         }
         set
         {
            _baudRate = value;
         }
      }

      private Parity _parity;
      [AlbeRixName("Parity")]
      [AlbeRixValueConverter("ParityFromString")]
      public Parity Parity
      {
         get
         {
            return _parity;
         }
         set
         {
            _parity = value;
         }
      }

      private int _dataBits;
      [AlbeRixName("DataBits")]
      [AlbeRixValueConverter("DataBitsFromString")]
      public int DataBits
      {
         get
         {
            return _dataBits;
         }
         set
         {
            _dataBits = value;
         }
      }

      private StopBits _stopBits;
      [AlbeRixName("StopBits")]
      [AlbeRixValueConverter("StopBitsFromString")]
      public StopBits StopBits
      {
         get
         {
            return _stopBits;
         }
         set
         {
            _stopBits = value;
         }
      }

      private string _description;
      [AlbeRixName("Description")]
      public string Description
      {
         get
         {
            return _description;
         }
         set
         {
            _description = value;
         }
      }

      /// <summary>
      /// Constructor
      /// </summary>
      public SerialEndPointInfo()
      {
         // These defaults match the values DiscoverEndPoints uses when it is given no template
         // endpoint.
         this.ConnectionString = "";
         this.BaudRate = 115000;
         this.Parity = System.IO.Ports.Parity.None;
         this.DataBits = 8;
         this.StopBits = System.IO.Ports.StopBits.One;
         this.Description = "";
      }

      /// <summary>
      /// Constructor
      /// </summary>
      /// <param name="connectionString"></param>
      /// <param name="baudRate"></param>
      /// <param name="parity"></param>
      /// <param name="dataBits"></param>
      /// <param name="stopBits"></param>
      public SerialEndPointInfo( string connectionString, int baudRate, Parity parity, int dataBits, StopBits stopBits )
      {
         // Writes the fields directly; the description starts as the port name, so a discovered
         // port shows its own name.
         this._connectionString = connectionString;
         this._description = this._connectionString;
         this._baudRate = baudRate;
         this._parity = parity;
         this._dataBits = dataBits;
         this._stopBits = stopBits;
      }

      /// <summary>
      /// Description is left out; for example "COM3" at 9600 gives
      /// "SerialEndPoint{ConnectionString=COM3,BaudRate=9600,Parity=None,DataBits=8,StopBits=One}".
      /// </summary>
      public override string ToString()
      {
         return EndPointType.Name + "{ConnectionString=" + this._connectionString + ",BaudRate=" + this._baudRate.ToString() + ",Parity=" + this._parity.ToString() + ",DataBits=" + this._dataBits.ToString() + ",StopBits=" + this._stopBits.ToString() + "}";
      }

      public object Clone()
      {
         // The default constructor runs first, and the initializer then overwrites all six fields
         // with this instance's values.
         return new SerialEndPointInfo()
         {
            _baudRate = this._baudRate,
            _connectionString = this._connectionString,
            _dataBits = this._dataBits,
            _description = this._description,
            _parity = this._parity,
            _stopBits = this._stopBits
         };
      }
      
      /// <summary>
      /// Convert.ToInt32 turns null into 0, throws FormatException on non-numeric text and
      /// OverflowException beyond int range; "9600" gives 9600, and no check against valid baud
      /// rates happens here.
      /// </summary>
      public static int BaudRateFromString(string value)
      {
         return Convert.ToInt32(value);
      }

      /// <summary>
      /// Only the exact Parity member names match, so "even" or "NONE" throws an ArgumentException
      /// that carries no message.
      /// </summary>
      public static Parity ParityFromString(string value)
      {
         if( value == "Even" )
         {
            return Parity.Even;
         }
         else if (value == "Mark")
         {
            return Parity.Mark;
         }
         else if (value == "None")
         {
            return Parity.None;
         }
         else if (value == "Odd")
         {
            return Parity.Odd;
         }
         else if (value == "Space")
         {
            return Parity.Space;
         }
         else
         {
            throw new ArgumentException();
         }
      }

      /// <summary>
      /// Parses the same way as BaudRateFromString, with no check on the range; SerialPort only
      /// sees the value when Connect uses it.
      /// </summary>
      public static int DataBitsFromString(string value)
      {
         return Convert.ToInt32(value);
      }

      /// <summary>
      /// "1.5" maps to OnePointFive and "2" to Two, but "1.0" or "One" throw, since only these four
      /// exact strings match.
      /// </summary>
      public static StopBits StopBitsFromString(string value)
      {
         if (value == "1")
         {
            return StopBits.One;
         }
         else if (value == "1.5")
         {
            return StopBits.OnePointFive;
         }
         else if (value == "None")
         {
            return StopBits.None;
         }
         else if (value == "2")
         {
            return StopBits.Two;
         }
         else
         {
            throw new ArgumentException();
         }
      }
   }
}
