/*
 * Sends language files from a folder to an instrument over the CommsManager register calls, one
 * file at a time. A file is chosen by the language code in its name and its bytes are written as
 * 129-word blocks, each write's completion callback sending the next block, so no method blocks
 * until a transfer ends. _ActiveDone holds off a second load while one is in transfer.
 * LoadAllLanguages chains LoadLanguage over every index, and a fault read back from the display
 * register stops the chain before the next language.
 */
using System;
using System.IO;
using System.Threading;
using Sys5Comms;
using System.Runtime.InteropServices;


namespace Sys5Cal
{

    internal class LanguageLoader
    {
        /// <summary>
        /// Windows API call; the ES_ flags below are its standard bit values, combined with OR when
        /// passed.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint SetThreadExecutionState(uint esFlags);
        public const uint ES_CONTINUOUS = 0x80000000;
        public const uint ES_SYSTEM_REQUIRED = 0x00000001;

        /// <summary>
        /// Receives true only when the language count read back from the instrument equals the
        /// count written.
        /// </summary>
        public delegate void LanguageCheckCallback(bool allSupported);
        public Action StatusUpdateCallback;

        /// <summary>
        /// The array index is the language number written to the Language register; index 0 names
        /// no language and is skipped by GetKnownLanguageCodes and LoadAllLanguages.
        /// </summary>
        private string[] _LangString = {"NONE", "UK", "US", "DE", "FR", "IT", "ES", "BZ", "JP","CN","KO","RU","PL"};
        private string _FilesPath;
        private int _ActiveLangNum;
        private volatile byte[] _ActiveLangBytes;
        /// <summary>
        /// Offset of the next byte of _ActiveLangBytes to send; it only moves forward during a
        /// transfer.
        /// </summary>
        private volatile int _bytePointer;
        /// <summary>
        /// False from the start of a file's transfer until its final display write is issued.
        /// </summary>
        private volatile bool _ActiveDone;
        private bool _LoadFault;

        private int _blockCount;
        private int _tBlocks;
        /// <summary>
        /// Progress accumulator and the last fraction seen, reset for each file so
        /// StatusUpdateCallback fires about every 5%.
        /// </summary>
        double pdone = 0;
        double pcountlast = 0;

        public LanguageLoader(string PathToLanguageFiles)
        {
            _FilesPath = PathToLanguageFiles;
            _ActiveLangNum = 0;
            _ActiveDone = true;
        }

        /// <summary>
        /// Counts every index with a matching file, including index 0, or returns 0 when the folder
        /// is missing.
        /// </summary>
        public int CountLangToLoad()
        {
            int langCount = 0;
            if (!Directory.Exists(_FilesPath))
                return 0;

            for (int i = 0; i < _LangString.Length; i++)
            {
                if (GetLangFile(i) != "") langCount++;
            }

            return langCount;
        }

        public bool LanguageExists(int LangIndex)
        {
            if (GetLangFile(LangIndex) == "") return false;
            return true;
        }

        public string[] GetKnownLanguageCodes()
        {
            string[] supportedLanguages = new string[_LangString.Length - 1];
            Array.Copy(_LangString, 1, supportedLanguages, 0, _LangString.Length - 1);
            return supportedLanguages;
        }

        /// <summary>
        /// Writes the highest language index that has a file, not the number of files, then reads
        /// it back; with files only for indexes 1 and 3 the value is 3.
        /// </summary>
        public void CheckFirmwareSupport(LanguageCheckCallback callback)
        {
            int langCount = 0;
            if (Directory.Exists(_FilesPath))
            {
                for (int i = 0; i < _LangString.Length; i++)
                {
                    if (GetLangFile(i) != "") langCount = i;
                }
            }
            Console.WriteLine("Language Loader - Checking support for {0} languages", langCount);
            CommsManager.WriteRegister(System5Address.Language, langCount, () =>
            {
                CommsManager.ReadRegister(System5Address.Language, () =>
                {
                    int readVal = CommsManager.GetValueOf(System5Address.Language);
                    bool success = true;
                    if (readVal != langCount)
                        success = false;
                    callback(success);
                });
            });
        }

        /// <summary>
        /// Returns the first matching file in folder enumeration order, or an empty string when the
        /// folder or a match is missing.
        /// </summary>
        private string GetLangFile(int LangIndex)
        {
            if (Directory.Exists(_FilesPath))
            {
                foreach (string fileName in Directory.GetFiles(_FilesPath, "*.4XE"))
                {
                    for (int i = 0; i < _LangString.Length; i++)
                    {
                        // The code is matched after a space, so "UK" matches "name UK.4XE"; names
                        // containing "IOX" are passed over.
                        if (fileName.Contains(" " + _LangString[LangIndex]))
                        {
                            if (!fileName.Contains("IOX"))
                                return fileName;
                        }
                    }
                }
            }
            return "";
        }

        public void LoadAllLanguages(Action OnCompleteAction)
        {
            _ActiveLangNum = 0;
            // A fault reported by an earlier load stops only that run.
            _LoadFault = false;
            LoadAllGo(OnCompleteAction);
        }

        /// <summary>
        /// Callback-driven loop: each LoadLanguage completion calls back here with the next index,
        /// so with 13 codes indexes 1 to 12 are loaded and completion follows index 12.
        /// </summary>
        void LoadAllGo(Action OnCompleteAction)
        {
            if (_ActiveLangNum + 1 == _LangString.Length)
            {
                if (!_LoadFault) OnCompleteAction();
            }
            else
            {
                // With a fault set neither branch acts, so OnCompleteAction is never called for
                // that run.
                if (!_LoadFault) LoadLanguage(_ActiveLangNum + 1, () => { LoadAllGo(OnCompleteAction); });
            }
        }

        public void LoadLanguage(string FileName, Action OnCompleteAction)
        {
            // A call made during a transfer returns without calling OnCompleteAction, so a chain
            // waiting on it stops.
            if (!_ActiveDone) return;

            if (!File.Exists(FileName))
            {
                OnCompleteAction();
                return;
            }

            _ActiveLangBytes = File.ReadAllBytes(FileName);
            _bytePointer = 0;
            _blockCount = 0;
            pdone = 0;
            pcountlast = 0;
            _ActiveDone = false;
            _LoadFault = false;
            // A block is 128 words of 2 bytes each, and a part block is sent as a whole one:
            // 1000 bytes give 4.
            _tBlocks = (_ActiveLangBytes.Length + 255) / 2 / 128;

            Thread.Sleep(200);

            // Display value 0x12 is written before the blocks and 0x10 after the last one.
            CommsManager.WriteRegister(System5Address.EODisplay, 0x12, () =>
            {
                // This read's callback only waits; WriteBytes starts without waiting for it.
                CommsManager.ReadRegistersBGEvent(1, 1, () =>
                { 
                    Thread.Sleep(1000);
                });

                WriteBytes(OnCompleteAction);
            });
        }

        /// <summary>
        /// Unlike the file-name overload, this selects the language on the instrument first and
        /// resets the display register to 0 before sending.
        /// </summary>
        public void LoadLanguage(int LangNum, Action OnCompleteAction)
        {
            if (!_ActiveDone) return;

            _ActiveLangNum = LangNum;

            // An index out of range or without a file completes at once, letting LoadAllGo move
            // on.
            if (LangNum >= _LangString.Length)
            {
                OnCompleteAction();
                return;
            }

            string FindString = GetLangFile(LangNum);

            if (FindString == "")
            {
                OnCompleteAction();
                return;
            }

            Console.Write(" (" + Path.GetFileName(FindString) + ")");

            _ActiveLangBytes = File.ReadAllBytes(FindString);
            _bytePointer = 0;
            _blockCount = 0;
            pdone = 0;
            pcountlast = 0;

            _ActiveDone = false;
            _LoadFault = false;
            _tBlocks = (_ActiveLangBytes.Length + 255) / 2 / 128;

            CommsManager.WriteRegister(System5Address.Language, (Int16)LangNum, () =>
            {
                CommsManager.WriteRegister(System5Address.EODisplay, 0, null);
                Thread.Sleep(200);

                CommsManager.WriteRegister(System5Address.EODisplay, 0x12, () =>
                {
                    CommsManager.ReadRegistersBGEvent(1, 1, () =>
                    {
                        Thread.Sleep(1000);
                    });

                    WriteBytes(OnCompleteAction);
                });
            });
        }

        /// <summary>
        /// Sends one block per call and is called again from the write's completion, until every
        /// byte is sent.
        /// </summary>
        void WriteBytes(Action OnCompleteAction)
        {
            // With 4 blocks, after the first p is 0.25, pdone goes over 0.05 and one update fires,
            // leaving 0.20 to carry into later calls.
            double p = ((double)_blockCount / _tBlocks);
            try
            {
                pdone += p - pcountlast;
                pcountlast = p;
                if (pdone > 0.05)
                {
                    pdone -= 0.05;
                    if (StatusUpdateCallback != null) StatusUpdateCallback();
                }
            }
            catch
            {

            }

            Int16[] writeData = new Int16[129];

            if (_bytePointer < _ActiveLangBytes.Length)
            {
                _blockCount++;

                for (int i = 0; i < 128; i++)
                {
                    // Pairs of bytes become one word through BitConverter, using the host byte
                    // order.
                    if (_bytePointer < _ActiveLangBytes.Length - 1)
                    {
                        writeData[i] = BitConverter.ToInt16(_ActiveLangBytes, _bytePointer);
                        _bytePointer += 2;
                    }
                    else
                    {
                        // An odd last byte is sent in the low half with 0xFF in the high half.
                        if (_bytePointer < _ActiveLangBytes.Length)
                        {
                            UInt16 TVal = 0xFF00;
                            TVal |= _ActiveLangBytes[_bytePointer];
                            writeData[i] = (Int16)TVal;
                            _bytePointer++;
                        }
                        else
                        {
                            // Words past the end of the file pad the block with 0xFFFF, so every
                            // block is 128 data words.
                            UInt16 TVal1 = 0xFFFF;
                            writeData[i] = (Int16)TVal1;
                        }
                    }
                }

                // Word 128 follows every block's data, the padded last block included.
                writeData[128] = 0x0011;

                Thread.Sleep(10);

                // The check is read while the block is written, and a fault does not stop the
                // blocks of this file; it is acted on by LoadAllGo.
                CommsManager.ReadRegister(System5Address.EODisplay, () =>
                {
                    Int16 errState = (Int16)CommsManager.GetValueOf(System5Address.EODisplay);
                    if ((errState & 0x0F) != 0)
                    {
                        _LoadFault = true;
                        Console.WriteLine("Load Fault:{0}", errState);
                    }
                });

                // Writes 129 words from the DispFWBuff address, and its completion sends the next
                // block.
                CommsManager.WriteRegisters(CommsManager.GetAddressOf(System5Address.DispFWBuff), 129, writeData, () =>
                {
                    WriteBytes(OnCompleteAction);
                });
            }
            else
            {
                Thread.Sleep(360);

                CommsManager.ReadRegister(System5Address.TReading, () =>
                {
                });
                Console.WriteLine();

                // OnCompleteAction runs when this final write completes; _ActiveDone is set once
                // the write has been issued.
                CommsManager.WriteRegister(System5Address.EODisplay, 0x10, OnCompleteAction);
                _ActiveDone = true;
            }
        }
    }
}
