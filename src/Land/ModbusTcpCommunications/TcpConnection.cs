using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Land.ModbusTcpCommunications{
    internal class TcpConnection : IDisposable{ 

        #region *** events ***

        /// <summary>
        /// The TcpConnection event is fired to notify the listener that an asynchronous operation has
        /// completed.
        /// </summary>
        internal event EventHandler<DeviceEventArgs> DeviceEvent; 
        
        #endregion // *** events ***

        #region *** fields ***

        // asynchronous time in milliseconds 
        private uint asynchronousTimeout = 1800;
        // buffers for the asynchronous socket operations
        private byte[] readBuffer = new byte[1024];
        private byte[] writeBuffer = new byte[1024];
        private readonly int mbapHeaderSize = 7;
        private bool alreadyDisposed = false;

        // the Modbus/TCP server
        private IPAddress address;
        // the port the Modbus/TCP will be listening on (usually port 502)
        private int port;
        // Modbus/TCP client
        private TcpClient client;
        // the stream from the Modbus/TCP client to the server
        private NetworkStream stream;
        // a synchronisation object for sync ops.
        private object syncObj = new object();
        // transaction identifier for the Modbus/TCP messages
        private ushort transactionId;
        // async connection in progress
        private volatile bool inProgress = false;
        private Timer timeoutTimer;
        
        #endregion // *** fields ***

        #region *** constructors ***

        internal TcpConnection(IPAddress address, int port)
        {
            this.address = address;
            this.port = port;
        } 
        
        #endregion // *** constructors ***

        #region *** properties ***

        internal IPAddress Address
        {
            get { return address; }
        }
        internal int Port
        {
            get { return port; }
        }
        internal bool IsConnected
        {
            get { return client != null ? client.Client != null ? client.Connected : false : false; }
        }
        internal uint AsynchronousTimeout
        {
            get { return asynchronousTimeout; }
            set 
            { 
                asynchronousTimeout = value;
                if (client != null)
                {
                    client.SendTimeout = (int)asynchronousTimeout;
                    client.ReceiveTimeout = (int)asynchronousTimeout;
                }
            }
        }
        internal bool InProgress
        {
            get { return inProgress; }
        }
        // the length of the reply in readBuffer, from its MBAP header's length field (unit
        // identifier and PDU)
        private int ReplyLength
        {
            get { return mbapHeaderSize - 1 + (readBuffer[4] << 8 | readBuffer[5]); }
        }

        #endregion // *** properties ***

        #region *** methods ***

        internal bool Connect() 
        { 
            lock (syncObj) 
            {
                client = new TcpClient()
                {
                    NoDelay = true,
                    SendBufferSize = 1024,
                    ReceiveBufferSize = 1024,
                    SendTimeout = (int)asynchronousTimeout,
                    ReceiveTimeout = (int)asynchronousTimeout,
                };
                try 
                {
                    client.Connect(address, port);
                    stream = client.GetStream();
                }
                catch 
                {
                    if (stream != null) stream.Close();
                    if (client != null) client.Close();
                    return false;
                }
                return true; 
            } 
        }

        internal bool BeginConnect()
        {
            lock (syncObj)
            {
                client = new TcpClient()
                {
                    NoDelay = true,
                    SendBufferSize = 1024,
                    ReceiveBufferSize = 1024,
                    SendTimeout = (int)asynchronousTimeout,
                    ReceiveTimeout = (int)asynchronousTimeout,
                };
                inProgress = true;
                try
                {
                    IAsyncResult result = client.BeginConnect(address, port, ConnectionCallback, null);
                    // wait asynchronousTimeout milliseconds for connection to complete
                    timeoutTimer = new Timer(OnConnectionTimer, result, asynchronousTimeout, Timeout.Infinite);
                }
                catch
                {
                    inProgress = false;
                    return false;
                }
                return true;
            }
        }

        internal void ConnectionCallback(IAsyncResult ar)
        {
            // The connection can complete before BeginConnect has set timeoutTimer; that timer
            // then finds the connect completed and leaves it alone.
            try
            {
                if (timeoutTimer != null) timeoutTimer.Dispose();
                client.EndConnect(ar);
                stream = client.GetStream();
                inProgress = false;
                if (DeviceEvent != null) DeviceEvent(this, new DeviceEventArgs(StatusCode.Success, Operation.Connect));
            }
            catch
            {
                if (client != null)
                {
                    client.Close();
                    client = null;
                }
                if (inProgress)
                {
                    inProgress = false;
                    if (DeviceEvent != null) DeviceEvent(this, new DeviceEventArgs(StatusCode.OperationFailed, Operation.Connect));
                }
            }
        }

        private void OnConnectionTimer(object state)
        {
            timeoutTimer.Dispose();
            IAsyncResult result = state as IAsyncResult;
            // A connection that has completed is left to ConnectionCallback.
            if (result != null && !result.IsCompleted)
            {
                try
                {
                    try
                    {
                        if (client != null)
                        {
                            client.Close();
                            client = null;
                        }
                    }
                    catch { }
                }
                finally
                {
                    inProgress = false;
                    if (DeviceEvent != null) DeviceEvent(this, new DeviceEventArgs(StatusCode.Timeout, Operation.Connect));
                }
            }
        }

        internal bool Disconnect() 
        { 
            lock (syncObj) 
            {
                if (stream != null) stream.Close();
                if (client != null) client.Close(); 
                stream = null;
                client = null;
                return true;
            } 
        }

        internal ModbusResponse ProcessRequest(ModbusRequest request)
        {
            lock (syncObj)
            {
                try
                {
                    int bufferLength = SetupWriteBuffer(request);
                    stream.Write(writeBuffer, 0, bufferLength);

                    // read from the stream: the MBAP header first, then as many bytes as its length
                    // field gives (unit identifier and PDU), so an exception response ends early
                    int totalLength = 0;
                    int expectedLength = mbapHeaderSize;
                    DateTime stopTime = DateTime.Now.AddSeconds(2.5);
                    while (totalLength < expectedLength)
                    {
                        if (stream.DataAvailable)
                        {
                            int numberOfBytesRead = stream.Read(readBuffer, totalLength, expectedLength - totalLength);
                            totalLength += numberOfBytesRead;
                            if (totalLength == mbapHeaderSize)
                                expectedLength = ReplyLength;
                            // a late reply to an earlier request carries another transaction identifier
                            if (totalLength == expectedLength && (readBuffer[0] != writeBuffer[0] || readBuffer[1] != writeBuffer[1]))
                            {
                                totalLength = 0;
                                expectedLength = mbapHeaderSize;
                            }
                        }
                        else
                        {
                            Thread.Sleep(1);
                            if (DateTime.Compare(DateTime.Now, stopTime) > 0) throw new TimeoutException();
                        }
                    }

                    if (totalLength > mbapHeaderSize)
                    {
                        // extract the PDU
                        byte[] pdu = new byte[totalLength - mbapHeaderSize];
                        System.Array.Copy(readBuffer, mbapHeaderSize, pdu, 0, pdu.Length);
                        return new ModbusResponse(request, pdu);
                    }
                    else
                    {
                        return new ModbusResponse(request, 
                                                  new byte[] { (byte)(0x80 + (byte)request.FunctionCode), 4 });
                    }
                }
                catch
                {
                    return new ModbusResponse(request, new byte[] { (byte)(0x80 + (byte)request.FunctionCode), 4 });
                }
            }
        }

        internal DeviceEventArgs BeginProcessRequest(ModbusRequest request)
        {
            int bufferLength = SetupWriteBuffer(request);
            inProgress = true;
            try { stream.BeginWrite(writeBuffer, 0, bufferLength, SentRequestCallback, request); }
            catch
            {
                inProgress = false;
                return new DeviceEventArgs(StatusCode.OperationFailed, request.FunctionCode, request.StartAddress, request.RegisterCount, true);
            }
            return new DeviceEventArgs(StatusCode.Success, request.FunctionCode, request.StartAddress, request.RegisterCount, true);
        }

        private int SetupWriteBuffer(ModbusRequest request)
        {
            byte[] tempBytes;
            
            // set up the MBAP packet
            // add the transaction identifier
            tempBytes = BitConverter.GetBytes(transactionId++);
            writeBuffer[0] = tempBytes[1];
            writeBuffer[1] = tempBytes[0];
            // add the length (which is the size of the PDU + 1)
            tempBytes = BitConverter.GetBytes((ushort)request.RequestSize + 1);
            writeBuffer[4] = tempBytes[1];
            writeBuffer[5] = tempBytes[0];

            // add the PDU
            Array.Copy(request.ToPdu(), 0, writeBuffer, mbapHeaderSize, request.RequestSize); 
            return mbapHeaderSize + request.RequestSize;
        }

        internal void SentRequestCallback(IAsyncResult ar)
        {
            try {
                stream.EndWrite(ar);
                ModbusRequest request = ar.AsyncState as ModbusRequest;
                if (request != null)
                {
                    int expectedLength = mbapHeaderSize + request.ResponseSize;
                    stream.BeginRead(readBuffer, 0, expectedLength, ReceivedResponseCallback, request);
                }
            }
            catch {
                inProgress = false;
                ModbusRequest request = ar.AsyncState as ModbusRequest;
                if (request != null && DeviceEvent != null)
                {
                    DeviceEvent(this, new DeviceEventArgs(StatusCode.OperationFailed, request.FunctionCode, request.StartAddress, request.RegisterCount, true));
                }
            }
        }

        internal void ReceivedResponseCallback(IAsyncResult ar)
        {
            try
            {
                // end the asynchronous read, then read the rest of a reply that came in several
                // segments, up to the length in its MBAP header; a closed connection reads 0 bytes
                int totalLength = stream.EndRead(ar);
                ModbusRequest request = ar.AsyncState as ModbusRequest; 
                int expectedLength = mbapHeaderSize + request.ResponseSize;
                while (totalLength < mbapHeaderSize || totalLength < ReplyLength)
                {
                    int numberOfBytesRead = stream.Read(readBuffer, totalLength, expectedLength - totalLength);
                    if (numberOfBytesRead == 0) throw new System.IO.IOException();
                    totalLength += numberOfBytesRead;
                }
                // extract the PDU
                byte[] pdu = new byte[totalLength - mbapHeaderSize];
                System.Array.Copy(readBuffer, mbapHeaderSize, pdu, 0, pdu.Length);
                ModbusResponse response = new ModbusResponse(request, pdu); 
                inProgress = false;
                // raise an event
                if (DeviceEvent != null)
                {
                    if (response.IsError)
                    {
                        DeviceEvent(this, new DeviceEventArgs(response.ExceptionCode, request.IsRead ? Operation.Read : Operation.Write,
                            request.StartAddress, request.RegisterCount, true));
                    }
                    else if (response.HasData)
                    {
                        DeviceEvent(this, new DeviceEventArgs(StatusCode.Success, request.FunctionCode, request.StartAddress, 
                            request.RegisterCount, true, response.Data.ToArray()));
                    }
                    else
                    {
                        DeviceEvent(this, new DeviceEventArgs(StatusCode.Success, request.FunctionCode, request.StartAddress, 
                            request.RegisterCount, true));
                    }
                }
            }
            catch
            {
                inProgress = false;
                ModbusRequest request = ar.AsyncState as ModbusRequest; 
                if (request != null && DeviceEvent != null)
                {
                    DeviceEvent(this, new DeviceEventArgs(StatusCode.OperationFailed, request.FunctionCode, request.StartAddress, 
                        request.RegisterCount, true));
                }
            }
        }
        
        #endregion // *** methods ***

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if (alreadyDisposed) return;
            if (isDisposing)
            {
                if (stream != null) stream.Close();
                if (client != null) client.Close();
            }
            alreadyDisposed = true;
        }
        #endregion
    }
}
