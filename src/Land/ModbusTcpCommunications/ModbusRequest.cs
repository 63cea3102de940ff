using System;
using System.Text;

namespace Land.ModbusTcpCommunications
{
    internal class ModbusRequest
    {
        private FunctionCode functionCode;
        private ushort startAddress;
        private ushort registerCount; 
        private short[] data;

        internal ModbusRequest
           (FunctionCode functionCode, ushort startAddress, ushort registerCount = 1, short[] data = null)
        {
            if (functionCode == FunctionCode.Undefined) 
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), "The function code cannot be undefined."); 
            }
            if (startAddress < 1) 
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), "The start address cannot be less than one."); 
            }
            if (registerCount == 0) 
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), "The number of registers cannot be zero."); 
            }
            if (IsRead && registerCount > MaximumReadRegisters) 
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), 
                     string.Format("The number of registers read in a single operation cannot be greater than {0}.", MaximumReadRegisters)); 
            }
            if (IsWrite && registerCount > MaximumWriteRegisters) 
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), 
                     string.Format("The number of registers written in a single operation cannot be greater than {0}.", MaximumWriteRegisters)); 
            }
            if (IsWrite && (data == null || !(data.Length == registerCount)))
            { 
                throw new DeviceException
                    (new DeviceEventArgs(StatusCode.InvalidParameters, functionCode, startAddress, registerCount), 
                     "The length of the data array doesn't match the number of registers to be written."); 
            }
            this.functionCode = functionCode;
            this.startAddress = startAddress;
            this.registerCount = registerCount;
            this.data = data;
        }

        #region *** properties ***

        internal static ushort MaximumReadRegisters
        {
            get { return 125; }
        }
        internal static ushort MaximumWriteRegisters
        {
            get { return 123; }
        }
        internal FunctionCode FunctionCode
        {
            get { return functionCode; }
        }
        internal ushort StartAddress
        {
            get { return startAddress; }
        }
        internal ushort RegisterCount
        {
            get { return registerCount; }
        }
        private System.Collections.ObjectModel.ReadOnlyCollection<short> Data
        {
            get 
            { 
                return data == null ? 
                    null : new System.Collections.ObjectModel.ReadOnlyCollection<short>(new System.Collections.Generic.List<short>(data)); 
            }
        }
        internal bool IsRead
        {
            get { return functionCode == FunctionCode.ReadHoldingRegisters; }
        }
        internal bool IsWrite
        {
            get { return functionCode == FunctionCode.WriteSingleRegister || functionCode == FunctionCode.WriteMultipleRegisters; }
        }
        internal int RequestSize
        {
            get 
            {
                switch (functionCode)
                {
                    case FunctionCode.ReadHoldingRegisters:
                        return 5; 
                    case FunctionCode.WriteSingleRegister:
                        return 5; 
                    case FunctionCode.WriteMultipleRegisters:
                        return 6 + 2 * registerCount; 
                }
                return 0;
            }
        }
        internal int ResponseSize
        {
            get 
            {
                switch (functionCode)
                {
                    case FunctionCode.ReadHoldingRegisters:
                        return 2 + 2 * registerCount; 
                    case FunctionCode.WriteSingleRegister:
                        return 5; 
                    case FunctionCode.WriteMultipleRegisters:
                        return 5;
                }
                return 0;
            }
        }
        internal int ReceivedDataSize
        {
            get { return IsRead ? (2 * registerCount) : 0; }
        }

        #endregion // *** properties ***

        #region *** methods ***

        internal byte[] ToPdu()
        {
            byte[] pdu = new byte[RequestSize];

            pdu[0] = (byte)functionCode;
            var bytes = BitConverter.GetBytes((ushort)(startAddress - 1));
            pdu[1] = bytes[1];
            pdu[2] = bytes[0];
            switch (functionCode)
            {
                case FunctionCode.ReadHoldingRegisters:
                    bytes = BitConverter.GetBytes(registerCount);
                    pdu[3] = bytes[1];
                    pdu[4] = bytes[0];
                    break;
                case FunctionCode.WriteSingleRegister:
                    bytes = BitConverter.GetBytes(data[0]);
                    pdu[3] = bytes[1];
                    pdu[4] = bytes[0];
                    break;
                case FunctionCode.WriteMultipleRegisters:
                    bytes = BitConverter.GetBytes(registerCount);
                    pdu[3] = bytes[1];
                    pdu[4] = bytes[0];
                    bytes = BitConverter.GetBytes((short)(byte)(2 * registerCount));
                    pdu[5] = bytes[0];
                    int index = 6;
                    foreach (var item in data)
                    {
                        bytes = BitConverter.GetBytes(item);
                        pdu[index++] = bytes[1];
                        pdu[index++] = bytes[0];
                    }
                    break;
            }
            return pdu;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            if (IsRead)
                sb.AppendFormat("Read of {0} register(s) starting at register {1}", registerCount, startAddress);
            else
                sb.AppendFormat("Write of {0} register(s) starting at register {1}", registerCount, startAddress);
            return sb.ToString();
        }

        #endregion // *** methods ***
    }
}
