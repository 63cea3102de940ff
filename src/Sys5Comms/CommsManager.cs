/*
 * Keeps a local copy of a Modbus TCP instrument's registers (_ModRegs) and routes every read and
 * write through a ring-buffer command queue that one background comms thread drains. Callers
 * enqueue requests with the ReadRegisters/WriteRegisters variants under the LockObj spinlock.
 * BGConnectionLoop moves between Connecting, Monitoring, ProcessQueue and Disconnecting, runs each
 * command on the ModbusInstrument, copies results into _ModRegs, then fires the completion action
 * directly or through OnInvokeAction. Init must run before any address lookup: it builds the
 * handle-to-address and bit tables from resource text, layered up to the firmware version read on
 * each new connection, which re-runs Init when it changes. A watchdog thread restarts a stalled
 * comms thread, a logger thread turns the instrument's circular output buffer into timestamped
 * entries, and RequestImage chains block reads of JPEG data.
 */
using Land.ModbusTcpCommunications;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Resources;
using System.Globalization;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Reflection;

namespace Sys5Comms
{
    public class CommsManager
    {
        /// <summary>
        /// When _DataLog grows past this count, LoggerLoop takes a snapshot under the list lock,
        /// clears the list and hands the converted entries to LogOverflow on a pool task.
        /// </summary>
        private const int LogOverflowCount = 1000000;
        /// <summary>
        /// The ASCII bytes of this constant are packed two per register and written to CalPwdStart
        /// after each new connection; the integer division by two drops a final odd byte.
        /// </summary>
        private const string _calPassword = "CAL_PASSWORD";
        /// <summary>
        /// Size of the main ring buffer; read and write pointers wrap to 0 on reaching it. The
        /// Disconnecting state also reuses it as the idle wait in milliseconds before reconnecting.
        /// </summary>
        private const int _maxQueueLength = 2000;
        /// <summary>
        /// Size of the priority ring; its entries are never executed from here but copied into the
        /// main queue slot that has just completed.
        /// </summary>
        private const int _maxPriorityQueueLength = 60;
        /// <summary>
        /// Length of _ModRegs, so valid register indexes run from 0 to 2999; reads or writes beyond
        /// that throw when the shadow copy is updated.
        /// </summary>
        public const int MaxModbusAddress= 3000;

        /// <summary>
        /// WatchdogLoop multiplies this by 4 and ticks every 500 ms, so the comms thread is aborted
        /// after roughly ten seconds without resetting the counter.
        /// </summary>
        private const int _watchdogTimeoutSeconds = 5;
        private const bool _logWritesToFile = false;
        private const string _logWritesFileName = ".\\calSwWrites.txt";

        /// <summary>
        /// One queued request. Write picks write or read; Data is only used by writes and is a copy
        /// taken at enqueue time. ActionOnCommsThread true runs OnCompleteAction directly on the
        /// comms thread, false hands it to OnInvokeAction. RequestedFromClassName is only filled in
        /// debug mode and only filters console output.
        /// </summary>
        private struct CommandQueueStruct
        {
            public bool Write;
            public bool ActionOnCommsThread;
            public int Address;
            public int Length;
            public short[] Data;

            public Action OnCompleteAction;
            public string RequestedFromClassName;
        }

        // Define comms processes.
        private static IPAddress _ipAddress;
        /// <summary>
        /// Lowercase class names whose queued requests are not printed; AllowDebugMessage compares
        /// by exact equality with the lowercased name found by the stack walk.
        /// </summary>
        private static string[] NoDebugNames = new string[] { "tempviewer" };

        // Background manager thread
        private static Thread _BgManagerThread;
        /// <summary>
        /// Short-lived thread used by RestartBGConnectionManager so the caller does not wait out
        /// the stop.
        /// </summary>
        private static Thread _RestartThread;
        /// <summary>
        /// Created by BGConnectionLoop when this field is null, and cleared by WatchdogLoop itself
        /// when it exits.
        /// </summary>
        private static Thread _watchdogThread;
        /// <summary>
        /// Created by TryConnect and set to null by TryDisconnect; the comms loop treats a null
        /// instrument as a lost connection.
        /// </summary>
        private static volatile ModbusInstrument _Instrument;
        /// <summary>
        /// Incremented by the watchdog every 500 ms and reset to 0 by the comms thread on each loop
        /// pass and each command; a value above 20 aborts the comms thread.
        /// </summary>
        private static volatile int _watchdogCount;

        /// <summary>
        /// Main ring: _CmdQReadPtr is the command being executed or next to execute, _CmdQWritePtr
        /// the next free slot; equal pointers mean empty. A slot stays at the read pointer until
        /// its command completes.
        /// </summary>
        private static CommandQueueStruct[] CommandQueue = new CommandQueueStruct[_maxQueueLength];
        /// <summary>
        /// Priority ring: after each completed main command, one entry from here is copied into the
        /// finished slot, so it runs next, ahead of every other pending main command.
        /// </summary>
        private static CommandQueueStruct[] CommandPriorityQueue = new CommandQueueStruct[_maxPriorityQueueLength];
        /// <summary>
        /// Shadow copy indexed by Modbus register address. It changes only when a read or write
        /// completes successfully (plus firmware defaults in OnAllModReg); getters read it without
        /// locking.
        /// </summary>
        private static short[] _ModRegs = new short[MaxModbusAddress];
        /// <summary>
        /// Bit table in resource order; GetBitParams and the enum overloads of SetBit, ClearBit and
        /// CheckBit index it by the System5BitAddresses integer value, so the resource order must
        /// match that enum.
        /// </summary>
        private static BitValueStruct[] _BitValues;
        /// <summary>
        /// Address table in resource order; GetValueOf, GetAddressOf(System5Address) and the
        /// version overlays in Init index it by the System5Address integer value, so the resource
        /// order must match that enum.
        /// </summary>
        private static AddressValueStruct[] _AddressValues;

        

        // if connection state is true then we are connected to the instrument.
        private static volatile bool _Connected = false;

        // bool to indicate that the background task should exit.
        private static volatile bool _RunBgThread = false;
        /// <summary>
        /// Set only by the completion of the second cal-password write after a new connection;
        /// cleared by TryConnect and TryDisconnect. isConnected needs it as well as _Connected.
        /// </summary>
        private static volatile bool _pwdSet = false;
        private static volatile bool _RawDataMode = false;
        /// <summary>
        /// Set by WaitForEmptyQueue; the comms thread clears it and fires the exit actions when it
        /// next finds the queue empty or when the thread ends.
        /// </summary>
        private static volatile bool _waitingQueueProcess = false;

        private static Action _queueExitAction;

        /// <summary>
        /// Enqueuers add one per request; the comms thread recomputes it from the pointers, so
        /// between those points it is only approximate.
        /// </summary>
        private static volatile int CommandQueueLength = 0;
        /// <summary>
        /// 0/1 spinlock flag taken with Interlocked.Exchange; it guards slot contents and pointer
        /// moves of both rings between enqueuers and the comms thread.
        /// </summary>
        private static volatile int LockObj = 0;
        private static volatile int _CmdQWritePtr = 0;
        private static volatile int _CmdQReadPtr = 0;
        private static volatile int _CmdPQWritePtr = 0;
        private static volatile int _CmdPQReadPtr = 0;

        private static AutoResetEvent _commsWait = new AutoResetEvent(false);

        /// <summary>
        /// Stays 0 until the first FWVersion read completes, so until then every address with a
        /// MinFirmware above 0 is treated as unsupported.
        /// </summary>
        private static double _FWVer = 0;
        /// <summary>
        /// Version number of the base resource Init found by probing; the overlay loops run from it
        /// up to _FWVer. It is 0 when Init was given resource text directly.
        /// </summary>
        private static int _MinFWVer = 0;


        /// <summary>
        /// Distinct register addresses written while _LogWrites is on; every access holds the
        /// _WriteListLock spinlock.
        /// </summary>
        private static List<int> _WritesList;
        /// <summary>
        /// PauseThreads sets this and the second-count below; the comms loop sleeps while it is set
        /// and WatchdogLoop counts the seconds down, then clears it.
        /// </summary>
        private static volatile bool _PauseThreads = false;
        private static volatile int _PauseThreadsTimer = 0;
        private static volatile bool _LogWrites = false;
        private static volatile int _WriteListLock = 0;
        /// <summary>
        /// Entries whose MinFirmware exceeds _FWVer when Init ran; writes to their addresses are
        /// split out and shadow updates at them are replaced by the default value.
        /// </summary>
        private static List<AddressValueStruct> _minVerAddrs;

        /// <summary>
        /// Character taken from the CorF register, or empty while the RawMode bit is set; it is
        /// refreshed only when the CorF or RawMode register is updated.
        /// </summary>
        private static string _ActiveUnit = "F";

        /*---Image-----------*/
        private static byte[] _imagedata = null;

        /// <summary>
        /// Starts as an empty delegate so the completion calls made through OnInvokeAction have a
        /// target even before RequestImage runs.
        /// </summary>
        private static System.Action _GetImageCompleteEvent = delegate { };

        /// <summary>
        /// True only after BitmapReader saw the final block; timeout and overflow paths leave it
        /// false before the completion runs.
        /// </summary>
        private static bool _ImageAvailable = false;
        /// <summary>
        /// Counts every 24-word group position received across all blocks of one transfer,
        /// including the positions whose words are skipped.
        /// </summary>
        private static int _ImageWordCounter = 0;
        /// <summary>
        /// Next free byte in _imagedata; each stored word advances it by two.
        /// </summary>
        private static int _imageDataPointer = 0;

        /*------Logging---------*/
        private static Thread _LogThread;

        private static volatile bool _LogEnabled = false;
        private static Stopwatch _LogTimer;
        /// <summary>
        /// Logging period in milliseconds; SetLogInterval overwrites it from ResponseT each time
        /// logging starts and after each log read, clamped to 50..400.
        /// </summary>
        private static int _LogInterval = 1000;

        /// <summary>
        /// Raw register values as read; GetLogEntry and the overflow handler divide the temperature
        /// fields by ten and cast signal and emissivities to UInt16.
        /// </summary>
        private struct LogEntryStruct
        {
            public long LogTimeTicks;
            public int LogValue;
            public int LogD1Val;
            public int LogD2Val;
            public int LogD1Emiss;
            public int LogD2Emiss;
            public int LogSignal;
            public int LogAmbient;
            public bool Connected;

        }
        /// <summary>
        /// Locked for Clear, ToArray and the adds in NewLogReadyNewMethod; the disconnected
        /// placeholder add and the readers do not take the lock.
        /// </summary>
        private static List<LogEntryStruct> _DataLog;
        private static long _logStartTicks;
        private static long _logLastTicks;
        /// <summary>
        /// Millisecond value of _LogTimer after which the next log read is due; -1 makes the first
        /// pass after enabling read at once.
        /// </summary>
        private static long _NextLog = 0;
        /// <summary>
        /// Last OutDataPointer value seen; -1 means the next decode only takes a baseline and adds
        /// no entries.
        /// </summary>
        private static int _previousLog = -1;
        /// <summary>
        /// Length of the instrument's circular output buffer, used to wrap both the pointer
        /// difference and the per-entry offsets.
        /// </summary>
        private static int _outBufferSize = 100;

        /// <summary>
        /// Disconnecting drops the queue and closes the link, Connecting pings and opens it,
        /// Monitoring checks the link when idle, ProcessQueue drains the command queues.
        /// </summary>
        private enum ConnectionStates
        {
            Connecting,
            Disconnecting,
            ProcessQueue,
            Monitoring,
        }

        /// <summary>
        /// Handle names a bit; BitNumber selects it within the 16-bit register at Address via 1
        /// &lt;&lt; BitNumber.
        /// </summary>
        public struct BitValueStruct
        {
            public string Handle;
            public int Address;
            public int BitNumber;
        }

        /// <summary>
        /// Type flags from the resource code: w gives a word, i a 32-bit value across Address and
        /// Address+1, u or l the upper or lower byte. DefaultValue stands in for the register when
        /// the firmware is below MinFirmware.
        /// </summary>
        public struct AddressValueStruct
        {
            public string Handle;
            public int Address;
            public bool IsChar;
            public bool IsUpper;
            public bool IsInt;
            public double MinFirmware;
            public int DefaultValue;
        }

        /// <summary>
        /// Receives one converted batch each time the in-memory log passes LogOverflowCount; it
        /// runs on a pool task.
        /// </summary>
        public delegate void LogOverflowDelegate(DataLogItem[] logEntries);
        public static event LogOverflowDelegate LogOverflow;
        /// <summary>
        /// Runs through the FWVersion read completion, after any firmware-triggered re-Init, so the
        /// tables already match the instrument.
        /// </summary>
        public static event Action OnNewConnection;
        /// <summary>
        /// Raised directly on the comms thread when queue processing ends in the Disconnecting
        /// state.
        /// </summary>
        public static event Action OnConnectionLost;


        /// <summary>
        /// Called synchronously on the caller's thread by WaitForEmptyQueue.
        /// </summary>
        public static System.Action OnEnterWaitAction;
        /// <summary>
        /// Marshals completion actions that are not meant for the comms thread; while it is null
        /// those actions, and the image and queue-empty callbacks, are not run.
        /// </summary>
        public static DefaultInvoke OnInvokeAction;
        /// <summary>
        /// Called directly on the comms thread when a wait started by WaitForEmptyQueue ends.
        /// </summary>
        public static System.Action OnExitWaitAction;
        private static string _LastHandle = "";
        public static bool _debugEnable = false;
        /// <summary>
        /// Turns on only the per-command read and write lines printed by the comms thread.
        /// </summary>
        public static bool _liteDebug = false;
        /// <summary>
        /// Resource text given to Init(string); while non-empty, every later Init uses it in place
        /// of probing the resources.
        /// </summary>
        private static string res = "";

        // Culture info for floating point numbers.
        private static System.Globalization.CultureInfo UkCultureInfo = System.Globalization.CultureInfo.CreateSpecificCulture("en-GB");

        /// <summary>
        /// Measures one image transfer; block reads stop chaining after 25000 ms.
        /// </summary>
        static System.Diagnostics.Stopwatch bitmaptimer = new System.Diagnostics.Stopwatch();
        /// <summary>
        /// True while RequestImage edits the queue; BitmapReader returns at once so a callback from
        /// an earlier transfer cannot write into the fresh buffer.
        /// </summary>
        static bool _imageStop = false;
        static volatile int _rCount = 0;
        static volatile int _bCount = 0;

        /// <summary>
        /// Target for ping and connect; a change only takes effect at the next TryConnect.
        /// </summary>
        public static IPAddress ipAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = value; }
        }

        public static bool isConnected
        {
            // Requires the cal password write to have completed as well as an open link.
            get { return _Connected && _pwdSet; }
        }

        /// <summary>
        /// Major and minor values parsed as a decimal, e.g. FWVersion 3 and SubVersion 12 give
        /// 3.12.
        /// </summary>
        public static double FirmwareVersion
        {
            get { return _FWVer; }
        }

        public static int MaxQueueLength
        {
            get { return _maxQueueLength; }
        }

        public static string TemperatureUnit
        {
            get { return _ActiveUnit; }
        }

        /// <summary>
        /// SetLogInterval overwrites this when logging starts and after every log read, so a value
        /// set here lasts only until then.
        /// </summary>
        public static int LogInterval
        {
            get { return _LogInterval; }
            set { _LogInterval = value; }
        }

        /// <summary>
        /// Number of entries held in memory; it falls back to zero each time the overflow batch is
        /// handed to LogOverflow.
        /// </summary>
        public static int LogLength
        {
            get { return _DataLog.Count; }
        }
        public static bool LogWrites
        {
            get { return _LogWrites; }
            set { _LogWrites = value;}
        }

        /// <summary>
        /// The setter only queues the bit change; _RawDataMode is set again from the register by
        /// OnAllModReg once the RawMode register is read or written.
        /// </summary>
        public static bool RawDataMode
        {
            get { return _RawDataMode; }
            set
            {
                // Set to valid class variable
                _RawDataMode = value;

                if (value == true)
                {
                    // After the RawMode bit write completes, the completion writes 'C' to CorF;
                    // both requests are dropped silently while disconnected.
                    SetBit("RawMode", delegate
                    {
                        WriteRegister(System5Address.CorF, (int)'C', null);
                    });

                }
                else
                {
                    ClearBit("RawMode", null);
                }
            }
        }

        /// <summary>
        /// Work is done only on a false-to-true change: the interval is recomputed, the pointer
        /// baseline reset and the log cleared. ClearLog assigns false to this property
        /// re-entrantly; _LogEnabled is still false then, so that inner call changes nothing, and
        /// the final assignment below turns logging on.
        /// </summary>
        public static bool LogEnabled
        {
            get { return _LogEnabled; }
            set
            {
                if (value != _LogEnabled)
                {
                    if (value == true)
                    {
                        SetLogInterval();
                        _logStartTicks = DateTime.Now.Ticks;
                        _previousLog = -1;
                        
                        ClearLog();
                        // _LogTimer is null until LoggerLoop has started, so the due time is only
                        // reset when the timer exists.
                        if (_LogTimer != null)
                            _NextLog = _LogTimer.ElapsedMilliseconds;
                    }
                }
                _LogEnabled = value;
            }
        }

        /// <summary>
        /// Stores the text so this and every later Init, including the one after a firmware change,
        /// parses it instead of the numbered resources.
        /// </summary>
        public static void Init(string versionRes)
        {
            Console.WriteLine();
            res = versionRes;
            Init();
        }

        /// <summary>
        /// Builds _AddressValues and _BitValues in two layers each: the base resource gives every
        /// entry, then the resources numbered from _MinFWVer up to the whole part of _FWVer
        /// override addresses and types by name. GetAddressOf(string) is used while building the
        /// bits, so the address table must be finished first.
        /// </summary>
        public static void Init()
        {
            if (_WritesList == null)
                _WritesList = new List<int>();


            if (_minVerAddrs == null)
                _minVerAddrs = new List<AddressValueStruct>();

                    // Resets the log-writes and queue-wait flags and turns logging off; the comms
                    // thread restores those three values around its re-Init after a firmware
                    // change.
                    _LogWrites = false;
                    _waitingQueueProcess = false;

                    // A default target is set only when no address has been assigned yet.
                    if (_ipAddress == null)
                        _ipAddress = IPAddress.Parse("10.1.10.50");

                    if (_DataLog == null)
                        _DataLog = new List<LogEntryStruct>();

                    _LogEnabled = false;

            // GetCallingAssembly resolves to the assembly of the method that called Init(); the
            // re-Init after a firmware change and Init(string) are both called from inside this
            // class.
            System.Resources.ResourceManager rm = new ResourceManager("S5Updater.Addresses", System.Reflection.Assembly.GetCallingAssembly());

            string resString = null;
            int version = 0;
            if (res == "")
            {
                // Probes v1, v2, ... and stops at the first resource that exists; that number
                // becomes the base version.
                while (resString == null)
                {
                    version++;
                    resString = rm.GetString("v" + version.ToString());
                }
            }
            else
            {
                resString = res;
            }

            _MinFWVer = version;



            // Base line format is handle,address,type with optional minFirmware,default; lines
            // starting with # and lines with fewer than three fields are skipped. Example:
            // "Foo,120,w,2.5,7" gives address 120, word type, MinFirmware 2.5 and DefaultValue 7.
            string[] entryLines = resString.Split('\n');
            AddressValueStruct[] tempAddrVal = new AddressValueStruct[entryLines.Length];

            int entryCount = 0;

            _minVerAddrs.Clear();

            foreach (string entryLine in entryLines)
            {
                if (entryLine.StartsWith("#"))
                {
                    continue;
                }
                string[] entryElements = entryLine.Split(',');

                if (entryElements.Length > 2)
                {
                    tempAddrVal[entryCount].Handle = entryElements[0];
                    tempAddrVal[entryCount].Address = int.Parse(entryElements[1], UkCultureInfo);

                    double entryFWVer = 0;
                    int entryDef = 0;

                    if (entryElements.Length > 3)
                    {
                        entryFWVer = double.Parse(entryElements[3], CommsManager.UkCultureInfo);
                        entryDef = int.Parse(entryElements[4], CommsManager.UkCultureInfo);
                    }
                    tempAddrVal[entryCount].DefaultValue = entryDef;
                    tempAddrVal[entryCount].MinFirmware = entryFWVer;

                    // Trim also removes the carriage return left after splitting CRLF text on
                    // '\n'. An unknown code leaves all flags false, which reads as a plain word.
                    switch (entryElements[2].TrimEnd('\n').Trim().ToLower())
                    {
                        case "w":
                            tempAddrVal[entryCount].IsChar = false;
                            tempAddrVal[entryCount].IsInt = false;
                            break;
                        case "u":
                            tempAddrVal[entryCount].IsChar = true;
                            tempAddrVal[entryCount].IsUpper = true;
                            tempAddrVal[entryCount].IsInt = false;
                            break;
                        case "l":
                            tempAddrVal[entryCount].IsChar = true;
                            tempAddrVal[entryCount].IsUpper = false;
                            tempAddrVal[entryCount].IsInt = false;
                            break;
                        case "i":
                            tempAddrVal[entryCount].IsChar = false;
                            tempAddrVal[entryCount].IsInt = true;
                            break;
                    }
                    entryCount++;
                }
            }
            // Copies only the parsed entries, so array indexes follow the order of the accepted
            // lines.
            _AddressValues = new AddressValueStruct[entryCount];
            for (int i = 0; i < entryCount; i++)
            {
                _AddressValues[i] = tempAddrVal[i];
                // Compared against the _FWVer in force now, so the set of unsupported addresses
                // changes whenever Init runs after a version change.
                if (_AddressValues[i].MinFirmware > _FWVer)
                {
                    _minVerAddrs.Add(_AddressValues[i]);
                }
            }

            // i is an int compared with a double, so _FWVer 3.2 with base 1 applies v1, v2 and v3.
            // Overlay lines must have exactly three fields; five-field base lines are skipped, so
            // MinFirmware and DefaultValue keep their base values.
            for (int i = _MinFWVer; i <= _FWVer; i++)
            {
                resString = rm.GetString("v" + i.ToString());

                if (resString == null)
                {
                    continue;
                }
                entryLines = resString.Split('\n');

                foreach (string entryLine in entryLines)
                {
                    if (entryLine.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] entryElements = entryLine.Split(',');

                    if (entryElements.Length == 3)
                    {
                        // The handle must be a System5Address member name, else Enum.Parse throws;
                        // its integer value indexes the table, reusing entryCount as that index.
                        entryCount = (int)((System5Address)Enum.Parse(typeof(System5Address), entryElements[0]));

                        _AddressValues[entryCount].Address = int.Parse(entryElements[1], UkCultureInfo);

                        switch (entryElements[2].TrimEnd('\n').Trim().ToLower())
                        {
                            case "w":
                                _AddressValues[entryCount].IsChar = false;
                                _AddressValues[entryCount].IsInt = false;
                                break;
                            case "u":
                                _AddressValues[entryCount].IsChar = true;
                                _AddressValues[entryCount].IsUpper = true;
                                _AddressValues[entryCount].IsInt = false;
                                break;
                            case "l":
                                _AddressValues[entryCount].IsChar = true;
                                _AddressValues[entryCount].IsUpper = false;
                                _AddressValues[entryCount].IsInt = false;
                                break;
                            case "i":
                                _AddressValues[entryCount].IsInt = true;
                                _AddressValues[entryCount].IsChar = false;
                                break;
                        }
                    }
                }
            }

            // Set Bit Lookups
            resString = rm.GetString("BitValuesv" + _MinFWVer.ToString());

            // Bit line format is handle,address,bitnumber, where the address is either a number or
            // an address handle; only three-field lines are used.
            entryLines = resString.Split('\n');
            BitValueStruct[] tempBitData = new BitValueStruct[entryLines.Length];
            entryCount = 0;

            int tempData;

            foreach (string entryLine in entryLines)
            {
                if (entryLine.StartsWith("#"))
                {
                    continue;
                }
                string[] entryElements = entryLine.Split(',');

                if (entryElements.Length == 3)
                {
                    // A non-numeric address is resolved through the address table built above; an
                    // unknown handle stores -1.
                    tempBitData[entryCount].Handle = entryElements[0];
                    
                    // if address is parsed from string then set it in.... if it is from a handle then we must retrieve it later
                    if (int.TryParse(entryElements[1], out tempData))
                        tempBitData[entryCount].Address = tempData;
                    else
                        tempBitData[entryCount].Address = GetAddressOf(entryElements[1]);

                    tempBitData[entryCount].BitNumber = int.Parse(entryElements[2], UkCultureInfo);

                    entryCount++;
                }
            }
            _BitValues = new BitValueStruct[entryCount];
            for (int i = 0; i < entryCount; i++)
                _BitValues[i] = tempBitData[i];

            // Do the addional bits, overriding as we do
            for (int i = _MinFWVer; i <= _FWVer; i++)
            {

                // Bit overlays only update entries whose handle already exists in the base list,
                // matched case-insensitively; new handles are ignored.
                resString = rm.GetString("BitValuesv" + i.ToString());

                if (resString == null)
                {
                    continue;
                }

                entryLines = resString.Split('\n');
                foreach (string entryLine in entryLines)
                {

                    if (entryLine.StartsWith("#"))
                    {
                        continue;
                    }
                    string[] entryElements = entryLine.Split(',');

                    if (entryElements.Length == 3)
                    {
                        string handle = entryElements[0].ToLower();
                        for (int bitcount = 0; bitcount < _BitValues.Length; bitcount++)
                        {
                            if (handle == _BitValues[bitcount].Handle.ToLower())
                            {
                                // Set the address
                                if (int.TryParse(entryElements[1], out tempData))
                                    _BitValues[bitcount].Address = tempData;
                                else
                                    _BitValues[bitcount].Address = GetAddressOf(entryElements[1]);

                                _BitValues[bitcount].BitNumber = int.Parse(entryElements[2], UkCultureInfo);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Raw register value with no firmware default or byte or 32-bit decoding.
        /// </summary>
        public static short GetModbusValue(int index)
        {
            return _ModRegs[index];
        }

        /// <summary>
        /// Get the length of the command queue.
        /// </summary>
        /// <returns></returns>
        public static int GetQueueLength()
        {
            // May be ahead of the real count between enqueue and the comms thread's next
            // recompute.
            return CommandQueueLength;
        }

        /// <summary>
        /// Get the address parameters value for a specified address type.
        /// </summary>
        /// <param name="AddressName"></param>
        /// <returns></returns>
        public static AddressValueStruct GetAddressParams( System5Address AddressName)
        {
            // Indexes the table by the enum value; see _AddressValues for the ordering rule.
            return _AddressValues[(int)AddressName];
        }

        /// <summary>
        /// Get the address parameters value for a specified address type.
        /// </summary>
        /// <param name="AddressName"></param>
        /// <returns></returns>
        public static BitValueStruct GetBitParams(System5BitAddresses BitName)
        {
            return _BitValues[(int)BitName];
        }

        /// <summary>
        /// Gets the address index for a specified string handle.
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        public static int GetAddressOf(string Handle)
        {
            // Case-insensitive scan of every entry in parallel; handles are expected to be unique,
            // and with duplicates the result is whichever iteration writes last.
            _LastHandle = Handle;
            int loopLength = _AddressValues.Length;
            int NewAddr = -1;

            Parallel.For(0, loopLength, i =>
            {
                if (_AddressValues[i].Handle.ToLower() == Handle.ToLower())
                    Interlocked.Exchange(ref NewAddr, _AddressValues[i].Address);
            });
            // -1 is returned for an unknown handle; every enqueue method throws
            // NotSupportedException when given it as the start address.
            if (NewAddr == -1)
                if (_debugEnable)
                    Console.WriteLine("CommsManager -> BAD REQUEST GetAddressOf(), no address for " + Handle);

            return NewAddr;
        }

        /// <summary>
        /// Gets the addres index for a specified string handle.
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        public static int GetAddressOf(System5Address AddressName)
        {
            // No name matching, so this is the fast path for known enum members.
            return _AddressValues[(int)AddressName].Address;
        }

        /// <summary>
        /// Get an address name by the address location...
        /// </summary>
        /// <param name="AddressNumber"></param>
        /// <returns></returns>
        public static System5Address[] GetAddressOf(int AddressNumber)
        {
            // Because 2 handles could have the same address - we have to get each handle... and generate
            // a string for it...
            List<System5Address> Handles = new List<System5Address>();
            // Scans in enum order, so debug messages that show the first name show the
            // lowest-numbered handle sharing the address.
            for (int i = 0; i < _AddressValues.Length; i++)
            {
                if (_AddressValues[i].Address == AddressNumber)
                {
                    Handles.Add((System5Address)i);
                }
            }

            return Handles.ToArray();
        }

        /// <summary>
        /// Gets a value of type int, char, short for a specified register name.
        /// </summary>
        /// <param name="AddressName"></param>
        /// <returns></returns>
        public static int GetValueOf(System5Address AddressName)
        {
            // Decodes from the shadow copy without any comms: below MinFirmware it returns
            // DefaultValue, a word is sign-extended (0xFFFF gives -1), a 32-bit value joins two
            // registers, a byte type returns 0..255.
            int AddressIndex = (int)AddressName;

            if (AddressIndex == -1)
                return 0;

            if (_FWVer < _AddressValues[AddressIndex].MinFirmware)
                return _AddressValues[AddressIndex].DefaultValue;

            if (_AddressValues[AddressIndex].IsChar == false)
            {
                if (_AddressValues[AddressIndex].IsInt == false)
                {
                    return _ModRegs[_AddressValues[AddressIndex].Address];
                }
                else
                {
                    // Low word first at Address; the ushort cast stops the low half from
                    // sign-extending. Example: low 0xFFFE and high 1 give 65534 + 65536 = 131070.
                    return (ushort)_ModRegs[_AddressValues[AddressIndex].Address] + (_ModRegs[_AddressValues[AddressIndex].Address + 1] << 16);
                }

            }
            else
            {
                // Example: register 0x4142 gives 0x41 for the upper byte and 0x42 for the lower;
                // the mask drops any sign extension.
                int Value = _ModRegs[_AddressValues[AddressIndex].Address];
                short tempData = 0;

                if (_AddressValues[AddressIndex].IsUpper == true)
                    tempData = (short)((Value >> 8) & 0xFF);
                else
                    tempData = (short)((Value) & 0xFF);

                return tempData;
            }

            
        }

        /// <summary>
        /// Busy-waits without sleeping; the lock is held only for the list operation.
        /// </summary>
        public static void ClearWriteLog()
        {
            // Spinlock 
            while (Interlocked.Exchange(ref _WriteListLock, 1) == 1) ;
            _WritesList.Clear();
            Interlocked.Exchange(ref _WriteListLock, 0);

}

        public static int[] GetWrittenAddressList()
        {
            // Spinlock 
            while (Interlocked.Exchange(ref _WriteListLock, 1) == 1) ;
            // The copy is taken under the lock so callers can use it while the comms thread keeps
            // adding.
            int[] returnVal = _WritesList.ToArray();
            Interlocked.Exchange(ref _WriteListLock, 0);
            return returnVal;
        }

        /// <summary>
        /// Temperatures are stored in tenths, e.g. 235 becomes 23.5; the list is indexed without
        /// taking its lock.
        /// </summary>
        public static DataLogItem GetLogEntry(int index)
        {
            DataLogItem retVal = new DataLogItem(new DateTime(_DataLog[index].LogTimeTicks),
                _DataLog[index].LogValue / 10.0f, _DataLog[index].LogD1Val / 10.0f,_DataLog[index].LogD2Val / 10.0f,
                _DataLog[index].LogAmbient / 10.0f, (UInt16)_DataLog[index].LogSignal,
                (UInt16)_DataLog[index].LogD1Emiss,(UInt16)_DataLog[index].LogD2Emiss,_DataLog[index].Connected);

            return retVal;
        }

        /// <summary>
        /// Starts up the background connection manager thread if it is not already running.
        /// </summary>
        public static void StartBGConnectionManager()
        {
            // Clearing the pause lets a comms thread stuck in its pause loop carry on.
            _PauseThreads = false;

            // A comms thread is only created when the field is null; StopBGConnectionManager and
            // the watchdog null it before restarting. The watchdog thread itself is started by the
            // comms loop.
            if (_BgManagerThread == null)
            {

                _BgManagerThread = new Thread(
                    new ThreadStart(BGConnectionLoop));
                

                _BgManagerThread.IsBackground = true;
                _BgManagerThread.Name = "Connection Manager";
                // Must be set before Start, or the new loop and the logger would exit at once.
                _RunBgThread = true;
                _BgManagerThread.Start();
                
            }
            if (_LogThread == null)
            {
                // Not marked as background, so this thread keeps the process alive until
                // _RunBgThread turns false.
                _LogThread = new Thread( new ThreadStart(LoggerLoop));
                _LogThread.Name = "Logging Thread";
                _LogEnabled = false;
                _LogThread.Start();
            }
        }

        /// <summary>
        /// Clears the command queue if one is running.
        /// </summary>
        public static void ClearQueue()
        {
            // Pending commands, priority ones included, are dropped by making the pointers equal
            // in one step under LockObj. CommandQueueLength is recomputed by the comms thread.
            while (Interlocked.Exchange(ref LockObj, 1) == 1) ;
            // The comms thread advances the read pointer only while it differs from the write
            // pointer, so a command running during the clear completes without pushing the read
            // pointer past the write pointer.
            Interlocked.Exchange(ref _CmdQReadPtr, _CmdQWritePtr);
            Interlocked.Exchange(ref _CmdPQReadPtr, _CmdPQWritePtr);
            Interlocked.Exchange(ref LockObj, 0);
        }
    
        /// <summary>
        /// Stops the backgroun commsdata update thread and kills linger.
        /// </summary>
        public static void StopBGConnectionManager()
        {
            // The comms, logger and watchdog loops all exit when this turns false.
            _RunBgThread = false;

            _PauseThreads = false;
            Interlocked.Exchange(ref _PauseThreadsTimer, 0);

            while (_BgManagerThread != null)
            {



                try
                {
                    Stopwatch threadTimer = new Stopwatch();
                    threadTimer.Start();
                    // wait in a loop for the thread to stop... for max 2000ms
                    while (_BgManagerThread.ThreadState != System.Threading.ThreadState.Stopped)
                    {
                        // Repeated every 50 ms so the stopping thread keeps seeing an empty queue;
                        // the priority ring is emptied by making its pointers equal.
                        Interlocked.Exchange(ref _CmdQReadPtr, 0);
                        Interlocked.Exchange(ref _CmdQWritePtr, 0);
                        Interlocked.Exchange(ref _CmdPQReadPtr, _CmdPQWritePtr);
                        Interlocked.Exchange(ref _PauseThreadsTimer, 0);
                        _RunBgThread = false;
                        _Connected = false;
                        
                        Thread.Sleep(50);
                        // After about two seconds the field is dropped even if the thread is still
                        // running, so the loop below never waits longer.
                        if (threadTimer.ElapsedMilliseconds > 2000)
                        {
                            break;
                        }
                    }
                    _BgManagerThread = null;
                }
                catch
                {
                }
            }

            if (_LogThread != null)
            {
                // Waits with no time limit; the logger exits at its next check of _RunBgThread,
                // within about a quarter second plus any work in progress.
                while (_LogThread.ThreadState != System.Threading.ThreadState.Stopped)
                {
                    _RunBgThread = false;
                    _Connected = false;
                    Thread.Sleep(50);

                }
                _LogTimer.Stop();
                _LogThread = null;
                _LogTimer = null;
            }


            GC.Collect();
        }

        /// <summary>
        /// Restarts the background connection manager.
        /// </summary>
        public static void RestartBGConnectionManager()
        {
            _RestartThread = new Thread(new ThreadStart(DoRestart));
            _RestartThread.Name = "Reset comms mgr";
            _RestartThread.Start();
        }

        /// <summary>
        /// The comms loop sleeps in 200 ms steps while paused. WatchdogLoop, at its next 500 ms
        /// tick, counts the timer down one per second, then clears the flag; e.g. PauseThreads(3)
        /// pauses for about three to three and a half seconds. The watchdog does not count during
        /// this.
        /// </summary>
        public static void PauseThreads(int TimeoutSeconds)
        {
            Interlocked.Exchange(ref _PauseThreadsTimer, TimeoutSeconds);
            _PauseThreads = true;
        }

        /// <summary>
        /// Flow: set JPEGRequest, poll Status until bit 512 appears (at most 6 s), then start a
        /// chain of 26-register JPEGBuffer reads handled by BitmapReader. The completion action is
        /// raised through OnInvokeAction on success, overflow or timeout.
        /// </summary>
        public static void RequestImage(Action CompletedEvent)
        {
            _imagedata = null;
            GC.Collect();
            // A fresh 200000-byte buffer per request; BitmapReader stops with no image if the data
            // would exceed it.
            _imagedata = new byte[200000];

            _imageDataPointer = 0;
            _ImageAvailable = false;
            _ImageWordCounter = 0;
            _rCount = 0;
            _bCount = 0;
            _GetImageCompleteEvent = CompletedEvent;
            bitmaptimer.Reset();
            bitmaptimer.Start();
            // Set while the queue is edited so a BitmapReader callback from an earlier transfer
            // returns without touching the new state.
            _imageStop = true;

            // Remove JPG from normal comms queue servicing

            int CmdQTest = _CmdQReadPtr;

            // Nested wait: after a failed exchange, yield until the flag drops, then try the
            // exchange again.
            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(0);


            // Walks from the read-pointer snapshot to the write pointer, wrapping at the ring
            // size, over every pending main-queue slot.
            while (CmdQTest != _CmdQWritePtr)
            {
                if (CommandQueue[CmdQTest].Address == GetAddressOf(System5Address.JPEGBuffer))
                {
                    // Only 26-register JPEGBuffer reads, the image block size, lose their
                    // callback, which ends any earlier chain without removing the reads
                    // themselves.
                    if (CommandQueue[CmdQTest].Length == 26)
                    {
                        CommandQueue[CmdQTest].OnCompleteAction = null;
                    }
                }
                CmdQTest++;
                if (CmdQTest == _maxQueueLength)
                    CmdQTest = 0;
            }


            Interlocked.Exchange(ref LockObj, 0);

            _imageStop = false;

            if (_debugEnable) Console.WriteLine("CommsManager -> Starting JPG reception");

            // The bit change is a read then a priority write; its completion goes through
            // OnInvokeAction, so this handler runs on that thread and moves the polling to a task.
            SetBit("JPEGRequest", delegate
            {
                Console.WriteLine("Setbit Complete -> Elapsed " + bitmaptimer.ElapsedMilliseconds + "ms");
                ReadRegistersBGEvent(GetAddressOf(System5Address.Status), 1, null);

                // Each round queues a Status read and waits for its comms-thread callback,
                // checking every 300 ms; the 6000 ms limit covers all rounds together.
                var statusReadTask = new Task(delegate
                {
                    Thread.Sleep(200);
                    Stopwatch sTimer = new Stopwatch();
                    sTimer.Start();
                    while ((GetValueOf(System5Address.Status) & 512) == 0)
                    {
                        bool wait = true;
                        ReadRegistersBGEvent(GetAddressOf(System5Address.Status), 1, delegate() { wait = false; });
                        while (wait)
                        {
                            Thread.Sleep(300);
                            if (sTimer.ElapsedMilliseconds > 6000)
                            {
                                break;
                            }

                        }
                        if (sTimer.ElapsedMilliseconds > 6000)
                        {
                            break;
                        }


                    }

                    // The timeout path reports completion with _ImageAvailable left false.
                    if (sTimer.ElapsedMilliseconds > 6000)
                    {
                        Console.WriteLine("Bit not set");
                        _ImageAvailable = false;
                        bitmaptimer.Stop();
                        if (_debugEnable) Console.WriteLine("CommsManager -> JPG transfer finished in " + bitmaptimer.ElapsedMilliseconds + "ms");
                        if (OnInvokeAction != null)
                            OnInvokeAction(_GetImageCompleteEvent);
                    }
                    else
                    {
                        Console.WriteLine("Status Read Complete -> Elapsed " + bitmaptimer.ElapsedMilliseconds + "ms");
                        // With bit 512 set the value exceeds 511, so this starts the first block
                        // read.
                        if (GetValueOf(System5Address.Status) > 511)
                            ReadRegistersBGEvent(GetAddressOf(System5Address.JPEGBuffer), 26, BitmapReader);
                    }

                });

                statusReadTask.Start();

            });



           
        }

        

        /// <summary>
        /// Reset stops the stopwatch and zeroes its elapsed time; LoggerLoop restarts it on its
        /// next enabled pass.
        /// </summary>
        public static void ClearLog()
        {
            LogEnabled = false;
            _LogTimer.Reset();
            lock (_DataLog)
                _DataLog.Clear();
        }

        /// <summary>
        /// Read-modify-write: the read's completion runs on the comms thread with the fresh
        /// register value in _ModRegs, ORs in the bit (e.g. 0x0005 with bit 1 gives 0x0007) and
        /// queues a priority write that runs next.
        /// </summary>
        public static void SetBit(int Address, int BitNum, Action CompletedEvent)
        {
            ReadRegistersBGEvent(Address, 1, delegate {
                {
                    short[] data = { (short) (_ModRegs[Address] | (1 << BitNum)) };
                    WriteRegistersPriority(Address, 1, data, CompletedEvent);
                }
            });
        }

        /// <summary>
        /// Goes through the handle so both overloads share the connection check and the lookup.
        /// </summary>
        public static void SetBit(System5BitAddresses Address, Action CompletedEvent = null)
        {
            SetBit(_BitValues[(int)Address].Handle, CompletedEvent);
        }
        
        /// <summary>
        /// Not connected means the request is dropped and CompletedEvent never runs; an unknown
        /// handle is only reported in debug output.
        /// </summary>
        public static void SetBit(string BitHandle, Action CompletedEvent)
        {
            _LastHandle = "Bit:" + BitHandle;
            int Index = GetBitIndexFromHandle(BitHandle);

            if (!_Connected)
                return;

            if (Index != -1)
            {
                if (_debugEnable) Console.WriteLine("CommsManager -> Queuing BIT SET for " + BitHandle
                    + " at address "
                    + _BitValues[Index].Address
                    + " bit " + _BitValues[Index].BitNumber);

                SetBit(_BitValues[Index].Address, _BitValues[Index].BitNumber, CompletedEvent);

            }
            else
                if (_debugEnable) Console.WriteLine("CommsManager -> INVALID ADDRESS for " + BitHandle);


        }

        /// <summary>
        /// Same read-modify-write as SetBit with the bit masked out, e.g. 0x0007 with bit 1 cleared
        /// gives 0x0005.
        /// </summary>
        public static void ClearBit(int Address, int BitNum, Action CompletedEvent)
        {
            ReadRegistersBGEvent(Address, 1, delegate
            {
                {
                    short[] data = { (short)(_ModRegs[Address] & ~(1 << BitNum)) };

                    WriteRegistersPriority(Address, 1, data, CompletedEvent);
                }
            });
        }

        public static void ClearBit(System5BitAddresses Address, Action CompletedEvent)
        {
            ClearBit(_BitValues[(int)Address].Handle, CompletedEvent);
        }
        public static void ClearBit(string BitHandle, Action CompletedEvent)
        {
            _LastHandle = "Bit:" + BitHandle;
            int Index = GetBitIndexFromHandle(BitHandle);

            if (!_Connected)
                return;

            if (Index != -1)
            {
                if (_debugEnable) Console.WriteLine("CommsManager -> Queuing BIT CLEAR for " + BitHandle
                    + " at address " + _BitValues[Index].Address
                    + " bit " + _BitValues[Index].BitNumber);

                ClearBit(_BitValues[Index].Address, _BitValues[Index].BitNumber, CompletedEvent);

            }
            else
                if (_debugEnable) Console.WriteLine("CommsManager -> INVALID ADDRESS for " + BitHandle);
        }

        /// <summary>
        /// Checks the shadow copy only and queues no read; an unknown handle returns true.
        /// </summary>
        public static bool CheckBit(string BitHandle)
        {
            _LastHandle = "Bit:" + BitHandle;
            int Index = GetBitIndexFromHandle(BitHandle);
            bool BitCheck = true;

            if (Index != -1)
            {
                if ((_ModRegs[_BitValues[Index].Address] & (1 << _BitValues[Index].BitNumber)) == 0)
                    BitCheck = false;
            }

            return BitCheck;
        }
        public static bool CheckBit(System5BitAddresses Address)
        {
            return CheckBit(_BitValues[(int)Address].Handle);
        }


        /// <summary>
        /// Compares the decoded shadow value; on a mismatch it queues the write and a read-back, so
        /// a later call returns true once the read has completed.
        /// </summary>
        public static bool CheckSetRegister( System5Address Address, int value)
        {
            if (GetValueOf(Address) == value)
                return true;
            else
            {
                WriteRegister(Address, value, null );
                ReadRegister(Address, null);
                return false;
            }
            
        }

        /// <summary>
        /// Read blocks of registers option to run addr 1.
        /// </summary>
        /// <param name="StartAddr"></param>
        /// <param name="Length"></param>
        /// <param name="CompletedEvent"></param>
        public static void ReadRegisters(int StartAddr, int Length, Action CompletedEvent)
        {
            string CallingClass = "";

            // Trace through possible Request sources for comms... basically ignore the first value...)
            // also ignore anything called from bulkread and bulkwrite... (which should call commsbulk read and write)
            
            if (_debugEnable)
            {
                int frameCount = new StackTrace().FrameCount;
                for (int BackTrace = 1; BackTrace < frameCount; BackTrace++)
                {
                    var testClass = new StackTrace().GetFrame(BackTrace).GetMethod();
                    string ClassnameTest = testClass.ReflectedType.Name.ToLower();
                    if (ClassnameTest.Contains("bulkread"))
                    {
                        // Ignore
                    }
                    else if (ClassnameTest.Contains("bulkwrite"))
                    {
                        // Ignore
                    }
                    else  if (ClassnameTest.Contains("commsmanager"))
                    {
                        // Ignore
                    }
                    else
                    {
                        CallingClass = ClassnameTest;
                        break;
                    }
                }

            }

            // While disconnected the request is dropped and CompletedEvent never runs.
            if (!_Connected)
                return;

            // -1 is what a failed handle lookup returns.
            if ( StartAddr == -1 ) throw new NotSupportedException();

            if (_debugEnable && AllowDebugMessage(CallingClass))
            {
                System5Address[] Names = GetAddressOf(StartAddr);
                string Name = "";
                if (Names.Length != 0)
                    Name = Names[0].ToString();

                Console.WriteLine("CommsManager -> ("+ CallingClass + ") Queuing ADDRESS READ Request for " + Length + " values at address " + StartAddr + " (" + Name + ")"); 
            }

            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(1);

            // The slot is filled before the write pointer moves, both under LockObj, so the comms
            // thread never sees a half-written entry.
            CommandQueue[_CmdQWritePtr].Write = false;
            CommandQueue[_CmdQWritePtr].Address = StartAddr;
            CommandQueue[_CmdQWritePtr].Length = Length;
            CommandQueue[_CmdQWritePtr].OnCompleteAction = CompletedEvent;
            CommandQueue[_CmdQWritePtr].ActionOnCommsThread = false;
            CommandQueue[_CmdQWritePtr].RequestedFromClassName = CallingClass;

            CommandQueueLength++;
            _CmdQWritePtr++;

            // Wrap example: a write pointer at 1999 moves to 2000 and is reset to 0.
            if (_CmdQWritePtr == _maxQueueLength)
                _CmdQWritePtr = 0;

            Interlocked.Exchange(ref LockObj, 0);

        }

        /// <summary>
        /// Same as ReadRegisters, except the completion runs directly on the comms thread right
        /// after _ModRegs is updated, so it must return quickly; any priority write it queues runs
        /// before the rest of the queue.
        /// </summary>
        public static void ReadRegistersBGEvent(int StartAddr, int Length, Action CompletedEvent)
        {
            string CallingClass = "";

            // Trace through possible Request sources for comms... basically ignore the first value...)
            // also ignore anything called from bulkread and bulkwrite... (which should call commsbulk read and write)

            if (_debugEnable)
            {
                int frameCount = new StackTrace().FrameCount;
                for (int BackTrace = 1; BackTrace < frameCount; BackTrace++)
                {
                    var testClass = new StackTrace().GetFrame(BackTrace).GetMethod();
                    string ClassnameTest = testClass.ReflectedType.Name.ToLower();
                    if (ClassnameTest.Contains("bulkread"))
                    {
                        // Ignore
                    }
                    else if (ClassnameTest.Contains("bulkwrite"))
                    {
                        // Ignore
                    }
                    else if (ClassnameTest.Contains("commsmanager"))
                    {
                        // Ignore
                    }
                    else
                    {
                        CallingClass = ClassnameTest;
                        break;
                    }
                }

            }

            if (!_Connected)
                return;

            if (StartAddr == -1) throw new NotSupportedException();

            if (_debugEnable && AllowDebugMessage(CallingClass))
                Console.WriteLine("CommsManager -> Queuing ADDRESS READ Request for " + Length + " values at address " + StartAddr);

            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(1);

            CommandQueue[_CmdQWritePtr].Write = false;
            CommandQueue[_CmdQWritePtr].Address = StartAddr;
            CommandQueue[_CmdQWritePtr].Length = Length;
            CommandQueue[_CmdQWritePtr].OnCompleteAction = CompletedEvent;
            CommandQueue[_CmdQWritePtr].ActionOnCommsThread = true;
            CommandQueue[_CmdQWritePtr].RequestedFromClassName = CallingClass;

            CommandQueueLength++;
            _CmdQWritePtr++;

            if (_CmdQWritePtr == _maxQueueLength)
                _CmdQWritePtr = 0;

            Interlocked.Exchange(ref LockObj, 0);

        }

        public static void ReadRegister(System5Address AddressName, Action CompletedEvent = null)
        {
            if (!_Connected)
                return;

            // A 32-bit entry needs both registers so GetValueOf can join them.
            if (_AddressValues[(int) AddressName].IsInt)
                ReadRegisters(GetAddressOf(AddressName), 2, CompletedEvent);
            else
                ReadRegisters(GetAddressOf(AddressName), 1, CompletedEvent);
        }

        /// <summary>
        /// Queues a write whose completion goes through OnInvokeAction. Ranges that touch an
        /// address unsupported by the firmware are rerouted by WriteListMinVerCheckSplit and are
        /// not queued here.
        /// </summary>
        public static void WriteRegisters(int StartAddr, int Length, Int16[] Data, Action CompletedEvent)
        {
            string CallingClass = "";

            // Trace through possible Request sources for comms... basically ignore the first value...)
            // also ignore anything called from bulkread and bulkwrite... (which should call commsbulk read and write)
            if (_debugEnable)
            {
                int frameCount = new StackTrace().FrameCount;
                for (int BackTrace = 1; BackTrace < frameCount; BackTrace++)
                {
                    var testClass = new StackTrace().GetFrame(BackTrace).GetMethod();
                    string ClassnameTest = testClass.ReflectedType.Name.ToLower();
                    if (ClassnameTest.Contains("bulkread"))
                    {
                        // Ignore
                    }
                    else if (ClassnameTest.Contains("bulkwrite"))
                    {
                        // Ignore
                    }
                    else if (ClassnameTest.Contains("commsmanager"))
                    {
                        // Ignore
                    }
                    else
                    {
                        CallingClass = ClassnameTest;
                        break;
                    }
                }

            }


            if (!_Connected)
                return;

            if (StartAddr == -1) throw new NotSupportedException();

            if (_debugEnable && AllowDebugMessage(CallingClass))
            {
                System5Address[] Names = GetAddressOf(StartAddr);
                string Name = "";
                if (Names.Length != 0)
                    Name = Names[0].ToString();

                Console.WriteLine("CommsManager -> (" + CallingClass + ") Queuing ADDRESS WRITE Request for " + Length + " values at address " + StartAddr + " (" + Name + ")");
            }


            // Check if any address in the write list is Below the min FW version, and split it up/remove it as required.
            if (WriteListMinVerCheckSplit(false, false, StartAddr, Length, Data, CompletedEvent))
                return;


            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(0);

            CommandQueue[_CmdQWritePtr].Write = true;
            CommandQueue[_CmdQWritePtr].Address = StartAddr;
            CommandQueue[_CmdQWritePtr].Length = Length;
            CommandQueue[_CmdQWritePtr].OnCompleteAction = CompletedEvent;
            // The data is copied, so the caller may reuse or change its array after the call.
            CommandQueue[_CmdQWritePtr].Data = (short[])Data.Clone();
            CommandQueue[_CmdQWritePtr].ActionOnCommsThread = false;

            CommandQueueLength++;
            _CmdQWritePtr++;

            if (_CmdQWritePtr == _maxQueueLength)
                _CmdQWritePtr = 0;

            Interlocked.Exchange(ref LockObj, 0);

        }

        /// <summary>
        /// Used for the second half of read-modify-write sequences. Called from a comms-thread
        /// completion, the finishing command still occupies the read slot, so the write lands in
        /// the priority ring and runs straight after it.
        /// </summary>
        public static void WriteRegistersPriority(int StartAddr, int Length, Int16[] Data, Action CompletedEvent)
        {
            if (!_Connected)
                return;

            if (StartAddr == -1) throw new NotSupportedException();

            // Check if any address in the write list is Below the min FW version, and split it up/remove it as required.
            if (WriteListMinVerCheckSplit(true, false, StartAddr, Length, Data, CompletedEvent))
                return;

            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(0);


            
            // If the main queue has pending commands, use the priority queue, otherwise queue directly
            if ((_CmdQReadPtr != _CmdQWritePtr))
            {
                // Priority entries only move into the main queue when a main command completes, so
                // this branch needs a pending main command; with an empty main queue the write
                // goes to the main queue directly.
                CommandPriorityQueue[_CmdPQWritePtr].Write = true;
                CommandPriorityQueue[_CmdPQWritePtr].Address = StartAddr;
                CommandPriorityQueue[_CmdPQWritePtr].Length = Length;
                CommandPriorityQueue[_CmdPQWritePtr].OnCompleteAction = CompletedEvent;
                CommandPriorityQueue[_CmdPQWritePtr].Data = (short[])Data.Clone();
                CommandPriorityQueue[_CmdPQWritePtr].ActionOnCommsThread = false;

                _CmdPQWritePtr++;

                if (_CmdPQWritePtr == _maxPriorityQueueLength)
                    _CmdPQWritePtr = 0;
            }
            else
            {
                CommandQueue[_CmdQWritePtr].Write = true;
                CommandQueue[_CmdQWritePtr].Address = StartAddr;
                CommandQueue[_CmdQWritePtr].Length = Length;
                CommandQueue[_CmdQWritePtr].OnCompleteAction = CompletedEvent;
                CommandQueue[_CmdQWritePtr].Data = (short[])Data.Clone();
                CommandQueue[_CmdQWritePtr].ActionOnCommsThread = false;

                _CmdQWritePtr++;

                if (_CmdQWritePtr == _maxQueueLength)
                    _CmdQWritePtr = 0;

                CommandQueueLength++;
                
            }

          

            Interlocked.Exchange(ref LockObj, 0);

        }

        /// <summary>
        /// Write variant whose completion runs directly on the comms thread.
        /// </summary>
        public static void WriteRegistersBGEvent(int StartAddr, int Length, Int16[] Data, Action CompletedEvent)
        {
            if (!_Connected)
                return;

            if (StartAddr == -1) throw new NotSupportedException();

            if (_debugEnable) Console.WriteLine("CommsManager -> Queuing ADDRESS WRITE Request for " + Length + " values at address " + StartAddr);

            // Check if any address in the write list is Below the min FW version, and split it up/remove it as required.
            if (WriteListMinVerCheckSplit(false, true, StartAddr, Length, Data, CompletedEvent))
                return;


            while (Interlocked.Exchange(ref LockObj, 1) == 1)
                while (LockObj == 1)
                    Thread.Sleep(1);

            CommandQueue[_CmdQWritePtr].Write = true;
            CommandQueue[_CmdQWritePtr].Address = StartAddr;
            CommandQueue[_CmdQWritePtr].Length = Length;
            CommandQueue[_CmdQWritePtr].OnCompleteAction = CompletedEvent;
            CommandQueue[_CmdQWritePtr].Data = (short[])Data.Clone();
            CommandQueue[_CmdQWritePtr].ActionOnCommsThread = true;
            
            CommandQueueLength++;
            _CmdQWritePtr++;

            if (_CmdQWritePtr == _maxQueueLength)
                _CmdQWritePtr = 0;

            Interlocked.Exchange(ref LockObj, 0);

        }

        /// <summary>
        /// Chooses the encoding from the table entry: 32-bit values split into two words, words are
        /// cast to short, and byte types are merged into the current register by read-modify-write.
        /// </summary>
        public static void WriteRegister(System5Address AddressName, int Value, Action CompletedEvent = null)
        {
            int Addr;

            int AddressIndex = -1;

            if (!_Connected)
                return;

            AddressIndex = (int)AddressName;

            // Below MinFirmware no write is sent; a read is queued so CompletedEvent still runs
            // and the shadow copy takes the default.
            if (_FWVer < _AddressValues[AddressIndex].MinFirmware)
            {
                ReadRegister(AddressName, CompletedEvent);
                return;
            }
            if (AddressIndex == -1)
                return;

            Addr = _AddressValues[AddressIndex].Address;

            if (_AddressValues[AddressIndex].IsInt)
            {
                // On a little-endian machine the low word comes first, matching GetValueOf; e.g.
                // 70000 = 0x00011170 becomes 0x1170 then 0x0001.
                byte[] intval = BitConverter.GetBytes(Value);
                short[] shortval = new short[2];
                shortval[0] = BitConverter.ToInt16(intval, 0);
                shortval[1] = BitConverter.ToInt16(intval, 2);

                WriteRegisters(Addr, 2, shortval, CompletedEvent);
            }
            else if (_AddressValues[AddressIndex].IsChar == false)
            {
                // Values outside the short range keep only their low 16 bits, e.g. 70000 becomes
                // 4464.
                WriteRegisters(Addr, 1, new short[] { (short)Value }, CompletedEvent);
            }
            else
            {
                // The register is read first so the other byte of the register keeps its current
                // value.
                ReadRegistersBGEvent(Addr, 1, delegate
                {
                    {
                        // Add value to current memory map...
                        short tempData = _ModRegs[Addr];
                        short sendValue = 0;
                        short Val = (short)Value;

                        if (_AddressValues[AddressIndex].IsChar == false)
                        {
                            sendValue = Val;
                        }
                        else
                        {
                            // Example with register 0x1234 and value 0x41: upper gives 0x4134,
                            // lower gives 0x1241.
                            if (_AddressValues[AddressIndex].IsUpper == true)
                                sendValue = (short)((tempData & 0xFF) + ((Val << 8)));
                            else
                                sendValue = (short)((tempData & 0xFF00) + Val);
                        }
                        // Queued from the comms thread, so it runs straight after the read and no
                        // other queued command can change the register in between.
                        WriteRegistersPriority(Addr, 1, new short[] { sendValue }, CompletedEvent);
                    }
                });
            }
        }

        /// <summary>
        /// Calls OnEnterWaitAction when the command queue is not empty. Then calls OnExitWaitAction when the command queue becomes empty. 
        /// </summary>
        /// <param name="OnEmptyAction"></param>
        public static void WaitForEmptyQueue(Action OnEmptyAction)
        {
            if (OnEnterWaitAction != null)
                OnEnterWaitAction();

            _queueExitAction = OnEmptyAction;
            _waitingQueueProcess = true;            
        }

        public static void ShowModbusMonitor()
        {
            ModbusViewWindow window = new ModbusViewWindow();
            // Forcing a collection when the window closes.
            window.Closed += ModbusViewWindow_Closed;
            window.Show();
        }

        private static void ModbusViewWindow_Closed(object sender, EventArgs e)
        {
            GC.Collect();
        }


        /// <summary>
        /// Exact, case-sensitive comparison; callers pass lowercase names from the stack walk.
        /// </summary>
        private static bool AllowDebugMessage(string className)
        {
            for (int i = 0; i < NoDebugNames.Length; i++)
            {
                if (className == NoDebugNames[i])
                    return false;
            }
            return true;
        }


        /// <summary>
        /// Runs on the comms thread after each 26-register JPEGBuffer read. Status bit 512 means
        /// the block holds data and bit 256 means more follows. Each of the first 24 words yields
        /// two bytes, high byte first, except counter positions 0..3 and 347..360, which are
        /// skipped.
        /// </summary>
        private static void BitmapReader()
        {
            // A RequestImage in progress sets this, so a callback left from an earlier chain does
            // nothing.
            if (_imageStop)
                return;

            _rCount++;
            int status = GetValueOf(System5Address.Status);
            int jpgbuf = GetAddressOf(System5Address.JPEGBuffer);
            

            

            if ((status & 512) > 0)
            {
                Console.Write(bitmaptimer.ElapsedMilliseconds + "ms Request No: " + _rCount);

                _bCount++;
                Console.Write("  - Has Data block " + _bCount);
                Console.WriteLine();
                for (int i = 0; i < 24; i++)
                {
                    // This does some subtraction of the header data...

                    if (_ImageWordCounter >= 4 && (_ImageWordCounter < 347 || _ImageWordCounter > 360))
                    {
                        // Stops once fewer than three free bytes remain and reports completion
                        // with no image.
                        if (_imageDataPointer + 3 > _imagedata.Length)
                        {
                            if (_debugEnable)
                                Console.WriteLine("CommsManager -> JPG too large");

                            _ImageAvailable = false;
                            bitmaptimer.Stop();

                            _rCount = 0;
                            _bCount = 0;

                            if (OnInvokeAction != null)
                                OnInvokeAction(_GetImageCompleteEvent);
                            return;
                        }
                        _imagedata[_imageDataPointer++] = (byte)((_ModRegs[jpgbuf + i] >> 8));
                        _imagedata[_imageDataPointer++] = (byte)((_ModRegs[jpgbuf + i]) & 0xFF);
                    }

                    _ImageWordCounter++;
                }
            }
            // The next block is queued from a pool task after 2 ms rather than from this callback;
            // chaining stops after 25000 ms.
            if ( (status & 256) > 0 && bitmaptimer.ElapsedMilliseconds < 25000)
            {
                {
                    var bitmapReadTask = new Task(delegate
                    {
                        Thread.Sleep(2);

                        ReadRegistersBGEvent(jpgbuf, 26, BitmapReader);
                    });

                    bitmapReadTask.Start();

                }
            }
            else
            {
                ReadRegistersBGEvent(jpgbuf, 26, null);

                Console.Write(bitmaptimer.ElapsedMilliseconds + "ms Request No: " + _rCount);
                Console.Write("  - Image Done");
                Console.WriteLine();


                // Reaching here without bit 256, or after the time limit, marks the buffered bytes
                // as the finished image.
                _ImageAvailable = true;

                bitmaptimer.Stop();

                _rCount = 0;
                _bCount = 0;
                if (_debugEnable) Console.WriteLine("CommsManager -> JPG transfer finished in " + bitmaptimer.ElapsedMilliseconds + "ms");
                if (OnInvokeAction != null)
                    OnInvokeAction(_GetImageCompleteEvent);
            }
        }

        /// <summary>
        /// Runs on _RestartThread; the stop can take up to about two seconds before the start.
        /// </summary>
        private static void DoRestart()
        {
            if (_debugEnable) Console.WriteLine("CommsManager -> Restarting threads");
            StopBGConnectionManager();
            StartBGConnectionManager();
        }


        /// <summary>
        /// Returns false and queues nothing when no address in the range is below the firmware
        /// version. Otherwise it queues each contiguous run of supported addresses as a write
        /// followed by a one-register read of the skipped address; only the last run carries
        /// CompletedEvent. Example: start 100, length 5, 102 unsupported gives write 100..101, read
        /// 102, write 103..104.
        /// </summary>
        private static bool WriteListMinVerCheckSplit(bool usePriorityQueue, bool BackgroundEvent, int StartAddr, int Length, Int16[] Data, Action CompletedEvent)
        {
            bool FoundBadAddress = false;
            int num = _minVerAddrs.Count;
            for (int i = 0; i < num; i++)
                if (_minVerAddrs[i].Address >= StartAddr && _minVerAddrs[i].Address < StartAddr + Length)
                    FoundBadAddress = true;

            // In priority mode the lock is held for the whole split, and priority slots are
            // written directly, since calling WriteRegistersPriority here would wait on the lock
            // this call holds.
            if (usePriorityQueue)
            {
                while (Interlocked.Exchange(ref LockObj, 1) == 1)
                    while (LockObj == 1)
                        Thread.Sleep(0);
            }
            
            if (FoundBadAddress)
            {
                if (_debugEnable)
                    Console.WriteLine("CommsManager -> Write list contains register not supported in current firmware, Splitting");

                List<Int16> VerifiedList = new List<short>();

                VerifiedList.Clear();

                int EndAddress = StartAddr + Length;
                int NewStartAddr = StartAddr;

                for (int testAddr = StartAddr; testAddr < EndAddress; testAddr++)
                {
                    bool addrOK = true;
                    for (int i = 0; i < num; i++)
                    {
                        if (_minVerAddrs[i].Address == testAddr)
                        {
                            addrOK = false;
                            break;
                        }
                    }
                    
                    if (addrOK)
                    {
                        // OK
                        if (VerifiedList.Count == 0)
                            NewStartAddr = testAddr;
                        
                        // Data is indexed by the offset from the original start, so each run keeps
                        // its own values.
                        VerifiedList.Add(Data[testAddr - StartAddr]);
                        
                    }
                    else
                    {
                        // BAD ... Write it and start again... ignore the error address

                        if (VerifiedList.Count > 0)
                        {
                            if (usePriorityQueue)
                            {
                                CommandPriorityQueue[_CmdPQWritePtr].Write = true;
                                CommandPriorityQueue[_CmdPQWritePtr].Address = NewStartAddr;
                                CommandPriorityQueue[_CmdPQWritePtr].Length = VerifiedList.Count;
                                CommandPriorityQueue[_CmdPQWritePtr].OnCompleteAction = null;
                                CommandPriorityQueue[_CmdPQWritePtr].Data = VerifiedList.ToArray();
                                CommandPriorityQueue[_CmdPQWritePtr].ActionOnCommsThread = false;

                                _CmdPQWritePtr++;

                                if (_CmdPQWritePtr == _maxPriorityQueueLength)
                                    _CmdPQWritePtr = 0;

                                // The read of the skipped address lets OnAllModReg put the default
                                // value into the shadow copy.
                                CommandPriorityQueue[_CmdPQWritePtr].Write = false;
                                CommandPriorityQueue[_CmdPQWritePtr].Address = testAddr;
                                CommandPriorityQueue[_CmdPQWritePtr].Length = 1;
                                CommandPriorityQueue[_CmdPQWritePtr].OnCompleteAction = null;
                                CommandPriorityQueue[_CmdPQWritePtr].Data = new Int16[0];
                                CommandPriorityQueue[_CmdPQWritePtr].ActionOnCommsThread = false;

                                _CmdPQWritePtr++;

                                if (_CmdPQWritePtr == _maxPriorityQueueLength)
                                    _CmdPQWritePtr = 0;

                            }
                            else
                            {
                                // Each run holds only supported addresses, so the nested check in
                                // these calls returns false and they queue normally.
                                if (BackgroundEvent)
                                    WriteRegistersBGEvent(NewStartAddr, VerifiedList.Count, VerifiedList.ToArray(), null);
                                else
                                    WriteRegisters(NewStartAddr, VerifiedList.Count, VerifiedList.ToArray(), null);

                                ReadRegisters(testAddr, 1, null);
                            }

                        }

                        VerifiedList.Clear();
                    }
                }

                // write last stack...
                if (VerifiedList.Count > 0)
                {
                    if (usePriorityQueue)
                    {
                        CommandPriorityQueue[_CmdPQWritePtr].Write = true;
                        CommandPriorityQueue[_CmdPQWritePtr].Address = NewStartAddr;
                        CommandPriorityQueue[_CmdPQWritePtr].Length = VerifiedList.Count;
                        CommandPriorityQueue[_CmdPQWritePtr].OnCompleteAction = CompletedEvent;
                        CommandPriorityQueue[_CmdPQWritePtr].Data = VerifiedList.ToArray();
                        CommandPriorityQueue[_CmdPQWritePtr].ActionOnCommsThread = false;

                        _CmdPQWritePtr++;

                        if (_CmdPQWritePtr == _maxPriorityQueueLength)
                            _CmdPQWritePtr = 0;
                    }
                    else
                    {
                        if (BackgroundEvent)
                            WriteRegistersBGEvent(NewStartAddr, VerifiedList.Count, VerifiedList.ToArray(), CompletedEvent);
                        else
                            WriteRegisters(NewStartAddr, VerifiedList.Count, VerifiedList.ToArray(), CompletedEvent);
                    }
                }
                else
                {
                    // No supported address remained, so a one-register read of register 1 carries
                    // CompletedEvent so it still runs.
                    if (usePriorityQueue)
                    {

                        CommandPriorityQueue[_CmdPQWritePtr].Write = false;
                        CommandPriorityQueue[_CmdPQWritePtr].Address = 1;
                        CommandPriorityQueue[_CmdPQWritePtr].Length = 1;
                        CommandPriorityQueue[_CmdPQWritePtr].OnCompleteAction = CompletedEvent;
                        CommandPriorityQueue[_CmdPQWritePtr].Data = new Int16[0];
                        CommandPriorityQueue[_CmdPQWritePtr].ActionOnCommsThread = false;

                        _CmdPQWritePtr++;

                        if (_CmdPQWritePtr == _maxPriorityQueueLength)
                            _CmdPQWritePtr = 0;
                    }
                    else
                    {
                        ReadRegisters(1, 1, CompletedEvent);
                    }
                }
            }
            if (usePriorityQueue)
                Interlocked.Exchange(ref LockObj, 0);

            return FoundBadAddress;
        }


        /// <summary>
        /// Polls every 5 ms while enabled and every 250 ms while disabled. When the timer passes
        /// _NextLog it advances by one interval and queues a 308-register read starting at
        /// TReading, decoded by NewLogReadyNewMethod; while disconnected it adds a zero placeholder
        /// entry instead.
        /// </summary>
        private static void LoggerLoop()
        {
            if (_debugEnable) Console.WriteLine("CommsManager -> Log Thread Started");
            if (_LogTimer == null)
            {
                _LogTimer = new Stopwatch();
                _LogTimer.Stop();
            }

            if ( _DataLog == null )
                _DataLog = new List<LogEntryStruct>();

            // Goes through the property, which changes nothing when logging is already off.
            LogEnabled = false;

            DateTime timestamp = DateTime.Now;
            bool StartTimer = false;

            while (_RunBgThread)
            {
                if (!_LogEnabled)
                {
                    _LogTimer.Stop();
                    Thread.Sleep(250);
                    StartTimer = false;
                }
                else
                {
                    _LogTimer.Start();
                    // First enabled pass: -1 makes the first read due at once.
                    if ( StartTimer == false)
                    {
                        SetLogInterval();
                        
                        _NextLog = -1;

                        

                        StartTimer = true;
                    }

                    if (_LogTimer.ElapsedMilliseconds > _NextLog)
                    {
                        // Advancing by the interval rather than from now keeps a fixed cadence;
                        // e.g. with 100 ms and the timer at 350, reads come back to back at due
                        // times 99, 199 and 299 until it catches up.
                        _NextLog += _LogInterval;

                    if (_Connected)
                    {
                        // DateTime.Compare below 1 means the stored time has been reached, so
                        // these extra reads happen at most once every 1.5 s.
                        if (DateTime.Compare(timestamp, DateTime.Now) < 1)
                        {
                            ReadRegisters(GetAddressOf(System5Address.Det1Emiss), 2, null);
                            ReadRegister(System5Address.ResponseT, null);
                            timestamp = DateTime.Now.AddSeconds(1.5);
                        }

                        // The completion runs on the comms thread with _ModRegs already updated
                        // from this block.
                        ReadRegistersBGEvent(GetAddressOf(System5Address.TReading), 308, NewLogReadyNewMethod);
                    }
                    else
                    {
                        _DataLog.Add(new LogEntryStruct
                        {
                            Connected = false,
                            LogValue = 0,
                            LogD1Val = 0,
                            LogD2Val = 0,
                            LogAmbient = 0,
                            LogTimeTicks = DateTime.Now.Ticks,
                        });
                    }
                }

                    // Check the size of the log and delete if too long...
                    if (_DataLog.Count > LogOverflowCount)
                    {
                        // The snapshot is converted off this thread, so logging continues while
                        // LogOverflow runs.
                        LogEntryStruct[]  logArray;
                        lock (_DataLog)
                        {
                            logArray = _DataLog.ToArray();
                            _DataLog.Clear();
                        }
                        Task.Factory.StartNew(() =>
                        {
                            DataLogItem[] logEntries = new DataLogItem[logArray.Length];
                            for (int i = 0; i < logEntries.Length; i++)
                            {
                                DataLogItem newItem = new DataLogItem(new DateTime(logArray[i].LogTimeTicks),
                                    logArray[i].LogValue / 10.0f, logArray[i].LogD1Val / 10.0f, logArray[i].LogD2Val / 10.0f,
                                    logArray[i].LogAmbient / 10.0f, (UInt16)logArray[i].LogSignal,
                                    (UInt16)logArray[i].LogD1Emiss, (UInt16)logArray[i].LogD2Emiss, logArray[i].Connected);

                                logEntries[i] = newItem;
                            }

                            if (LogOverflow != null)
                                LogOverflow(logEntries);

                        });
                    }
                    else
                    {
                        Thread.Sleep(5);
                    }
                }

            }
            if (_debugEnable) Console.WriteLine("CommsManager -> Log Thread finished");
        }

        /// <summary>
        /// Appends one entry from the current shadow values, without signal or emissivity and
        /// without taking the list lock.
        /// </summary>
        private static void NewLogReady()
        {
            _DataLog.Add(new LogEntryStruct
            {
                Connected = true,
                LogValue = GetValueOf(System5Address.TReading),
                LogAmbient = GetValueOf(System5Address.AReading),
                LogD1Val = GetValueOf(System5Address.Det1Reading),
                LogD2Val = GetValueOf(System5Address.Det2Reading),
                LogTimeTicks = DateTime.Now.Ticks
            }
            );
        }

        private static void SetLogInterval()
        {
            // 50 ms per ResponseT unit, clamped: ResponseT 3 gives 150, 0 gives 50, 10 gives 500,
            // capped to 400.
            _LogInterval = 50 * GetValueOf(System5Address.ResponseT);
            if (_LogInterval < 50)
                _LogInterval = 50;
            if (_LogInterval > 400)
                _LogInterval = 400;
        }

        /// <summary>
        /// Reads new entries from the instrument's 100-entry output rings. OutDataPointer is the
        /// ring position after the last entry; the difference from _previousLog, wrapped by 100, is
        /// the number of new entries.
        /// </summary>
        private static void NewLogReadyNewMethod()
        {
           

            // unload the data...
            int LogEntry = GetValueOf(System5Address.OutDataPointer);
            
            // After a reset the first call only takes a baseline, so newLogs is 0 and nothing is
            // added.
            if (_previousLog == -1)
                _previousLog = LogEntry;

            int newLogs = LogEntry - _previousLog;
            int tempData = GetValueOf(System5Address.AReading);
            int SignalStrength = GetValueOf(System5Address.Signal);
            int D1Emiss = GetValueOf(System5Address.Det1Emiss);
            int D2Emiss = GetValueOf(System5Address.Det2Emiss);
            
            // Wrap example: previous 97 and current 3 give 3 + 100 - 97 = 6 entries, at positions
            // 97, 98, 99, 0, 1, 2.
            if (LogEntry < _previousLog)
                newLogs = LogEntry + _outBufferSize - _previousLog;

            if (_DataLog.Count == 0)
                _logStartTicks = DateTime.Now.Ticks;

            for (int i = 0; i < newLogs; i++)
            {
                // Get the log entry...  _ModRegs
                int pntr = _previousLog + i;
                if (!(pntr < _outBufferSize ))
                     {
                         pntr -= _outBufferSize;
                }

                int modbusAddr = GetAddressOf(System5Address.OutDataStart) + pntr;
                int modbusD1Addr = GetAddressOf(System5Address.Det1OutDataStart) + pntr;
                int modbusD2Addr = GetAddressOf(System5Address.Det2OutDataStart) + pntr;

                int logData = GetModbusValue(modbusAddr);
                int logD1Data = GetModbusValue(modbusD1Addr);
                int logD2Data = GetModbusValue(modbusD2Addr);

                 // Entries are backdated by one ResponseT value in milliseconds each; with 6 new
                 // entries and ResponseT 3 the first is stamped now minus 18 ms and the last now
                 // minus 3 ms.
                 _logLastTicks = DateTime.Now.Ticks - (newLogs - i) * TimeSpan.FromMilliseconds(GetValueOf(System5Address.ResponseT)).Ticks;

                lock (_DataLog)
                    _DataLog.Add(new LogEntryStruct
                    {
                        Connected = true,
                        LogValue = logData,
                        LogAmbient = tempData,
                        LogD1Val = logD1Data,
                        LogD2Val = logD2Data,
                        LogD1Emiss = D1Emiss,
                        LogD2Emiss = D2Emiss,
                        LogSignal = SignalStrength,
                        LogTimeTicks = _logLastTicks
                    }
                        );
            }
            _previousLog = LogEntry;

            SetLogInterval();
            
        }

        /// <summary>
        /// Ticks every 500 ms while _RunBgThread is set. If the comms thread has not reset the
        /// counter for more than 20 ticks, it marks the link down, aborts that thread, waits for it
        /// to die and starts a new one; pause requests are counted down here.
        /// </summary>
        private static void WatchdogLoop()
        {
            if (_debugEnable) Console.WriteLine("Watchdog -> Watchdog thread starting");
            
            int maxWaitSeconds = _watchdogTimeoutSeconds * 4;

            Interlocked.Exchange(ref _watchdogCount, 0);

            while (_RunBgThread)
            {

                if (_PauseThreads)
                {
                    // While this countdown runs the counter is not incremented, so a paused comms
                    // thread is not treated as hung.
                    while (_PauseThreadsTimer > 0)
                    {
                        Thread.Sleep(1000);
                        Interlocked.Decrement(ref _PauseThreadsTimer);
                    }
                    _PauseThreads = false;
                }

                Interlocked.Increment(ref _watchdogCount);

                if (_watchdogCount > maxWaitSeconds)
                {
                    if( _debugEnable) Console.WriteLine("Watchdog -> Watchdog TIMEOUT");
                    if (_debugEnable) Console.WriteLine("Watchdog -> Aborting Comms thread");

                    _Connected = false;

                    // The abort surfaces in BGConnectionLoop as ThreadAbortException, whose
                    // finally block disconnects the instrument.
                    _BgManagerThread.Abort();

                    Thread.Sleep(500);
                    if (_BgManagerThread != null)
                    {
                        while (_BgManagerThread.IsAlive)
                            Thread.Sleep(500);
                    }
                    _BgManagerThread = null;
                    
                    if (_debugEnable) Console.WriteLine("Watchdog -> Restarting Comms thread");

                    // The new comms thread finds _watchdogThread still set and does not start a
                    // second watchdog.
                    StartBGConnectionManager();
                    Interlocked.Exchange(ref _watchdogCount, 0);
                    
                }
                Thread.Sleep(500);

            }
            if (_debugEnable) Console.WriteLine("Watchdog -> Watchdog thread finished");
            // Cleared so the next comms thread started after a full stop creates a new watchdog.
            _watchdogThread = null;
        }

        /// <summary>
        /// Connection state machine on the comms thread. Each pass resets the watchdog, waits up to
        /// WatchdogWait ms for queued work, recomputes the queue length and runs one state step; on
        /// exit it fires pending wait actions and disconnects.
        /// </summary>
        private static void BGConnectionLoop()
        {

            if (_debugEnable) Console.WriteLine("CommsManager -> Comms Thread Started");
            
            ConnectionStates state = ConnectionStates.Connecting;
            // A thread started while _Connected is still set exits here before the try block; the
            // stop and watchdog paths clear the flag before restarting.
            if (_Connected)
                return;

            short ModbusData = 0;
            int WatchdogWait = 100;

            int queueReadSpeed = 0;

            if (_watchdogThread == null)
            {
                _watchdogThread = new Thread(new ThreadStart(WatchdogLoop));
                _watchdogThread.IsBackground = true;
                _watchdogThread.Start();
            }

            try
            {
                while (_RunBgThread)
                {

                    if (_PauseThreads)
                        while (_PauseThreads)
                            Thread.Sleep(200);

                    // The idle wait sets the pace: 1000 ms between connect attempts, 2500 ms
                    // between monitor reads, 100 ms after losing the link, 2000 ms after
                    // disconnecting.
                    DateTime waitTime = DateTime.Now.AddMilliseconds(WatchdogWait);

                    // Reset the watchdog  used to monitor thread hang.
                    Interlocked.Exchange(ref _watchdogCount, 0);

                    // Process any new items first...
                    
                    if (state != ConnectionStates.Disconnecting)
                    {
                        if (_CmdQReadPtr != _CmdQWritePtr)
                            state = ConnectionStates.ProcessQueue;

                        if (_CmdPQReadPtr != _CmdPQWritePtr)
                            state = ConnectionStates.ProcessQueue;


                        // Polls every millisecond for new work until the wait time passes; this is
                        // also where a pending WaitForEmptyQueue is completed while the queue
                        // stays empty.
                        while (state != ConnectionStates.ProcessQueue)
                        {
                            if (DateTime.Compare(waitTime, DateTime.Now) < 0)
                            {
                                break;
                            }

                            if (_CmdQReadPtr != _CmdQWritePtr)
                                state = ConnectionStates.ProcessQueue;

                            if (_CmdPQReadPtr != _CmdPQWritePtr)
                                state = ConnectionStates.ProcessQueue;

                            if (!_RunBgThread)
                                break;


                            if (_waitingQueueProcess)
                            {
                                if (state != ConnectionStates.ProcessQueue)
                                {
                                    _waitingQueueProcess = false;
                                    if (_Connected)
                                    {
                                        if (OnExitWaitAction != null)
                                            OnExitWaitAction();

                                        if (_queueExitAction != null && OnInvokeAction != null)
                                            OnInvokeAction(_queueExitAction);
                                    }
                                }
                            }

                            Thread.Sleep(1);
                        }



                    }

                    // Reset the watchdog for the thread.
                    Interlocked.Exchange(ref _watchdogCount, 0);


                    // Example: write pointer 5 and read pointer 1995 give 5 + 2000 - 1995 = 10
                    // pending.
                    if (_CmdQWritePtr < _CmdQReadPtr)
                    {
                        CommandQueueLength = (_CmdQWritePtr + _maxQueueLength) - _CmdQReadPtr;
                    }
                    else
                    {
                        CommandQueueLength = _CmdQWritePtr - _CmdQReadPtr;
                    }


                    if (!_RunBgThread)
                        break;

                    switch (state)
                    {
                        // TryConnect only opens the socket; Monitoring decides on the next pass
                        // whether the link is up.
                        case ConnectionStates.Connecting:
                            WatchdogWait = 1000;
                            TryConnect();
                            state = ConnectionStates.Monitoring;
                            break;

                        // Every queued command is dropped with no completion, then the instrument
                        // is closed and the next state reconnects.
                        case ConnectionStates.Disconnecting:
                            WatchdogWait = _maxQueueLength;
                            CommandQueueLength = 0;
                            _CmdQReadPtr = 0;
                            _CmdQWritePtr = 0;
                            // Priority entries drain only behind a main-queue command, so they go too.
                            _CmdPQReadPtr = _CmdPQWritePtr;
                            TryDisconnect();
                            state = ConnectionStates.Connecting;
                            break;

                        // With an instrument, pending work switches to ProcessQueue; otherwise it
                        // checks IsConnected and, on a new connection, queues the connection setup
                        // before sending a register-1 read as a keep-alive.
                        case ConnectionStates.Monitoring:
                            if (_Instrument != null)
                            {
                                if (CommandQueueLength > 0)
                                {
                                    state = ConnectionStates.ProcessQueue;
                                    break;
                                }
                                /*
                                 * Below is the monitor code - essentially we are checking on the connection here
                                 * by determining if it is connected, then reading a single register to see if the connection
                                 * is actually alive....
                                 */

                                WatchdogWait = 2500;
                                bool connectTest = _Instrument.IsConnected;

                                if (_Connected == false)
                                {
                                    // Newly connected - set the calibration pass
                                    if (connectTest == true)
                                    {
                                        // Set before queuing, because the enqueue methods drop
                                        // requests while _Connected is false.
                                        _Connected = connectTest;
                                        if (_debugEnable) Console.WriteLine("CommsManager -> New Connection, Setting cal password");
                                        byte[] calPassArray = Encoding.ASCII.GetBytes(_calPassword);
                                        Int16[] calPassArrayShort = new Int16[calPassArray.Length / 2];
                                        for (int i = 0; i < calPassArrayShort.Length; i++)
                                            calPassArrayShort[i] = BitConverter.ToInt16(calPassArray, 2 * i);

                                        WriteRegisters(GetAddressOf(System5Address.CalPwdStart), calPassArrayShort.Length, calPassArrayShort,
                                            delegate
                                            {
                                                if (_debugEnable) Console.WriteLine("CommsManager -> Cal password Set");
                                            });

                                        // The password is written twice; only this second
                                        // completion sets _pwdSet, so isConnected turns true after
                                        // both writes.
                                        WriteRegisters(GetAddressOf(System5Address.CalPwdStart), calPassArrayShort.Length, calPassArrayShort,
                                            delegate
                                            {
                                                _pwdSet = true;
                                            });



                                        // Initial load the entire mod reg (take the 500...)
                                        if (_debugEnable) Console.WriteLine("CommsManager -> New connection, loading registers 1 to 200");
                                        // Five 100-register reads cover registers 1..500, queued
                                        // after the password writes so they run in that order.
                                        for (int i = 1; i < 500; i += 100)
                                            ReadRegisters(i, 100, null);

                                        ReadRegister(System5Address.SubVersion, null);
                                        // The completion goes through OnInvokeAction, so the
                                        // version parse, any re-Init and OnNewConnection run on
                                        // that thread, not here.
                                        ReadRegister(System5Address.FWVersion, delegate
                                        {
                                            // en-GB parsing keeps '.' as the decimal separator
                                            // whatever the system culture; e.g. 3 and 12 give
                                            // 3.12.
                                            double newVer = double.Parse(GetValueOf(System5Address.FWVersion).ToString() + "."
                                                + GetValueOf(System5Address.SubVersion).ToString(), UkCultureInfo);
                                            if (newVer != _FWVer)
                                            {
                                                _FWVer = newVer;
                                                Console.WriteLine("CommsManager -> FIRMWARE SETTINGS Changing to use Version " + _FWVer +" addresses");
                                                // Init resets these too; a wait or a log in progress goes on.
                                                bool waiting = _waitingQueueProcess, logging = _LogEnabled, logWrites = _LogWrites;
                                                // Rebuilds the tables and the unsupported-address
                                                // list for the new version, using the stored
                                                // resource text if one was given.
                                                Init();
                                                _waitingQueueProcess = waiting;
                                                _LogEnabled = logging;
                                                _LogWrites = logWrites;
                                            }
                                            
                                            if (OnNewConnection != null)
                                                OnNewConnection();
                                        });



                                    }
                                }
                                _Connected = connectTest;

                                if (_Connected == false)
                                {
                                    WatchdogWait = 100;
                                    state = ConnectionStates.Disconnecting;
                                }
                                else
                                {
                                    if (_debugEnable) Console.WriteLine("CommsManager -> Monitor Request");
                                    // Only the link is checked; the value is not copied into
                                    // _ModRegs.
                                    _Instrument.Read(1, out ModbusData);

                                }

                            } else
                            {
                                state = ConnectionStates.Connecting;
                            }


                            break;

                        // Executes the command at the read pointer until the main ring is empty. A
                        // lost link is reopened and counted, giving up after five attempts; a
                        // failed command is retried after 700 ms unless a ping also fails.
                        case ConnectionStates.ProcessQueue:

                            int AttemptCount = 0;

                            while (_CmdQReadPtr != _CmdQWritePtr)
                            {
                                Interlocked.Exchange(ref _watchdogCount, 0);
                                DateTime loopTimer = DateTime.Now;

                                if (!_RunBgThread)
                                    break;

                                if (_Instrument == null)
                                {
                                    _Connected = false;
                                    WatchdogWait = 100;
                                    state = ConnectionStates.Disconnecting;
                                    CommandQueueLength = 0;
                                    _CmdQReadPtr = 0;
                                    _CmdQWritePtr = 0;
                                    break;
                                }



                                _Connected = _Instrument.IsConnected;

                                if (!_Connected)
                                {
                                    AttemptCount++;
                                    // Assumed true after the reconnect attempt so the command is
                                    // tried; a failure there leads to the retry path.
                                    _Connected = true;
                                    if (!_Instrument.IsConnected)
                                        _Instrument.Connect(_ipAddress);
                                }
                                if (AttemptCount > 4)
                                {
                                    WatchdogWait = 0;
                                    state = ConnectionStates.Disconnecting;
                                    CommandQueueLength = 0;
                                    _CmdQReadPtr = 0;
                                    _CmdQWritePtr = 0;
                                    break;
                                }
                                {
                                    if (_Connected)
                                    {
                                        // Process commands.
                                        CommandQueueStruct cmd = CommandQueue[_CmdQReadPtr];

                                        DeviceEventArgs err = null;

                                        if (!cmd.Write)
                                        {
                                            // This is a read request
                                            Int16[] data = new Int16[cmd.Length];

                                            if (_debugEnable | _liteDebug)
                                                if (AllowDebugMessage(cmd.RequestedFromClassName))
                                                    Console.WriteLine("CommsManager -> COMMS THREAD -> READING "
                                                        + cmd.Length + " entries at " + cmd.Address);

                                            // A single register uses the one-value overload of the
                                            // Read call.
                                            if (cmd.Length == 1)
                                            {
                                                // intercept single register address reads
                                                // and do it manually...

                                                err = _Instrument.Read((ushort)cmd.Address, out data[0]);
                                            }
                                            else
                                            {
                                                err = _Instrument.Read((ushort)cmd.Address, (ushort)cmd.Length, out data);

                                            }

                                            // The shadow copy and write log change only on
                                            // success, so completions of failed commands are never
                                            // run.
                                            if (!err.Failed)
                                            {
                                                // update the modbus registers...
                                                for (int i = 0; i < cmd.Length; i++)
                                                    OnReadModReg(i + cmd.Address, data[i]);

                                            }
                                        }
                                        else
                                        {
                                            // this is a write request... 
                                            if (_debugEnable | _liteDebug)
                                                if (AllowDebugMessage(cmd.RequestedFromClassName))
                                                    Console.WriteLine("CommsManager -> COMMS THREAD -> WRITING "
                                                        + cmd.Length + " entries at " + cmd.Address);

                                            err = _Instrument.Write((ushort)cmd.Address, (ushort)cmd.Length, cmd.Data);

                                            if (!err.Failed)
                                            {
                                                for (int i = 0; i < cmd.Length; i++)
                                                    OnWriteModReg(i + cmd.Address, cmd.Data[i]);

                                            }
                                        }

                                        // if the server goes to sleep, then we find the transmit becomes stuck, but does not shut the channel
                                        // we can detect this by a very long transmission time.
                                        int loopTime = (int)DateTime.Now.Subtract(loopTimer).TotalMilliseconds;

                                        // InvalidParameters counts as done, so that command is
                                        // completed and removed instead of retried; any reply
                                        // slower than 4 s goes to the failure path.
                                        if ((!err.Failed || err.StatusCode == StatusCode.InvalidParameters) && loopTime < 4000)
                                        {
                                            if (err.StatusCode == StatusCode.InvalidParameters)
                                            {
                                                Console.WriteLine("CommsManager -> COMMS THREAD -> ERROR Invalid Parameters");
                                            }

                                            if (err.StatusCode != StatusCode.Success)
                                            {
                                                Console.WriteLine("CommsManager -> COMMS THREAD -> BAD Status Code: " + err.StatusCode);
                                            }

                                            if (AttemptCount > 0)
                                            {
                                                AttemptCount = 0;
                                            }

                                            // The completion runs before the pointer moves, so
                                            // priority writes it queues find the main queue busy
                                            // and go to the priority ring, to be copied in just
                                            // below.
                                            if (cmd.OnCompleteAction != null)
                                            {
                                                if (!cmd.ActionOnCommsThread)
                                                {
                                                    if (OnInvokeAction != null)
                                                        OnInvokeAction(cmd.OnCompleteAction);
                                                }
                                                else
                                                    cmd.OnCompleteAction();
                                            }


                                            while (Interlocked.Exchange(ref LockObj, 1) == 1) ;

                                            CommandQueue[_CmdQReadPtr].OnCompleteAction = null;
                                            CommandQueue[_CmdQReadPtr].Data = null;


                                            // The finished slot is overwritten with the next
                                            // priority command and the read pointer stays put, so
                                            // that command runs next; the queue length is left
                                            // unchanged.
                                            if (_CmdPQWritePtr != _CmdPQReadPtr)
                                            {
                                                CommandQueue[_CmdQReadPtr] = CommandPriorityQueue[_CmdPQReadPtr];

                                                _CmdPQReadPtr++;

                                                if (_CmdPQReadPtr == _maxPriorityQueueLength)
                                                    _CmdPQReadPtr = 0;
                                            }
                                            else
                                            {
                                                // Guarded so a ClearQueue during the command cannot
                                                // move the read pointer past the write pointer.
                                                if (_CmdQReadPtr != _CmdQWritePtr)
                                                    _CmdQReadPtr++;

                                                if (_CmdQReadPtr == _maxQueueLength)
                                                    _CmdQReadPtr = 0;

                                                if (_CmdQWritePtr < _CmdQReadPtr)
                                                {
                                                    CommandQueueLength = (_CmdQWritePtr + _maxQueueLength) - _CmdQReadPtr;
                                                }
                                                else
                                                {
                                                    CommandQueueLength = _CmdQWritePtr - _CmdQReadPtr;
                                                }
                                            }


                                            Interlocked.Exchange(ref LockObj, 0);

                                            queueReadSpeed++;

                                        }
                                        else
                                        {
                                            if (loopTime > 4000)
                                            {
                                                Console.WriteLine("CommsManager -> Long wait to reply -> Disconnecting");
                                                WatchdogWait = 0;
                                            }


                                            // A failed command with the host still answering pings
                                            // is retried; no ping ends in Disconnecting, whose
                                            // step also resets the pointers.
                                            if (!TryPing())
                                            {
                                                Console.WriteLine("CommsManager -> Command error followed by  no ping -> Disconnecting");
                                                WatchdogWait = 0;
                                                state = ConnectionStates.Disconnecting;
                                                CommandQueueLength = 0;
                                                break;
                                            }
                                            AttemptCount++;

                                            // OperationFailed is not counted here, but the
                                            // disconnect makes the next pass count a reconnect
                                            // attempt instead.
                                            if (err.StatusCode == StatusCode.OperationFailed)
                                            {
                                                AttemptCount--;
                                                _Instrument.Disconnect();
                                            }

                                            Thread.Sleep(700);
                                        }
                                    }


                                }
                            }


                            // Reached once the main queue is empty or processing stopped; the wait
                            // is ended either way, but the actions only run while connected.
                            if (_waitingQueueProcess)
                            {
                                _waitingQueueProcess = false;
                                if (_Connected)
                                {
                                    if (OnExitWaitAction != null)
                                        OnExitWaitAction();
                                    if (_queueExitAction != null && OnInvokeAction != null)
                                        OnInvokeAction(_queueExitAction);
                                }
                            }

                            queueReadSpeed = 0;

                            if (state != ConnectionStates.Disconnecting)
                            {
                                state = ConnectionStates.Monitoring;
                                WatchdogWait = 2500;
                            }
                            else
                            {
                                // Raised directly on the comms thread; the next pass disconnects
                                // and drops the remaining queue.
                                if (OnConnectionLost != null)
                                    OnConnectionLost();
                            }

                            break;
                    }
                }
            }
            catch ( ThreadAbortException )
            {
                if (_debugEnable) Console.WriteLine("CommsManager -> COMMS THREAD ABORTED!");             
            }
            finally
            {
                // Also reached after an abort; LockObj is released in case the abort came while
                // the lock was held.
                if (_waitingQueueProcess)
                {
                    _waitingQueueProcess = false;
                    if (OnExitWaitAction != null)
                        OnExitWaitAction();
                    if (_queueExitAction != null && OnInvokeAction != null)
                        OnInvokeAction(_queueExitAction);
                }

                Interlocked.Exchange(ref LockObj, 0);
                TryDisconnect();
                _Connected = false;
                if (_debugEnable) Console.WriteLine("CommsManager -> Comms Thread finished");

            }
        }

        private static void OnReadModReg(int index, short value)
        {
            OnAllModReg(index, value);
        }

        /// <summary>
        /// Records each written address once; Contains is a linear search of the list.
        /// </summary>
        private static void OnWriteModReg(int index, short value)
        {
            if (_LogWrites)
            {
                // Spinlock 
                while (Interlocked.Exchange(ref _WriteListLock, 1) == 1) ;
                if (!_WritesList.Contains(index))
                    _WritesList.Add(index);
                Interlocked.Exchange(ref _WriteListLock, 0);
            }

            OnAllModReg(index, value);
        }

        /// <summary>
        /// Address of the register that holds the RawMode bit, found on the first shadow update; 0
        /// means not found yet.
        /// </summary>
        private static int _RawModeAddr = 0;

        /// <summary>
        /// Single entry point for shadow updates: stores the value, refreshes the unit when CorF
        /// changes, replaces values at addresses the firmware does not support with their defaults,
        /// and refreshes raw mode when the RawMode register changes.
        /// </summary>
        private static void OnAllModReg(int index, short value)
        {
            // Write all mod regs to locals...
            if (_RawModeAddr == 0)
            {
                for (int i = 0; i < _BitValues.Length; i++)
                {
                    if (_BitValues[i].Handle == "RawMode")
                        _RawModeAddr = _BitValues[i].Address;
                }
            }

            _ModRegs[index] = value;

            if (index == GetAddressOf(System5Address.CorF))
            {
                if (CheckBit("RawMode") == false)
                    _ActiveUnit = ((char)GetValueOf(System5Address.CorF)).ToString();
                else
                    _ActiveUnit = "";
            }

            // Check and modify any address striggered by a fw control write...

            int num = _minVerAddrs.Count;
            
                // Only addresses in the unsupported list are checked, so most updates pass this
                // loop without changes.
                for (int i = 0; i < num; i++)
                {
                    if (_minVerAddrs[i].Address == index)
                    {
                        if (_FWVer < _minVerAddrs[i].MinFirmware)
                        {
                            // For byte types the default goes into its own byte only; e.g. default
                            // 0x41 as upper with register 0x1234 gives 0x4134. 32-bit entries are
                            // left as read.
                            short tempVal = (short)_minVerAddrs[i].DefaultValue;
                            if (_minVerAddrs[i].IsChar)
                            {
                                // Need to set high or lo 8bit reg only depending on IsUpper flag.
                                tempVal &= 0xFF;
                                if (_minVerAddrs[i].IsUpper)
                                {
                                    _ModRegs[index] = (short)((_ModRegs[index] & 0xFF) + (tempVal << 8));
                                }
                                else
                                {
                                    _ModRegs[index] = (short)((_ModRegs[index] & 0xFF00) + (tempVal));
                                }
                            }
                            else
                            {
                                if (!_minVerAddrs[i].IsInt)
                                    _ModRegs[index] = tempVal;
                            }
                        }
                    }
                }


            // Raw mode clears the unit; otherwise the unit comes back from the CorF register's
            // current value.
            if (index == _RawModeAddr)
            {
                if (CheckBit("RawMode") == false)
                    _RawDataMode = false;
                else
                    _RawDataMode = true;

                if (_RawDataMode)
                    _ActiveUnit = "";
                else
                    _ActiveUnit = ((char)GetValueOf(System5Address.CorF)).ToString();
            }
        }

        /// <summary>
        /// Attempt a connection to an instrument on the current IP address.
        /// </summary>
        private static void TryConnect()
        {

            if (_debugEnable) Console.WriteLine("CommsManager -> Trying to connect to " + _ipAddress);

            Ping pingSender = new Ping();
            try
            {
                PingReply reply = pingSender.Send(_ipAddress, 1000);


                if (reply.Status == IPStatus.Success)
                {
                    if (_debugEnable) Console.WriteLine("CommsManager -> Ping good - attempting connect");
                    Interlocked.Exchange(ref _watchdogCount, 0);
                    _Instrument = new ModbusInstrument();
                    _Instrument.Connect(_ipAddress);
                }
                else
                {
                    if (_debugEnable) Console.WriteLine("CommsManager -> No Ping");
                    _Connected = false;
                    Interlocked.Exchange(ref _watchdogCount, 0);
                }
            }
            catch
            {
                if (_debugEnable) Console.WriteLine("CommsManager -> Connect failed");
            }
            pingSender.Dispose();

            _pwdSet = false;
            
        }

        /// <summary>
        /// Any exception, including one raised for a missing address, is reported as no reply.
        /// </summary>
        private static bool TryPing()
        {
            Ping pingSender = new Ping();
            try
            {
                PingReply reply = pingSender.Send(_ipAddress, 1000);
                if (reply.Status == IPStatus.Success)
                    return true;
                return false;
            }
            catch
            {
                return false;
            }
            finally
            {
                pingSender.Dispose();
            }
        }

        /// <summary>
        /// Disconnects from the currently connected Modbus server.
        /// </summary>        
        private static void TryDisconnect()
        {
            if (_Instrument != null)
            {
                if (_debugEnable) Console.WriteLine("CommsManager -> Disconnecting");
                _Instrument.Disconnect();
                _Instrument.Dispose();
                _Instrument = null;
            }
            _Connected = false;
            _pwdSet = false;
            GC.Collect();
        }

        /// <summary>
        /// Uses a handle string to locate an index in the bit value lookup struct.
        /// </summary>
        /// <param name="Handle"></param>
        /// <returns></returns>
        private static int GetBitIndexFromHandle(string Handle)
        {
            int length = _BitValues.Length;
            for (int i = 0; i < length; i++)
            {
                if (_BitValues[i].Handle.ToLower() == Handle.ToLower())
                    return i;
            }
            return -1;
        }
    }
}
