using System;
using System.Collections.ObjectModel;
using System.Text;

namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// Provide data for a <see cref="IModbusInstrument.DeviceEvent"/>.
    /// </summary>	
    public class DeviceEventArgs : EventArgs, IFormattable
    {
        /// <summary>
        /// The status of the device event.
        /// </summary>
        private StatusCode statusCode; 

        /// <summary>
        /// The operation that the device event relates to.
        /// </summary>
        private Operation operation;

        /// <summary>
        /// The starting address of the data that is being read from or written to.
        /// </summary>
        private ushort startAddress;

        /// <summary>
        /// The number of registers to be read or written.
        /// </summary>
        /// <remarks>The count in a read is the number of consecutive registers.</remarks>
        private ushort registerCount;

        /// <summary>
        /// Whether the device event is asynchronous
        /// </summary>
        /// <remarks>Null where the question is not applicable.</remarks>
        private Nullable<bool> isAsynchronous;

        /// <summary>
        /// The exception code returned in an error response.
        /// </summary>
        /// <remarks>Null where a device event has not been commanded by an error response.</remarks>
        private Nullable<byte> exceptionCode;

        /// <summary>
        /// The values to be written to the instrument, or they are transient copies of the values
        /// read back for confirmation.
        /// </summary>
        private short[] data;

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceEventArgs"/> class.
        /// </summary>
        /// <param name="statusCode">The status of the device event.</param>
        /// <param name="operation">The operation that the device event relates to.</param>
        /// <param name="startAddress">The starting address of the data that is being read from or written to.</param>
        /// <param name="registerCount">The number of registers to be read or written.</param>
        /// <param name="isAsynchronous">Whether the device event is asynchronous. Set to <c>true</c> 
        /// for an asynchronous operation; <c>false</c> for a synchronous one;  otherwise <c>null</c>.</param>
        /// <param name="data">[Optional] The data in the device event; <c>null</c> otherwise.</param>
        /// <remarks>If <paramref name="registerCount"/> is not 1, in a write operation event, 
        /// then <paramref name="data"/> must not be <c>null</c>.</remarks>
        public DeviceEventArgs(StatusCode statusCode, Operation operation, 
            ushort startAddress = 0, ushort registerCount = 0, 
            Nullable<bool> isAsynchronous = null, short[] data = null)
        {
            // The data array is kept by reference, so later changes made by the caller show up in
            // GetOperationDescription.
            this.statusCode = statusCode;
            this.operation = operation;
            this.isAsynchronous = isAsynchronous;
            this.startAddress = startAddress;
            this.registerCount = registerCount;
            this.data = data;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceEventArgs"/> class.
        /// </summary>
        /// <param name="statusCode">The status of the device event.</param>
        /// <param name="functionCode">The function code of the operation that the device event relates to.</param>
        /// <param name="startAddress">The starting address of the data that is being read from or written to.</param>
        /// <param name="registerCount">The number of registers to be read or written.</param>
        /// <param name="isAsynchronous">Whether the device event is asynchronous. Set to <c>true</c> 
        /// for an asynchronous operation; <c>false</c> for a synchronous one; otherwise <c>null</c>.</param>
        /// <param name="data">[Optional] The data in the device event; <c>null</c> otherwise.</param>
        /// <remarks>If <paramref name="registerCount"/> is not 1, in a write operation event, 
        /// then <paramref name="data"/> must not be <c>null</c>.</remarks>
        public DeviceEventArgs(StatusCode statusCode, FunctionCode functionCode, 
            ushort startAddress, ushort registerCount, 
            Nullable<bool> isAsynchronous = null, short[] data = null)
        {
            this.statusCode = statusCode;
            // Any other function code leaves operation at the default value of Operation.
            switch (functionCode )
            {
                case FunctionCode.ReadHoldingRegisters: 
                    this.operation = Operation.Read;
                    break;
                case FunctionCode.WriteSingleRegister:
                case FunctionCode.WriteMultipleRegisters:
                    this.operation = Operation.Write;
                    break;
            }
            this.isAsynchronous = isAsynchronous;
            this.startAddress = startAddress;
            this.registerCount = registerCount;
            this.data = data;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceEventArgs"/> class.
        /// </summary>
        /// <param name="exceptionCode">The exception code returned in an error response.</param>
        /// <param name="operation">The operation that the device event relates to.</param>
        /// <param name="startAddress">The starting address of the data that is being read from or written to.</param>
        /// <param name="registerCount">The number of registers to be read or written.</param>
        /// <param name="isAsynchronous">Whether the device event is asynchronous. Set to <c>true</c> 
        /// for an asynchronous operation; <c>false</c> for a synchronous one; otherwise <c>null</c>.</param>
        /// <param name="data">[Optional] The data in the device event; <c>null</c> otherwise.</param>
        /// <remarks>If <paramref name="registerCount"/> is not 1, in a write operation event, 
        /// then <paramref name="data"/> must not be <c>null</c>.</remarks>
        public DeviceEventArgs(byte exceptionCode, Operation operation,
            ushort startAddress, ushort registerCount,
            Nullable<bool> isAsynchronous = null, short[] data = null)
        {
            // Modbus exception codes are 1 illegal function, 2 illegal data address, 3 illegal
            // data value and 4 server device failure. Codes 2 and 3 both map to InvalidParameters,
            // and unknown codes are treated as OperationFailed.
            switch(exceptionCode)
            {
                case 1:
                    this.statusCode = StatusCode.UnsupportedDeviceOperation;
                    break;
                case 2:
                    this.statusCode = StatusCode.InvalidParameters;
                    break;
                case 3:
                    this.statusCode = StatusCode.InvalidParameters;
                    break;
                case 4:
                    this.statusCode = StatusCode.OperationFailed;
                    break;
                default:
                    this.statusCode = StatusCode.OperationFailed;
                    break;
            }
            // Only this constructor sets exceptionCode. Events built by the others keep it null,
            // so ToString appends a code only for error responses.
            this.exceptionCode = exceptionCode;
            this.operation = operation;
            this.isAsynchronous = isAsynchronous;
            this.startAddress = startAddress;
            this.registerCount = registerCount;
            this.data = data;
        }

        /// <summary>
        /// Gets whether the operation that the event represents succeeded.
        /// </summary>
        public bool Succeeded
        {
            // Every status other than Success counts as failed, including Timeout and
            // NotConnected.
            get { return this.statusCode == StatusCode.Success; }
        }

        /// <summary>
        /// Gets whether the operation that the event represents failed.
        /// </summary>
        public bool Failed
        {
            get { return !this.Succeeded; }
        }

        /// <summary>
        /// Gets the status of the device event.
        /// </summary>
        public StatusCode StatusCode
        {
            get { return this.statusCode; }
        }

        /// <summary>
        /// Gets the operation that the device event relates to.
        /// </summary>
        public Operation Operation
        {
            get { return this.operation; }
        }

        /// <summary>
        /// Gets the starting address of the data that is being read from or written to.
        /// </summary>
        public ushort StartAddress
        {
            get { return this.startAddress; }
        }

        /// <summary>
        /// Gets the number of registers to be read or written.
        /// </summary>
        public ushort RegisterCount
        {
            get { return this.registerCount; }
        }

        /// <summary>
        /// Gets whether the operation that the event represents is asynchronous.
        /// </summary>
        /// <remarks>This is <c>null</c> where an operation is neither asynchronous nor synchronous, 
        /// say a connect operation in the case of a TCP/IP connection. <c>True</c> indicates an asynchronous
        /// operation; <c>false</c> a synchronous operation.</remarks>
        public Nullable<bool> IsAsynchronous
        {
            get { return this.isAsynchronous; }
        }

        /// <summary>
        /// Gets the exception code returned in an error response, where present.
        /// </summary>
        /// <remarks><c>Null</c> whenever the operation succeeded.</remarks>
        public Nullable<byte> ExceptionCode
        {
            get { return this.exceptionCode; }
        }

        /// <summary>
        /// Gets the values to be written to the instrument, or the transient copies of values readback for confirmation.
        /// </summary>
        /// <remarks>Null where an operation is neither reading nor writing.</remarks>
        public ReadOnlyCollection<short> Data
        {
            get 
            {
                if (this.data == null) return null;
                // Each get builds a new read-only copy, so the stored array cannot be changed
                // through this property.
                return (new ReadOnlyCollection<short>(new System.Collections.Generic.List<short>(this.data)));
            }
        }

        /// <summary>
        /// Produces a string representation of the status code.
        /// </summary>
        /// <returns>A string representation of the status code.</returns>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            switch (statusCode)
            {
                case StatusCode.Success: 
                    sb.Append("The operation completed successfully.");
                    break;
                case StatusCode.OperationFailed: 
                    sb.Append("The operation failed.");
                    break;
                case StatusCode.UnsupportedDeviceOperation:
                    sb.Append("The requested operation is not supported by the connected instrument.");
                    break;
                case StatusCode.UnsupportedSdkOperation: 
                    sb.Append("The requested operation is not supported by the SDK.");
                    break;
                case StatusCode.Timeout:
                    sb.Append("The operation timed out.");
                    break;
                case StatusCode.OperationCurrentlyUnavailable: 
                    sb.Append("The requested operation is not currently available.");
                    break;
                case StatusCode.InvalidParameters: 
                    sb.Append("The supplied parameters are invalid."); 
                    break;
                case StatusCode.NotConnected: 
                    sb.Append("There is no connected instrument."); 
                    break;
                default:
                    sb.Append("Unrecognised status code.");
                    break;
            }
            // For exception code 2 this gives "The supplied parameters are invalid. (2)".
            if (this.exceptionCode.HasValue)
                sb.AppendFormat(" ({0})", this.exceptionCode.Value);
            return sb.ToString();
        }

        /// <summary>
        /// Provides a formatted string representation of the event argument data.
        /// </summary>
        /// <param name="format">The type of formatting that is to be applied when 
        /// generating the string. This parameter can be one of the following values.
        /// 
        ///    <b>format</b>      <b>Result</b>
        ///    "m"             A string representing the status message.
        ///    "o"             A string representing operation that the event relates to.
        ///    "mo" or "om"    The status string and the operation string.
        ///    "G" or null     The status string.
        ///    </param>
        /// <param name="formatProvider">An object that supplies an implementation of the the <see cref="IFormatProvider"/> interface.</param>
        /// <returns>A formatted string.</returns>
        /// <seealso cref="IFormattable.ToString(string, IFormatProvider)"/>
        public string ToString(string format, IFormatProvider formatProvider)
        {
            // Check for custom formatting
            if (null != formatProvider)
            {
                // A custom formatter for this type takes precedence over all the standard formats
                // below.
                ICustomFormatter f = formatProvider.GetFormat(this.GetType()) as ICustomFormatter;
                if (null != f)
                    return f.Format(format, this, formatProvider);
            }

            // Standard formatting
            switch (format)
            {
                // Formats are case-sensitive, so "M" and "O" fall through to the bare message
                // rather than the operation.
                case "m": // Message
                    return this.ToString();

                case "o": // Operation
                    return this.GetOperationDescription();

                case "mo": // Message and operation
                case "om":
                    StringBuilder sb = new StringBuilder(this.ToString());
                    // The message and the operation go on separate lines, whichever order the
                    // letters come in.
                    sb.AppendLine();
                    sb.Append(this.GetOperationDescription());
                    return sb.ToString(); 

                case "G": // Fall through
                case null: // Bare message
                    return this.ToString();

            }
            // Unrecognised formats give the bare message rather than throwing.
            return this.ToString();
        }

        /// <summary>
        /// Generates a description of the operation that the device event represents.
        /// </summary>
        /// <returns>A description of the operation that the device event represents.</returns>
        private string GetOperationDescription()
        {
            StringBuilder sb = new StringBuilder();
            // With isAsynchronous set, the text starts with "Asynchronous" or "Synchronous" and
            // the operation is lower case, for example "Synchronous read of 2 register(s) from
            // address 100.". When it is null, the operation is capitalised with no prefix. An
            // operation outside the four cases adds nothing.
            if (this.isAsynchronous.HasValue)
            {
                if (this.isAsynchronous.Value) sb.Append("Asynchronous"); else sb.Append("Synchronous");
                switch (this.operation)
                {
                    case Operation.Connect: 
                        sb.Append(" connection");
                        break;
                    case Operation.Disconnect: 
                        sb.Append(" disconnection");
                        break;
                    case Operation.Read: 
                        sb.AppendFormat(" read of {0} register(s) from address {1}.", 
                            registerCount, startAddress);
                        break;
                    case Operation.Write:
                        sb.AppendFormat(" write of {0} register(s) to address {1}.", 
                            registerCount, startAddress);
                        break;
                }
            }
            else
            {
                switch (this.operation)
                {
                    case Operation.Connect:
                        sb.Append("Connection");
                        break;
                    case Operation.Disconnect:
                        sb.Append("Disconnection");
                        break;
                    case Operation.Read:
                        sb.AppendFormat("Read of {0} register(s) from address {1}.",
                            registerCount, startAddress);
                        break;
                    case Operation.Write:
                        sb.AppendFormat("Write of {0} register(s) to address {1}.",
                            registerCount, startAddress);
                        break;
                }
            }
            // Values are shown as four hex digits, with negatives in two's complement, so { 1, -1
            // } gives "Data: 0x0001 0xFFFF".
            if (data != null)
            {
                sb.AppendLine();
                sb.Append("Data:");
                foreach (short item in this.data)
                    sb.AppendFormat(" 0x{0:X4}", item);
            }
            return sb.ToString();
        }
    }
}
