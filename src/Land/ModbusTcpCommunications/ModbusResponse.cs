namespace Land.ModbusTcpCommunications
{
    internal class ModbusResponse
    {
        private ModbusRequest request;
        private short[] data;
        private bool isError;
        private byte exceptionCode;

        internal ModbusResponse(ModbusRequest request, byte[] responseBytes)
        {
            this.request = request;
            //
            // If the server supplied the wrong function code, this indicates a Modbus
            // exception has occurred.
            //
            isError = !(responseBytes[0] == (byte)request.FunctionCode);
            if (isError) 
                exceptionCode = responseBytes[1];
            else if (request.IsRead)
            {
                // pull out any data
                data = new short[request.RegisterCount];
                byte[] temp = new byte[2];
                for (int i = 0; i < request.RegisterCount; i++)
                {
                    temp[0] = responseBytes[2 + i * 2 + 1];
                    temp[1] = responseBytes[2 + i * 2];
                    data[i] = System.BitConverter.ToInt16(temp, 0);
                }
            }
        }

        #region *** properties ***

        internal ModbusRequest Request
        {
            get { return request; }
        }
        internal bool IsError
        {
            get { return isError; }
        }
        internal byte ExceptionCode
        {
            get { return exceptionCode; }
        }
        internal bool HasData
        {
            get { return data != null; }
        }
        internal System.Collections.ObjectModel.ReadOnlyCollection<short> Data
        {
            get 
            { 
                return data == null ? 
                    null : new System.Collections.ObjectModel.ReadOnlyCollection<short>(new System.Collections.Generic.List<short>(data)); 
            }
        }

        #endregion // *** properties ***
    }
}
