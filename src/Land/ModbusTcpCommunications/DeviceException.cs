using System;

namespace Land.ModbusTcpCommunications
{
    /// <summary>
    /// An exception class to relay the <see cref="IModbusInstrument.DeviceEvent"/> when an 
    /// attempt to operate an instrument fails.
    /// </summary>
    public class DeviceException : Exception
    {
        /// <summary>
        /// The event information for the device event.
        /// </summary>
        protected DeviceEventArgs eventInformation;

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="eventInformation">The device event information.</param>
        public DeviceException(DeviceEventArgs eventInformation)
            : base()
        {
            // With no message the base class supplies its default text. The details of the failure
            // stay in EventInformation, which holds whatever was passed, null included.
            this.eventInformation = eventInformation;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="eventInformation">The device event information.</param>
        /// <param name="message">A message describing the exception.</param>
        public DeviceException(DeviceEventArgs eventInformation, string message)
            : base(message)
        {
            this.eventInformation = eventInformation;
        }

        /// <summary>
        /// Initialises a new instance of the <see cref="DeviceException"/> class.
        /// </summary>
        /// <param name="eventInformation">The device event information.</param>
        /// <param name="message">A message describing the exception.</param>
        /// <param name="innerException">An inner exception.</param>
        public DeviceException(DeviceEventArgs eventInformation, string message, Exception innerException)
            : base(message, innerException)
        {
            this.eventInformation = eventInformation;
        }

        /// <summary>
        /// Gets the device event information for the device event that gave rise to the exception.
        /// </summary>
        public DeviceEventArgs EventInformation
        {
            get { return this.eventInformation; }
        }
    }
}
