//-------------------------------------------------------------------
// <summary>
//  The RP1210 protocol uses object oriented RP1210 API to provide a way to easily communicate with 
//  various commercial vehicle electronic devices. This API defines three parts: setup, read, and 
//  transmit. For purposes of this document, the read and receive flags are combined into one 
//  "transport" object.
// </summary>
//-------------------------------------------------------------------

namespace PRIVIVAN.AlbeRix.EndPoints.RP1210
{
   using System;
   using System.IO;
   using System.Text;
   using System.Threading;
   using PRIVIVAN.AlbeRix.API.RP1210;
   using PRIVIVAN.AlbeRix.Base;
   using PRIVIVAN.AlbeRix.ComLinks.RP1210.Commands;
   using PRIVIVAN.AlbeRix.Config;
   using PRIVIVAN.AlbeRix.Helpers;
   using PRIVIVAN.AlbeRix.Logging;

   [AlbeRixName("RP1210 Connection")]
   [EndPoint.ConfigSectionName("EndPoints/RP1210EndPoint")]
   public class RP1210EndPoint : BaseEndPoint
   {
      /// <summary>
      /// Read error code that indicates a state the client recovers from by itself
      /// </summary>
      private const short ClientRecoveryErrorCode = (short)RP1210API.Error.RxQueueFull;

      /// <summary>
      /// Instance of RP1210 API cass
      /// </summary>
      private RP1210API _rp1210;

      /// <summary>
      /// Parameter object params for connecting to RP1210 device   
      /// </summary>
      private RP1210EndPointInfo _connectedEndPointInfo;

      /// <summary>
      /// Thread alive wait event
      /// </summary>
      private AutoResetEvent _readThreadAlive;
      
      /// <summary>
      /// The thread where the messages are read
      /// </summary>
      private Thread _readThread;

      /// <summary>
      /// Client Id
      /// </summary>
      private short _clientId;

      /// <summary>
      /// The weight in microseconds per tick of this device.
      /// </summary>
      private int _timeStampWeight;

      /// <summary>
      /// Initializes RP1210 API connection, readthread and notifies the connected event.
      /// </summary>
      /// <param name="endPointInfo">RP1210 end point info</param>
      public override void Connect(IEndPointInfo endPointInfo)
      {
         this.Disconnect();
         this.PreConnect(endPointInfo);

         this._connectedEndPointInfo = endPointInfo as RP1210EndPointInfo;
         if( _connectedEndPointInfo == null )
         {
            throw new ArgumentException("Invalid IEndPointInfoType. The type for " + typeof(RP1210EndPoint).Name + " must be: " +
                                        typeof(RP1210EndPointInfo).Name + ". Instead got: " + endPointInfo.GetType().Name);
         }

         // File EndpointConfiguration
         string protocolParameters = this.BuildProtocolString(this._connectedEndPointInfo.Protocol.ToString(), this._connectedEndPointInfo.ProtocolSpeed);
         
         // Check if user wants special baud for this endpoint
         EndPointConfig epDefinition = null;
         try
         {
            epDefinition = EndPoint.GetEndPointConfiguration(this.GetType());
         }
         catch (Exception ex)
         {
            Log.AppLog.ErrorException("Unable to find endpoint configuration from type: " + this.GetType().ToString(), ex);
         }

         if (epDefinition != null && epDefinition.Parameters.ContainsKey("Baud"))
         {
            // We have a local configuration parameter of Baud. Use that instead of what the device suggests.
            protocolParameters = this.BuildProtocolString(this._connectedEndPointInfo.Protocol.ToString(), epDefinition.Parameters["Baud"]);
         }

         // Create RP1210 API wrapper
         this._rp1210 = new RP1210API(this._connectedEndPointInfo.Vendor.ApiImplementationName);

         // Connect to device
         short result = this._rp1210.ClientConnect(
             IntPtr.Zero,
             Convert.ToInt16(this._connectedEndPointInfo.ConnectionString),
             protocolParameters,
             0,
             0,
             _connectedEndPointInfo.HardwareHandlesTransport ? (short)0 : (short)1);

         if (result < 0 || result > 127)
         {
            throw new RP1210Exception(this._rp1210, result, string.Format("Failed to connect to rp1210 device: {0} protocol: {1}",
                  this._connectedEndPointInfo.Description, this._connectedEndPointInfo.Protocol.ToString()));
         }

         this._clientId = result;
         this.State = EndPointState.Connected;

         // Grab and cache this. 
         if (!Int32.TryParse(_connectedEndPointInfo.Vendor.TimestampWeight, out _timeStampWeight))
         {
            _timeStampWeight = 0;
         }

         this._readThreadAlive = new AutoResetEvent(false);

         // launch Read Thread
         this._readThread = new Thread(this.ReadThread);
         this._readThread.IsBackground = true;
         this._readThread.Name = "RP1210 Enpoint";
         this._readThread.Start();
         
         this.PostConnect(endPointInfo);
      }

      /// <summary>
      /// Sends disconect on the RP1210 device
      /// Closes connected port and updates device state to disconnected
      /// </summary>
      public override void Disconnect()
      {
         if ( this.State == EndPointState.Connected )
         {
            this.State = EndPointState.Disconnected;

            this._rp1210.ClientDisconnect(this._clientId);

            if ( Thread.CurrentThread != this._readThread )
            {
               this._readThreadAlive.WaitOne(2500);
               if ((this._readThread.IsAlive == true))
               {
                  this._readThread.Abort();
               }
            }

            this.PostDisconnect();
         }
      }

      /// <summary>
      /// Calls send message with default message id.
      /// </summary>
      /// <param name="data"> Data to write to device </param>
      public override void Send(byte[] data)
      {
         this.Send(null, data, 1, 0);
      }

      /// <summary>
      /// Calls send message with default message Id.
      /// </summary>
      /// <param name="data">Data to write to Device</param>
      /// <param name="timeout">Send timeout</param>
      public override void Send(byte[] data, int timeout)
      {
         this.Send(null, data, 1, (uint)timeout);
      }

      /// <summary>
      /// Calls send command to send transmit protocol message with the default transmit message ID.
      /// </summary>
      /// <param name="args">The direction of the transport.</param>
      /// <param name="data">Data to write to device.</param>
      public override void Send(EndPointArgs args, byte[] data)
      {
         this.Send(args, data, 1, 0);
      }

      public override void Send(EndPointArgs args, byte[] data, uint numMessages, uint timeout)
      {
         short nReturn;
         nReturn = this._rp1210.SendMessage(this._clientId, data, (short)data.Length, 0, 0);

         if (nReturn < 0 || nReturn > 127)
         {
            throw new RP1210Exception(this._rp1210, nReturn);
         }
      }

      public override void FlushReceiveBuffers()
      {
         // It seems that there is no way to flush the buffers on the vehicle device...
      }

      public override IEndPointInfo GetEndPointInfo(System.Collections.Generic.IDictionary<string, string> parameters)
      {
         return GetEndPointInfoForType<RP1210EndPointInfo>(parameters);
      }

      public override IEndPointCommandResult SendCommand(IEndPointCommand command)
      {
         Type cmdType = command.GetType();
         IEndPointCommandResult retValue = null;

         if ( cmdType == typeof(RP1210Command))
         {
            var cmd = command as RP1210Command;
            retValue = new RP1210Command.CommandResult(this.SendRP1210Command(cmd.Command, cmd.Data));
         }
         else if ( cmdType == typeof(GetStateCommand))
         {
            retValue = new GetStateCommand.CommandResult(_timeStampWeight);
         }

         return retValue;
      }

      /// <summary>
      /// Sends given RP1210Command with message. 
      /// </summary>
      /// <param name="command">RP1210Command</param>
      /// <param name="message">data that needs to go with command</param>
      /// <param name="length">length of message</param>
      /// <returns>Status of sending command</returns>
      public short SendRP1210Command(RP1210API.Command command, byte [] message, int length)
      {
         short status;
         status = this._rp1210.SendCommand((short)command, this._clientId, message, (short)length);

         Log.AppLog.Trace(string.Format("RP1210SendCommand: Command = {0} Return = {1} Data = {2}", command.ToString(), status, message.ToHexString()));

         if ( status != 0 )
         {
            throw new RP1210Exception(this._rp1210, status);
         }
         
         return status;
      }

      private void SetEchoState(bool setOn)
      {
         short status = this.SendRP1210Command(RP1210API.Command.SetEchoTransmittedMessages, 
            new byte[]{Convert.ToByte(setOn)});

         if ( status != 0 )
         {
            throw new RP1210Exception(this._rp1210, status);
         }
      }

      /// <summary>
      /// Sends the given RP1210Command with message. 
      /// </summary>
      /// <param name="command">RP1210Command</param>
      /// <param name="message">received message byte buffer</param>
      /// <returns>status</returns>
      public short SendRP1210Command(RP1210API.Command command, byte[] message)
      {
         return this.SendRP1210Command(command, message, message.Length);
      }

      /// <summary>
      /// Wraps the data with a prefix to be sent.
      /// </summary>
      /// <param name="data">the data to wrap</param>
      /// <returns>the wrapped data</returns>
      public static byte[] WrapData(byte[] data)
      {
         int type = 0;
         byte[] strm = new byte[data.Length + 6];
         Array.Copy(data, 0, strm, 6, data.Length);
         int length = data.Length + 4;
         strm[0] = (byte)((length & 0xFF00) >> 8);
         strm[1] = (byte)(length & 0x00FF);
         strm[2] = (byte)((type & 0xFF000000) >> 24);
         strm[3] = (byte)((type & 0x00FF0000) >> 16);
         strm[4] = (byte)((type & 0x0000FF00) >> 8);
         strm[5] = (byte)(type & 0x000000FF);
         return strm;
      }

      /// <summary>
      /// Reads RP1210 messages and raises OnDataAvailable event.
      /// </summary>
      private void ReadThread()
      {
         // timestamp, echo byte, J1939 header and the longest message a device's transport delivers (1785 bytes)
         const int ReadBufferMax = 4 + 1 + 6 + 1785;
         var buffer = new byte[ReadBufferMax];
         var eventArgs = new EndPointDataAvailableEventArgs();

         while (this.State == EndPointState.Connected)
         {
            short result = this._rp1210.ReadMessage(this._clientId, buffer, (short)buffer.Length, 1);

            if (result > 0) 
            {
               this.WriteToDataBuffer(new byte[] { (byte)((result & 0xFF00) >> 8), (byte)(result & 0x00FF) });
               this.WriteToDataBuffer(buffer, 0, result);
               ThreadPool.QueueUserWorkItem(delegate
                  {
                     this.OnDataAvailable(this, eventArgs);
                  });
            }
            // Anything less than 0 is a valid error
            else if (result < 0)
            {
               Log.AppLog.Trace(string.Format("RP1210ReadMessage Failed: {{{0}}} {1}", result.ToString(), LookupError(result)));

               if (-1 * result != ClientRecoveryErrorCode)
               {
                  if (this.State != EndPointState.Disconnected)
                  {
                     this.OnDeviceStateChanged(new EndPointStateChangedArgs(this.State, EndPointState.Error, new RP1210Exception(this._rp1210, result)));
                  }
               }
               else
               {
                  // This is an ok user state indication.. ignore this error. 
               }
            }
            else
            {
               // This is just a timeout .. Could put a sleep 0 here, but other threads may go crazy on CAN 
               // Just allow the loop to enter again.
            }
         }

         this._readThreadAlive.Set();
      }

      /// <summary>
      /// This method is used to lookup RP1210 Error messages
      /// </summary>
      /// <param name="errorCode">RP1210 specific error code</param>
      /// <returns>Error message corresponding to the given RP1210 error code</returns>
      private string LookupError(short errorCode)
      {
         StringBuilder errorMessage = new StringBuilder(80);
         this._rp1210.GetErrorMsg(errorCode, errorMessage);
         return errorMessage.ToString();
      }

      /// <summary>
      /// Builds the protocol string used in the connect
      /// </summary>
      /// <param name="protocol"> The protocol being requested </param>
      /// <param name="baudRate"> The protocol baud rate to assign to this device. </param>
      /// <returns> The protocol string </returns>
      private string BuildProtocolString(string protocol, string baudRate)
      {
         StringBuilder tempString = new StringBuilder(protocol);

         if ( !String.IsNullOrEmpty(baudRate) )
         {
            tempString.AppendFormat(":Baud={0}", baudRate);
         }

         return tempString.ToString();
      }
   }
}
