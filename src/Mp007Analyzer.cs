/*
 * Builds an MPlog file from spy data. The constructor writes a 128-byte header to the file and to
 * the in-memory StreamInput. StartAnalyze then subscribes to MpSpyData, whose MP007 datagrams go
 * to Mp007SpyEventFactory, and to the event block messages the factory publishes back. Each block
 * is appended to both streams, its event count is added to a total, and the listener's
 * AutoResetEvent is set. Cmd_StopRead stops translation and subscriptions, appends a footer of
 * identifiers and encrypted licenses, patches the event total into the header, closes both streams
 * and raises AnalyseTerminated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using TelsaTra.Mp007.Args;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Factories;
using TelsaTra.Mp007.Tools;
using MPModel.Tools;
using MPSDK4.DataObjects;
using MPSDK4.Enums;
using MPSDK4.Tools;

namespace TelsaTra.Mp007
{
    /// <summary>
    /// Writes a new MPlog using spy data
    /// </summary>
    public class Mp007Analyzer
    {
        /// <summary>
        /// FileVersion used by the constructor that takes two file names.
        /// </summary>
        private const int VersionFile = 1;
        /// <summary>
        /// Bytes in the footer's license area; each license slot takes 32.
        /// </summary>
        private const int LicenseFooterSize = 192;
        /// <summary>
        /// Size of the header, and also of the footer part that comes before the licenses.
        /// </summary>
        private const int HeaderSize = 128;
        /// <summary>
        /// Time base written into the header; only its low two bytes are kept.
        /// </summary>
        private const int DefaultTimeBaseValue = 10;
        private const int Mp007LogFileVersion = 1;

        /// <summary>
        /// Static, so shared by all analyzers: reset by each constructor and set when a written
        /// block reports end of file.
        /// </summary>
        public static bool StopSpyFound;
        public event EventHandler AnalyseTerminated;

        private IDisposable _spyDataSubscriber;
        private IDisposable _mp007SpyEventBlockSubscriber;

        private AutoResetEvent _listenerResetEvent;
        /// <summary>
        /// Where the next block goes in StreamInput, tracked apart from Position, which any other
        /// user of the public stream can move.
        /// </summary>
        private long _lastPositionStream;
        /// <summary>
        /// True until StartAnalyze runs, and again after either stop command; StartAnalyze does
        /// nothing while it is false.
        /// </summary>
        private bool _analyserStopped;

        private Stream StreamOutput { get; set; }
        public Stream StreamInput { get; set; }
        public bool IsReading { get; private set; }

        private IMp007FileArgs _fileArgs;

        /// <summary>
        /// Running total of events written, stored into the header's NumberOfEvents field on stop.
        /// </summary>
        private int _eventNumber;

        public Mp007Analyzer(string mplogFileName, string rawFileName) :
            this(new Mp007FileArgs
                     {
                         FileVersion = VersionFile,
                         MpLogFileName = mplogFileName,
                         RawFileName = rawFileName
                     })
        {
        }

        /// <summary>
        /// Creates or truncates the MPlog file and writes the same 128-byte header to it and to
        /// StreamInput, so block writes start at byte 128.
        /// </summary>
        public Mp007Analyzer(IMp007FileArgs fileArgs)
        {
            _analyserStopped = true;
            _eventNumber = 0;
            StreamOutput = new FileStream(fileArgs.MpLogFileName, FileMode.Create);
            StreamInput = new MemoryStream();
            var header = CreateNewHeader(fileArgs);
            StreamOutput.Write(header, 0, HeaderSize);
            lock (StreamInput)
            {
                StreamInput.Write(header, 0, HeaderSize);
                _lastPositionStream = StreamInput.Position;
            }
            _fileArgs = fileArgs;
            Mp007InStreamFactory.FirstFcDetect = false;
            StopSpyFound = false;
        }

        /// <summary>
        /// Builds the footer: a 128-byte fixed part with code, machine and board identifiers and
        /// zeros, then each license encrypted under a key built from the board and serial and again
        /// under the MD5 hex of every byte between header and footer, then zero padding.
        /// StreamOutput must be readable and must not yet hold the footer.
        /// </summary>
        private byte[] CreateNewFooter(IMp007FileArgs fileArgs)
        {
            var result = new List<byte>();
            result.AddRange(Encoding.ASCII.GetBytes("MPSE")); // Header code
            result.AddRange(new List<byte> {0x49, 0x49, 0x01, 0x00}); // Endiannness + FileVersion
            byte[] machineIdentifier = new byte[32];
            // The layout holds for identifiers of at most 32 ASCII bytes; the loop pads shorter
            // ones with zeros, e.g. 7 bytes get 25.
            machineIdentifier = Encoding.ASCII.GetBytes(fileArgs.MachineIdentifier);
            result.AddRange(machineIdentifier);
            for (int i = 0; i < 32 - machineIdentifier.Count(); i++)
            {
                result.Add(0x00);
            }
            byte[] boardIdentifier = new byte[32];
            boardIdentifier = Encoding.ASCII.GetBytes(fileArgs.BoardIdentifier);
            result.AddRange(boardIdentifier);
            for (int i = 0; i < 32 - boardIdentifier.Count(); i++)
            {
                result.Add(0x00);
            }
            // With both identifiers at most 32 bytes, 4 + 4 + 32 + 32 + 56 gives the 128 fixed
            // bytes.
            for (int i = 0; i < 56; i++)
            {
                result.Add(0x00);
            }
            // Everything after the header so far, that is the event blocks, since the footer is
            // not yet written.
            var sizeReadingHeader = StreamOutput.Length - HeaderSize;
            byte[] binaryFileContent = new byte[sizeReadingHeader];
            long savedPosition;
            lock (StreamOutput)
            {
                // Position is restored afterwards so the footer is appended at the end.
                savedPosition = StreamOutput.Position;
                StreamOutput.Position = HeaderSize;
                try
                {
                    StreamOutput.Read(binaryFileContent, 0, (int) sizeReadingHeader);
                }
                catch
                {
                    /* Do nothing here... Some datas will be missing, but it is more important to read the MPLog*/
                }
                StreamOutput.Position = savedPosition;
            }
            string binHash;
            using (var md5Hash = MD5.Create())
            {
                binHash = GetMd5Hash(md5Hash, binaryFileContent);
            }
            // E.g. an identifier "M0712.34" loses its dots and "M07", leaving "1234", whose UTF-8
            // bytes give the hex "31323334".
            var serialNumberDecimal = fileArgs.MachineIdentifier.Replace(".", string.Empty).Replace("M07", string.Empty);
            var serialNumberAscii = Encoding.UTF8.GetBytes(serialNumberDecimal);
            string serialNumeratorHexAscii = serialNumberAscii.Aggregate(string.Empty,
                                                                         (current, b) => current + b.ToString("x2"));
            // Throws ArgumentOutOfRangeException when the board identifier is shorter than 12
            // characters.
            var boardId = fileArgs.BoardIdentifier.Substring(0, 12);
            string key = createKey(boardId, serialNumeratorHexAscii);
            foreach (string licence in fileArgs.Licenses)
            {
                if (!string.IsNullOrEmpty(licence))
                {
                    string encryted = MpAes.Encrypt(licence, key);
                    // The second layer uses the file hash as its key, so it changes whenever the
                    // event bytes change.
                    string encryted2 = MpAes.Encrypt(encryted, binHash);
                    result.AddRange(Encoding.ASCII.GetBytes(encryted2));
                }
                else
                {
                    for (int i = 0; i < 32; i++)
                    {
                        result.Add(0x00);
                    }
                }
            }
            // Pads the license area to 192 bytes; e.g. two licenses leave 192 - 64 = 128 zero
            // bytes.
            for (int i = 0; i < LicenseFooterSize - fileArgs.Licenses.Count()*32; i++)
            {
                result.Add(0x00);
            }
            KeepTheNewFooter.Instance.FileArgs = fileArgs;
            return result.ToArray();
        }

        /// <summary>
        /// Lays out the 128-byte header: 4-byte code, 4 more bytes, 32-byte machine and module
        /// identifiers ending at byte 72, then fields up to NumberOfEvents at offset 92, which
        /// Cmd_StopRead patches, then zeros up to 128.
        /// </summary>
        private byte[] CreateNewHeader(IMp007FileArgs fileArgs)
        {
            var result = new List<byte>();

            result.AddRange(Encoding.ASCII.GetBytes("MPSP")); // Header code
            result.AddRange(new List<byte> {0x49, 0x49, 0x01, 0x00}); // Endiannness + FileVersion
            var machineIdentifier = new byte[32];
            machineIdentifier = Encoding.ASCII.GetBytes(fileArgs.MachineIdentifier);
            result.AddRange(machineIdentifier);
            for (int i = 0; i < 32 - machineIdentifier.Count(); i++)
            {
                result.Add(0x00);
            }
            var moduleIdentifier = new byte[32];
            moduleIdentifier = Encoding.ASCII.GetBytes(fileArgs.ModuleIdentifier);
            result.AddRange(moduleIdentifier);
            for (int i = 0; i < 32 - moduleIdentifier.Count(); i++)
            {
                result.Add(0x00);
            }
            // BitConverter follows the machine's byte order; on little-endian hardware 10 gives
            // 0x0A, 0x00 first.
            var timeBase = BitConverter.GetBytes(DefaultTimeBaseValue);
            result.AddRange(new List<byte> {timeBase[0], timeBase[1]});
            result.AddRange(new List<byte> {0x00, 0x00}); // Options
            result.AddRange(new List<byte> {0x00, 0x00}); //reserved1
            result.AddRange(new List<byte> {0x01, 0x00}); // MPLogVersion
            result.AddRange(new List<byte> {0x00, 0x00, 0x00, 0x00}); //reserved2
            result.AddRange(new List<byte> {0x00, 0x00}); // DataFormat
            result.AddRange(new List<byte> {0xFF, 0xFF, 0xFF, 0xFF}); // AllSlots
            result.AddRange(new List<byte> {0x00, 0x00}); //reserved3
            result.AddRange(new List<byte> {0x00, 0x00, 0x00, 0x00}); // NumberOfEvents (FILLED AT THE END)
            result.AddRange(new List<byte> {0x00, 0x00, 0x00, 0x00}); // Reserved4
            for (int i = 0; i < 28; i++)
            {
                result.Add(0x00);
            }
            return result.ToArray();
        }

        private string GetMd5Hash(MD5 md5Hash, byte[] input)
        {
            byte[] data = md5Hash.ComputeHash(input);

            // Crée un StringBuilder pour recueillir les octets
            // et créer la chaîne.
            var sBuilder = new StringBuilder();

            // Boucle à travers chaque octet du tableau de hachage
            // et le format chacun sous forme d'une chaîne hexadécimale.
            for (int i = 0; i < data.Length; i++)
            {
                sBuilder.Append(data[i].ToString("x2"));
            }

            // Retourne la chaîne hexadécimale.
            return sBuilder.ToString();
        }

        /// <summary>
        /// Example: board "ABCDEFGHIJKL" and serial hex "3132" give "00ABCDEFGH00IJKL3132"; either
        /// part empty gives an empty key.
        /// </summary>
        private string createKey(string boardId, string serialNumberAscii)
        {
            if (string.IsNullOrEmpty(boardId) || string.IsNullOrEmpty(serialNumberAscii))
            {
                return string.Empty;
            }
            var key = "00" + boardId.Substring(0, 8) + "00" + boardId.Substring(8, 4) + serialNumberAscii;
            return key;
        }

        protected virtual void OnAnalyseTerminated()
        {
            // Copying the handler first means a subscriber that leaves between the check and the
            // call cannot cause a null call.
            EventHandler handler = AnalyseTerminated;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>
        /// Runs StartAnalyze on the thread pool without waiting; the caller is not told when the
        /// subscriptions exist.
        /// </summary>
        public void StartAnalyzeAsync(AutoResetEvent listenerResetEvent)
        {
            Task.Factory.StartNew(() =>
                                      {
                                          StartAnalyze(listenerResetEvent);
                                      });
        }

        public void StartAnalyze(AutoResetEvent listenerResetEvent)
        {
            if (!_analyserStopped)
            {
                return;
            }
            _analyserStopped = false;
            _listenerResetEvent = listenerResetEvent;
            // Clears datagrams left from a previous run before new spy data can arrive.
            Mp007SpyEventFactory.ReinitInstance();
            // A start after a lost link replaces the subscriptions of the earlier start.
            _spyDataSubscriber?.Dispose();
            _mp007SpyEventBlockSubscriber?.Dispose();
            _spyDataSubscriber = MpEventAggregator.Subscribe<MpSpyData>(OnSpyDataReceived);
            _mp007SpyEventBlockSubscriber = MpEventAggregator.Subscribe<Mp007SpyEventBlockMessage>(OnSpyEventBlockReceived);
        }

        private void OnSpyEventBlockReceived(Mp007SpyEventBlockMessage message)
        {
            if (message == null)
            {
                return;
            }

            if (message.SpyEventBlock == null)
            {
                return;
            }
            WriteInStream(message);
        }

        private void WriteInStream(Mp007SpyEventBlockMessage message)
        {
            byte[] buffer = message.SpyEventBlock.ToBytes();
            _eventNumber += message.SpyEventBlock.EventCount;
            lock (StreamInput)
            {
                StreamInput.Position = _lastPositionStream;
                StreamInput.Write(buffer, 0, buffer.Count());

                _lastPositionStream = StreamInput.Position;
            }
            // Listeners are woken once the block is in StreamInput, before the file copy is
            // written.
            _listenerResetEvent.Set();
            StreamOutput.Write(buffer, 0, buffer.Count());
            if (message.SpyEventBlock.IsEndOfFile)
            {
                StopSpyFound = true;
            }
        }

        private void OnSpyDataReceived(MpSpyData spyData)
        {
            if (spyData == null)
            {
                return;
            }
            if (spyData.Sender != EmpDevice.EmpMp007)
            {
                return;
            }

            Mp007SpyEventFactory.TranslateEvents(spyData.Data);
        }

        /// <summary>
        /// Marks the analyzer stopped so StartAnalyze can run again, but keeps subscriptions and
        /// streams open, so the end-of-file block the factory flushes is still written.
        /// </summary>
        public void Cmd_CommunicationLost()
        {
            _analyserStopped = true;
            Mp007SpyEventFactory.StopEventLostComm();
        }

        /// <summary>
        /// Order matters: translation stops first so no block arrives while the footer is built.
        /// Then the subscriptions go, the footer and event count are written, both streams are
        /// closed and AnalyseTerminated is raised.
        /// </summary>
        public void Cmd_StopRead()
        {
            _analyserStopped = true;
            Mp007SpyEventFactory.StopEventTranslation();
            if (_spyDataSubscriber != null)
            {
                _spyDataSubscriber.Dispose();
                _spyDataSubscriber = null;
            }
            if (_mp007SpyEventBlockSubscriber != null)
            {
                _mp007SpyEventBlockSubscriber.Dispose();
                _mp007SpyEventBlockSubscriber = null;
            }
            if (StreamOutput != null)
            {
                try
                {
                    // Create new footer
                    string serialWithoutName = "M07" + _fileArgs.MachineIdentifier.Split()[4];
                    _fileArgs.MachineIdentifier = serialWithoutName;
                    var appendedFooter = CreateNewFooter(_fileArgs);
                    // Writes the first 320 bytes of the footer, 128 fixed plus 192 of licenses, at
                    // the end of the file.
                    StreamOutput.Write(appendedFooter, 0, HeaderSize + LicenseFooterSize);
                    //Write the event number.
                    var evtNumberBytes = BitConverter.GetBytes(_eventNumber);
                    // Offset 92 is NumberOfEvents in CreateNewHeader's layout.
                    StreamOutput.Seek(92, SeekOrigin.Begin);
                    StreamOutput.Write(evtNumberBytes, 0, 4);
                }
                finally
                {
                    StreamOutput.Dispose();
                    StreamOutput = null;
                }
            }
            if (StreamInput != null)
            {
                StreamInput.Dispose();
                StreamInput = null;
            }
            OnAnalyseTerminated();
        }
    }
}
