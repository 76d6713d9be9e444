//-------------------------------------------------------------------
// <summary>
//  This code allows communication through serial port interface. All callbacks are asynchronous in nature.
//  DataReceived event will be triggered by incoming data on serial port interface. Send function writes data
//  through serial port interface. Connect and Disconnect performs their own respective functions
// </summary>
//-------------------------------------------------------------------

namespace PRIVIVAN.AlbeRix.EndPoints
{
   using System;
   using System.Collections.Generic;
   using System.IO.Ports;
   using System.Linq;
   using System.Threading;
   using Base;
   using Config;
   using PRIVIVAN.AlbeRix.Helpers;
   using Logging;

   [AlbeRixName("Serial Port")]
   [AlbeRixStaticInit]
   [EndPoint.ConfigSectionName("endPoints/SerialEndPoint")]
   public class SerialEndPoint : BaseEndPoint
   {
      private SerialPort _serialPort;
      private object _onDataReceivedLock;
      private SerialEndPointInfo _connectedEndPointInfo;
      private Timer _receiveTimer;

      /// <summary>
      /// Registers this end point type for end point discovery.
      /// </summary>
      static SerialEndPoint()
      {
         EndPoint.Discovery += OnDiscovery;
      }

      /// <summary>
      /// The state of the EndPoint
      /// </summary>
      public override EndPointState State
      {
         get
         {
            if (this._serialPort != null && this._serialPort.IsOpen)
            {
               return EndPointState.Connected;
            }
            else
            {
               return EndPointState.Disconnected;
            }
         }

         protected set { }
      }

      /// <summary>
      /// Initializes serial port instance. Opens serial port and attaches data received event handler.
      /// </summary>
      /// <param name="endPointInfo">parameters object containing COM port name, baudRate, parity, data bits and stop bit information</param>
      public override void Connect(IEndPointInfo endPointInfo)
      {
         this.PreConnect(endPointInfo);

         _onDataReceivedLock = new object();

         SerialEndPointInfo serialInfo = endPointInfo as SerialEndPointInfo;
         if (serialInfo == null)
         {
            throw new ArgumentException("Invalid IEndPointInfoType. The type for " + typeof(SerialEndPoint).Name + " must be: " +
                                        typeof(SerialEndPointInfo).Name + ". Instead got: " + endPointInfo.GetType().Name);
         }

         // Configure port parameters
         this._serialPort = new SerialPort(endPointInfo.ConnectionString, serialInfo.BaudRate, serialInfo.Parity, serialInfo.DataBits, serialInfo.StopBits);

         // Open serial port and register for data receive events
         this._serialPort.Open();
         Thread.Sleep(30);
         this._serialPort.BaseStream.Flush();
         this._serialPort.DataReceived += this._serialPort_DataReceived;
         this._serialPort.ErrorReceived += this._serialPort_ErrorReceived;
         // Mono's SerialPort never raises DataReceived: what the port has received also reaches the handler from here
         this._receiveTimer = new Timer(this._serialPort_Poll, this._serialPort, 10, 10);

         _connectedEndPointInfo = serialInfo;

         this.PostConnect(endPointInfo);
      }

      /// <summary>
      /// Disconnect the end point.
      /// </summary>
      public override void Disconnect()
      {
         this.PreDisconnect();

         // a data received call in progress ends first; one that comes after finds the port gone
         lock (_onDataReceivedLock)
         {
            if (this._serialPort.IsOpen)
            {
               this._receiveTimer.Dispose();
               this._serialPort.ReadTimeout = 0;
               this._serialPort.DataReceived -= this._serialPort_DataReceived;
               this._serialPort.ErrorReceived -= this._serialPort_ErrorReceived;
               this._serialPort.Close();
               this._serialPort = null;
            }
         }

         _connectedEndPointInfo = null;

         this.PostDisconnect();
      }

      /// <summary>
      /// Sends data over Serial port.
      /// </summary>
      /// <param name="data">Data that needs to be sent over Serial port</param>
      public override void Send(byte[] data)
      {
         this.Send(data, -1);
      }

      /// <summary>
      /// Sends data over Serial port.
      /// </summary>
      /// <param name="data">Data that needs to be sent over Serial port</param>
      /// <param name="timeout">Send timeout</param>
      public override void Send(byte[] data, int timeout)
      {
         Log.EndPointLog.Log(NLog.LogLevel.Trace, () =>
         {
            return "SerialEndPoint Tx: " + data.ToHexString() + " {timeout=" + timeout.ToString() + "}";
         });

         _serialPort.WriteTimeout = timeout == -1 ? SerialPort.InfiniteTimeout : timeout;
         this._serialPort.Write(data, 0, data.Length);
      }

      public override void Send(EndPointArgs args, byte[] data)
      {
         throw new NotSupportedException();
      }

      public override void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout)
      {
         throw new NotSupportedException();
      }

      public override void FlushReceiveBuffers()
      {
         Log.EndPointLog.Info("SerialEndPoint Flush");
         this._serialPort.DiscardInBuffer();
         this.ClearDataBuffer();
      }

      public override IEndPointInfo GetEndPointInfo(System.Collections.Generic.IDictionary<string, string> parameters)
      {
         return GetEndPointInfoForType<SerialEndPointInfo>(parameters);
      }

      [EndPointFeature("SerialBaudRate")]
      public void SetBaudRate(int rate)
      {
         Log.EndPointLog.Debug("Setting baud rate to " + rate.ToString());

         var endPointInfo = _connectedEndPointInfo;
         endPointInfo.BaudRate = rate;
         this.Disconnect();
         this.Connect(endPointInfo);
      }

      public override IEndPointCommandResult SendCommand(IEndPointCommand command)
      {
         // This endpoint has no commands. 
         return null;
      }

      public static IEndPointInfo QueryEndPointInfo(string connectString, System.Collections.Generic.Dictionary<string, string> args)
      {
         var info = GetEndPointInfoForType<SerialEndPointInfo>(args);
         info.ConnectionString = connectString;
         return info;
      }

      public static IList<IEndPointInfo> DiscoverEndPoints(params object[] discoverParams)
      {
         var retList = new List<IEndPointInfo>();
         IEndPointInfo baseEndpoint = discoverParams[1] as IEndPointInfo;
         foreach( var port in SerialPort.GetPortNames() )
         {
            if (baseEndpoint != null)
            {
               var endpoint = (SerialEndPointInfo)baseEndpoint.Clone();
               endpoint.ConnectionString = port;
               endpoint.Description = "Serial Port (" + port + ")";
               retList.Add(endpoint);
            }
            else
            {
               retList.Add(new SerialEndPointInfo(port, 115000, System.IO.Ports.Parity.None, 8, System.IO.Ports.StopBits.One));
            }
         }
         return retList;
      }

      /// <summary>
      /// Adds the discovered serial ports when discovery is requested for this end point type.
      /// </summary>
      /// <param name="arg">Discovery request</param>
      private static void OnDiscovery(EndPoint.EndPointDiscoveryEventArg arg)
      {
         if (arg.EndPointType == typeof(SerialEndPoint))
         {
            arg.EndPoints.AddRange(DiscoverEndPoints(arg.DiscoverParams));
         }
      }

      /// <summary>
      /// OnDataReceived is raised by incoming data
      /// </summary>
      /// <param name="sender">Reference to port instance</param>
      /// <param name="e">Serial port received event instance</param>
      private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
      {
         // it is possible to receive a bunch of events back to back, so ensure that the read and forwarding of data
         // have been done before responding to subsequent files
         lock (_onDataReceivedLock)
         {
            if (sender != this._serialPort)
            {
               return;
            }

            byte[] data = new byte[this._serialPort.BytesToRead];
            this._serialPort.Read(data, 0, data.Length);

            this.WriteToDataBuffer(data);

            // queue for userwork, so we get away from serial port callback thread
            ThreadPool.QueueUserWorkItem(delegate
                {
                   this.OnDataAvailable(this, new EndPointDataAvailableEventArgs(data));
               }
            );
         }
      }

      /// <summary>
      /// Hands what the port has received to _serialPort_DataReceived, as its event would.
      /// </summary>
      /// <param name="port">The port this timer was started for</param>
      private void _serialPort_Poll(object port)
      {
         lock (_onDataReceivedLock)
         {
            try
            {
               if (port == this._serialPort && this._serialPort.BytesToRead > 0)
               {
                  this._serialPort_DataReceived(port, null);
               }
            }
            catch (Exception e)
            {
               // a read of the port that fails (Disconnect waits for a tick to end: it takes the same lock)
               Log.EndPointLog.Debug("SerialPort poll: " + e.Message);
            }
         }
      }

      /// <summary>
      /// Handles the error condition for any data received.
      /// </summary>
      /// <param name="sender">source of data received event i.e serial port</param>
      /// <param name="e">parameter to serial error received event handler</param>
      private void _serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
      {
         Log.EndPointLog.Error("SerialPort error: " + e.EventType.ToString());
      }
   }
}
