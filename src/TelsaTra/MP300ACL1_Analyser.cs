/*
 * Converts a packed capture stream into two outputs through a writer: a raw copy of the bytes and
 * a log of 8-byte output events. Reading is a chain of asynchronous callbacks: a 5-byte record
 * head gives a type and a length, a header record is read as 128 bytes, and payload bytes are
 * copied into a shared buffer. For each header a task is started that either decodes the buffered
 * 4-byte input words into output events, keeping a date, character-assembly and data-rate context
 * as it goes, or, for headers without the configured identifier and trace type 1, copies the bytes
 * through unchanged. The reader and that task hand off through the shared buffer, a lock on it and
 * auto-reset events. The reader waits for the task to drain before a new header, an end record or
 * a 60-second idle timeout closes the output and raises the end event.
 */
using MPModel.Tools.Enums;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelsaTra.MP300DataTypes;
using TelsaTra.Mp300Enum;
using System.Timers;

namespace TelsaTra {
    /// <summary>
    /// Holds the reader and decoder state as fields shared between the stream callbacks, the
    /// per-header processing task and the timer callbacks; InitializeContext rewrites the counters
    /// and context at the start of a run and again for each decoded header.
    /// </summary>
    public class MP300ACL1_Analyser {

        #region Fields

        /// <summary>
        /// Read only through BeginRead and EndRead, so every step of the read chain runs in a
        /// completion callback.
        /// </summary>
        private Stream _input;
        /// <summary>
        /// Cleared on read errors, when the stream reports it cannot be read, and by Cmd_StopRead;
        /// once it is false the read callbacks stop issuing reads and the processing loops leave on
        /// their next check.
        /// </summary>
        private bool _isReading;
        /// <summary>
        /// Receives both outputs; it is closed by Cmd_StopRead, so nothing can be written after a
        /// stop.
        /// </summary>
        private MP300ACL1_Writer _writer;

        /// <summary>
        /// Number of valid bytes at the start of _eventsBuffer; changed by the reader and the
        /// processing task only under the lock on _eventsBuffer, while the wait loops read it
        /// without the lock.
        /// </summary>
        private int _eventsBufferCount;

        /// <summary>
        /// True while the current header's payload may still grow; set before each processing task
        /// starts and cleared, followed by a _rstNewData signal, to tell that task to drain what is
        /// buffered and return.
        /// </summary>
        private bool _isMoreData;

        //Acl1HeaderRead
        private int _recordIdx;
        /// <summary>
        /// Payload bytes of the current record still to be read, taken from the little-endian
        /// length in bytes 1 to 4 of the record head and lowered by each completed data read.
        /// </summary>
        private int _dataBytesToRead;

        //Acl1HeaderRead
        private int _headerDataIdx;

        /// <summary>
        /// Header records completed so far; above zero means a processing task may be running that
        /// has to be drained before the next header, and exactly one selects the trailing path in
        /// Process_Packed_Record.
        /// </summary>
        private int _headerCount;
        /// <summary>
        /// Only when true does StartAnalyzeSync start reading; StartAnalyzeAsync does not look at
        /// it.
        /// </summary>
        private bool _isDataPacked = true;

        //Acl1Read
        private byte[] _eventsBufferRead = new byte[4096];

        /// <summary>
        /// Shared hand-off buffer of 4096*2+1000 = 9192 bytes, room for one read chunk of up to
        /// 4096 bytes plus the at most 3 bytes the decoder leaves behind, so space for a chunk
        /// opens once the decoder has taken its data.
        /// </summary>
        private byte[] _eventsBuffer = new byte[4096 * 2 + 1000];
        /// <summary>
        /// Five-byte record head: byte 0 is the record type and bytes 1 to 4 the payload length,
        /// least significant byte first.
        /// </summary>
        private byte[] _record = new byte[5];
        /// <summary>
        /// Raw 128-byte header, filled by one or more partial reads tracked by _headerDataIdx.
        /// </summary>
        private byte[] _headerData = new byte[128];

        /// <summary>
        /// Signalled by the reader after appending bytes or after clearing _isMoreData, and by
        /// Cmd_StopRead, to wake a processing loop waiting for input.
        /// </summary>
        private AutoResetEvent _rstNewData = new AutoResetEvent(false);
        /// <summary>
        /// Set by ProcessHeader; the processing task waits on it before looking at the header, so
        /// the identifier and trace type it checks belong to the header just parsed.
        /// </summary>
        private AutoResetEvent _rstHeaderReady = new AutoResetEvent(false);

        /// <summary>
        /// Signalled by the processing loops after taking bytes out of _eventsBuffer, and by
        /// Cmd_StopRead, to wake a reader waiting for room.
        /// </summary>
        private AutoResetEvent _rstBufferShift = new AutoResetEvent(false);
        /// <summary>
        /// Signalled when a processing loop has returned; the reader waits on it after clearing
        /// _isMoreData, so header event counts are updated only after every decoded event has been
        /// written.
        /// </summary>
        private AutoResetEvent _rstReadEventsEnd = new AutoResetEvent(false);
        /// <summary>
        /// When true, a parity error in an assembled type A character does not produce the error
        /// event.
        /// </summary>
        private bool _cfgGCLASScopeCompatibility;

        //ACL1_1 Counters, contexts and configuration
        private uint _eventsOutNo = 0;
        /// <summary>
        /// Counts every 4-byte input word the decoder takes, all-zero words included.
        /// </summary>
        private uint _eventsInNo = 0;
        /// <summary>
        /// Counts ENV_ZERO events, which advance the date without producing output.
        /// </summary>
        private uint _eventsInZero = 0;
        /// <summary>
        /// Header identifier that selects decoding; headers with any other identifier, or with a
        /// trace type other than 1, go through Input_Identity instead.
        /// </summary>
        private string _cfgACL1Identifier = "MPCR";
        /// <summary>
        /// Running event date: ENV_ZERO raises the part above bit 15 by 65536 and each other
        /// handled event replaces the low 16 bits; it becomes the upper 48 bits of each output
        /// event.
        /// </summary>
        private ulong _ctxDate;
        /// <summary>
        /// Copied from the header's timebase; here it only scales dates in debug text.
        /// </summary>
        public ushort _ctxTimebase;
        /// <summary>
        /// Event codes found in non-zero input words that are missing from Mp300EventTypes, each
        /// kept once.
        /// </summary>
        private HashSet<int> _unknownCodes = new HashSet<int>();
        /// <summary>
        /// Every code passed to ProcessEvent, including the two injected at the start of decoding.
        /// </summary>
        private HashSet<int> _inCodes = new HashSet<int>();
        /// <summary>
        /// Filled only in debug mode, from written output events.
        /// </summary>
        private HashSet<int> _outCodes = new HashSet<int>();

        /// <summary>
        /// Current header; replaced by InitializeContext with its default argument, otherwise
        /// refilled in place by SetRawData for each new header.
        /// </summary>
        private MP300ACL1Header _hdr = new MP300ACL1Header();

        //Prepare event parameters
        private bool _ctxIsPhaseON = true;
        /// <summary>
        /// Last packed output event: date from bit 16 up, type in bits 12 to 15, field in bits 0 to
        /// 11; Context_OutEventBytes serialises it.
        /// </summary>
        private ulong _ctxOutEvent;

        /// <summary>
        /// Carrier state from the FS_DETECT events; it picks fields in several outputs and the PCD
        /// or PICC side of start-bit rate updates.
        /// </summary>
        private bool _ctx_IsCarrierDetected;
        /// <summary>
        /// Shift register for type A character bits: each bit enters at bit 15 and earlier bits
        /// move right, so after nine bits the first one sits at bit 7.
        /// </summary>
        private ushort _ctxCharAssy;
        /// <summary>
        /// Bit counter for type A characters: 0 means no frame open, 1 means a start seen and no
        /// data bits yet, and reaching 10 writes a full character.
        /// </summary>
        private byte _ctxGCharA;
        /// <summary>
        /// Bits of the last partial PCD byte; each PICC character completes that many bits early
        /// until a frame-starting Z clears it.
        /// </summary>
        private byte _ctxPcdBitsReceived;
        /// <summary>
        /// Characters counted since the frame start; a value of 1 at a partial end means no full
        /// byte came before it.
        /// </summary>
        private int _ctxPcdBytesReceived;
        /// <summary>
        /// When true the parity check is skipped, so no parity error is ever reported.
        /// </summary>
        private bool _ctxDisableCalculParity;
        /// <summary>
        /// Date of the previous X, Y or Z event, shifted into _ctxXYZSeqPrevPrev by the next one.
        /// </summary>
        private ulong _ctxXYZSeqPrev;
        /// <summary>
        /// Date of the X, Y or Z event before the previous one; a trailing partial PCD byte written
        /// at Y1 carries this date.
        /// </summary>
        private ulong _ctxXYZSeqPrevPrev;
        private bool _ctxIsFirstD = true;
        /// <summary>
        /// Carrier state saved at the last start bit or frame-starting Z; ENV_CHAR puts it into the
        /// bits above its data byte.
        /// </summary>
        private bool _ctxEnvStartBitFsState;
        /// <summary>
        /// Last PCD rate announced by a type 0b1100 event; each new rate is compared with it so
        /// only changes are written.
        /// </summary>
        private Enum_DataRates _ctxDataRatePCD = Enum_DataRates.PCD_A_106;
        /// <summary>
        /// False until the first PCD rate is written after a reset, so that first rate is written
        /// even if it equals the default.
        /// </summary>
        private bool _ctxIsDataRatePCDSet;
        /// <summary>
        /// PICC counterpart of _ctxDataRatePCD, with _ctxIsDataRatePICCSet playing the same
        /// first-rate role.
        /// </summary>
        private Enum_DataRates _ctxDataRatePICC;
        private bool _ctxIsDataRatePICCSet;
        /// <summary>
        /// Bits the PCD side contributes to the rate field of type 0b1100 events: at bit 3 for type
        /// A, start-bit and FeliCa rates, at bit 11 for VCD rates.
        /// </summary>
        private ushort _ctxDataRateMaskPcd;
        /// <summary>
        /// Bits the PICC side contributes: at bit 0 for start-bit and type AB rates, at bit 10 for
        /// VICC rates.
        /// </summary>
        private ushort _ctxDataRateMaskPicc;
        /// <summary>
        /// Alternates between 0b1000 and 0b1100 over successive marker ENV_CHAR events.
        /// </summary>
        private int _ctxEofSofLastValue;


        /// <summary>
        /// Set by the stop timer after 500 ms; Cmd_StopRead blocks on it.
        /// </summary>
        private AutoResetEvent _stopReadRst = new AutoResetEvent(false);

        /// <summary>
        /// Keys are the event codes treated as known; a code outside it is added to _unknownCodes
        /// but still goes through ProcessEvent.
        /// </summary>
        private static readonly IDictionary<int, Enum_MP300EventTypes> Mp300EventTypes = EnumHelper.ToDictionary<int, Enum_MP300EventTypes>();


        //Debug

        private bool _dbgMode;
        /// <summary>
        /// Length of the current run of ENV_ZERO events, written as one summary line before the
        /// next other event.
        /// </summary>
        private int _dbgZeroCount;
        /// <summary>
        /// Debug text kept in memory and written to dbgLog.log by Cmd_StopRead when _dbgMode is
        /// set.
        /// </summary>
        private List<string> _lstDbgEvents = new List<string>();
        /// <summary>
        /// When true, every header's data goes through Input_Identity instead of being decoded.
        /// </summary>
        private bool _debugReadIdentity;
        /// <summary>
        /// Idle timer created when a processing task starts; each completed read restarts it, and
        /// 60 seconds without one runs the end-of-file path.
        /// </summary>
        private System.Timers.Timer _tmrBackup60s;
        private ulong _fsDetectOffLast;

        #endregion

        #region Constructors

        /// <summary>
        /// Creates the writer; Input has to be set before a start, as the read chain uses it
        /// directly.
        /// </summary>
        public MP300ACL1_Analyser() {
            _writer = new MP300ACL1_Writer();
        }

        /// <summary>
        /// Sets the input and hands both file names to the writer made by the default constructor.
        /// </summary>
        public MP300ACL1_Analyser(Stream input, String mplogFileName, String rawFileName)
            : this() {
            Input = input;
            SetMplogFileName(mplogFileName);
            SetRawFileName(rawFileName);
            _lstDbgEvents = new List<string>();
        }

        #endregion

        #region Properties

        public Stream Input {
            get { return _input; }
            set {
                _input = value;
            }
        }

        /// <summary>
        /// Exposes the writer's log stream, or null when there is no writer; setting it passes the
        /// stream to the writer.
        /// </summary>
        public Stream Output {
            get { return _writer != null ? _writer.OutStreamMplogData : null; }
            set { _writer.SetStreamMpLog(value); }
        }

        /// <summary>
        /// Setting it false from outside stops the read chain after its current callback and ends
        /// the processing loops the next time they wake.
        /// </summary>
        public bool IsReading {
            get { return _isReading; }
            set { _isReading = value; }
        }

        public MP300ACL1_Writer Writer {
            get { return _writer; }
            set { _writer = value; }
        }

        public bool IsDataPacked {
            get { return _isDataPacked; }
            set { _isDataPacked = value; }
        }

        /// <summary>
        /// Output events written since the last header or context reset; headers are not counted.
        /// </summary>
        public uint EventsOutNo {
            get { return _eventsOutNo; }
            set { _eventsOutNo = value; }
        }

        public uint EventsInNo {
            get { return _eventsInNo; }
            set { _eventsInNo = value; }
        }

        public uint EventsInZero {
            get { return _eventsInZero; }
            set { _eventsInZero = value; }
        }

        /// <summary>
        /// InitializeContext assigns new sets, so a reference taken earlier from these properties
        /// stops receiving updates.
        /// </summary>
        public HashSet<int> UnknownCodes {
            get { return _unknownCodes; }
            set { _unknownCodes = value; }
        }

        public HashSet<int> InCodes {
            get { return _inCodes; }
            set { _inCodes = value; }
        }

        public HashSet<int> OutCodes {
            get { return _outCodes; }
            set { _outCodes = value; }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// Raised with null arguments at the end of Cmd_StopRead, on whichever thread ran the stop.
        /// </summary>
        public event EventHandler Evt_AnalyzeEnded;

        #endregion

        #region Public Methods

        /// <summary>
        /// Runs the packed start on a pool task and returns at once; the end of the run is reported
        /// only through Evt_AnalyzeEnded.
        /// </summary>
        public void StartAnalyzeAsync() {
            Task read_task = new Task(() => {
                StartAnalyzeSync_Packed();
            });
            read_task.Start();
        }

        /// <summary>
        /// Resets counters and builds a fresh header, marks reading active and issues the first
        /// record-head read; it returns after that call and the rest of the run happens in read
        /// callbacks.
        /// </summary>
        private void StartAnalyzeSync_Packed() {
            if (_writer == null)
                return;

            // With the default argument this also replaces _hdr, so a header from an earlier run
            // is dropped.
            InitializeContext();

            _isReading = true;

            Start_Read_Record();
        }

        /// <summary>
        /// Completes a read of the 5-byte record head, which may arrive in pieces.
        /// </summary>
        private void BufferReadEnd_Packed_Record(IAsyncResult res) {
            // A completed read counts as activity for the 60-second idle timer.
            BackupTimer_Reset();

            try {
                Int32 nbDataRead = Input.EndRead(res);
                // The input ended between records or inside a record head: it ends as at an
                // end-of-file record.
                if (nbDataRead == 0) {
                    Process_Packed_Record_EOF();
                    return;
                }
                // Example: a first read returning 3 bytes leaves _recordIdx at 3, so the next read
                // asks for the last 2 bytes at offset 3.
                _recordIdx += nbDataRead;
                if (5 > _recordIdx) {
                    Input.BeginRead(_record, _recordIdx, 5 - _recordIdx, new AsyncCallback(BufferReadEnd_Packed_Record), null);
                }
                else {
                    Process_Packed_Record();
                }
            }
            catch (Exception err) {
                //Cancel read process
                _isReading = false;
                // Exceptions from Process_Packed_Record also land in this handler, since it runs
                // inside the try.
                Cmd_StopRead();
                return;
            }
        }

        /// <summary>
        /// Dispatches on a full record head: length zero ends the input, a header record reads 128
        /// bytes, a positive length reads the payload, and any other length takes the trailing path
        /// at the end.
        /// </summary>
        private void Process_Packed_Record() {
            ERecordType recordType = (ERecordType)_record[0];

            // Little-endian length: bytes 1 to 4 of 10 00 00 00 give 16; a byte 4 of 0x80 or more
            // makes the int negative and leads to the trailing path below.
            _dataBytesToRead = (_record[4] << 24) + (_record[3] << 16) + (_record[2] << 8) + _record[1];

            //check if last record is already read
            if (0 == _dataBytesToRead) {
                Process_Packed_Record_EOF();
                return;
            }

            //Read header data if header
            if (ERecordType.Header == recordType) {
                // A header is always read as 128 bytes, whatever its length field says.
                _headerDataIdx = 0;
                Input.BeginRead(_headerData, 0, 128, new AsyncCallback(BufferReadEnd_Packed_Header), null);
                return;
            }

            //read data
            if (0 < _dataBytesToRead) {
                // Reads at most one 4096-byte chunk; BufferReadEnd_Packed_Data asks for the rest.
                Input.BeginRead(_eventsBufferRead, 0, Math.Min(_dataBytesToRead, _eventsBufferRead.Length), new AsyncCallback(BufferReadEnd_Packed_Data), null);
                return;
            }

            // Reached only with a negative length: when exactly one header has been seen and it
            // has the configured identifier, the decoder is drained and the header's event count
            // rewritten before stopping.
            if (_hdr != null && 1 == _headerCount && _hdr._identifier == _cfgACL1Identifier) {
                //Rollback, a trailling header is trailling 
                _isMoreData = false;
                _rstNewData.Set();
                // Blocks this callback until the processing loop has returned.
                _rstReadEventsEnd.WaitOne();

                _hdr.UpdateEventsNb(_eventsOutNo);
                this.Writer.UpdateHeader(_hdr.DataMplogHdr, false);
            }

            Cmd_StopRead();
        }

        /// <summary>
        /// Ends the run: tells the processing task no more data will come, waits for it to return,
        /// updates the last header's event count, writes the closing header and stops.
        /// </summary>
        private void Process_Packed_Record_EOF() {
            //Rollback, a trailling header is trailling 
            _isMoreData = false;
            _rstNewData.Set();
            _rstReadEventsEnd.WaitOne();

            Process_Packed_UpdateLastHeader();

            // Written as a header, so it does not add to _eventsOutNo.
            _DataOut_Mplog(_hdr.DataMplogHdrEnd, true, 0);
            Cmd_StopRead();
        }

        /// <summary>
        /// Rewrites the header in the output only when UpdateEventsNb reports a change.
        /// </summary>
        private void Process_Packed_UpdateLastHeader() {
            if (_hdr != null) {
                bool isUpdated = _hdr.UpdateEventsNb(_eventsOutNo);
                if (isUpdated) {
                    //Update header
                    this.Writer.UpdateHeader(_hdr.DataMplogHdr, false);
                }
            }
        }

        /// <summary>
        /// Completes a header read, which may take several partial reads gathered in _headerData.
        /// </summary>
        private void BufferReadEnd_Packed_Header(IAsyncResult res) {
            BackupTimer_Reset();

            Int32 nbDataRead = 0;
            try {
                nbDataRead = Input.EndRead(res);
            }
            catch {
                _isMoreData = false;
                Cmd_StopRead();
                return;
            }
            // The input ended inside the header: it ends as at an end-of-file record.
            if (nbDataRead == 0) {
                Process_Packed_Record_EOF();
                return;
            }
            _headerDataIdx += nbDataRead;
            // Once all 128 bytes are in, decoding of the previous header is closed before the new
            // bytes replace the header's content.
            if (128 <= _headerDataIdx) {

                //Unlock data processing to end it
                if (_headerCount > 0) {
                    _isMoreData = false;
                    _rstNewData.Set();
                    _rstReadEventsEnd.WaitOne();
                }

                //Update last header event count
                if (1 <= _headerCount && _hdr._identifier == _cfgACL1Identifier && _hdr._traceType == 1) {
                    bool updated = _hdr.UpdateEventsNb(_eventsOutNo);
                    if (updated) {
                        this.Writer.UpdateHeader(_hdr.DataMplogHdr, false);
                    }
                }

                // Raised before parsing, so the count already includes this header while
                // ProcessHeader and the new task run.
                _headerCount++;
                // The new bytes go into the same header object, so this has to follow the count
                // update above, which reads the old header.
                _hdr.SetRawData(_headerData);

                //Process  header
                ProcessHeader();

                //IF ACL1 start processing
                Start_DataProcessingAsync();

                // A processing task has been started for this header even when reading has
                // stopped; only the next record read is skipped.
                if (!_isReading)
                    return;

                // The header is complete, so the next 5 bytes are a record head.
                Start_Read_Record();
            }
            else {
                if (!_isReading)
                    return;

                try {
                    if (Input.CanRead) {
                        // Asks only for the bytes still missing, e.g. with 100 in hand it reads 28
                        // at offset 100.
                        Input.BeginRead(_headerData, _headerDataIdx, 128 - _headerDataIdx, new AsyncCallback(BufferReadEnd_Packed_Header), null);
                    }
                    else {
                        // A stream that can no longer be read ends the read chain here, without
                        // calling Cmd_StopRead.
                        _isReading = false;
                    }
                }
                catch (Exception err) {
                    _isReading = false;
                    Cmd_StopRead();
                    return;
                }

            }
        }

        /// <summary>
        /// Arms the idle timer and starts the task that consumes the current header's data.
        /// </summary>
        private void Start_DataProcessingAsync() {

            BackupTimer_Start();
            // Set before the task starts, so an end record read in the meantime is not undone.
            _isMoreData = true;
            Task processDnT = new Task(() => {

                if (!_debugReadIdentity) {
                    // ProcessHeader has already set this event, so the wait returns at once and
                    // consumes the signal for this header.
                    _rstHeaderReady.WaitOne();

                    // Decoding needs both the configured identifier and trace type 1; anything
                    // else is copied through unchanged.
                    if (_hdr._identifier == _cfgACL1Identifier && _hdr._traceType == 1) {
                        //Start data processing
                        InitializeContext(false);
                        Input_ReadEvents(null);

                    }
                    else {
                        Input_Identity();
                    }
                }
                else {
                    Input_Identity();
                }

            });

            processDnT.Start();
        }

        /// <summary>
        /// Disposes any earlier idle timer so only one is live, then starts a 60-second countdown.
        /// </summary>
        private void BackupTimer_Start() {
            BackupTimer_Stop();
            _tmrBackup60s = new System.Timers.Timer();
            _tmrBackup60s.Interval = 60 * 1000; //60 seconds
            _tmrBackup60s.Elapsed += BackupTimer_Elapsed;
            _tmrBackup60s.Start();
        }
        /// <summary>
        /// Runs on a timer thread and takes the same end path as an end-of-file record.
        /// </summary>
        private void BackupTimer_Elapsed(object sender, ElapsedEventArgs e) {
            Process_Packed_Record_EOF();
        }
        private void BackupTimer_Stop() {
            if (_tmrBackup60s != null) {
                _tmrBackup60s.Dispose();
                _tmrBackup60s = null;
            }
        }
        /// <summary>
        /// Does nothing before the first processing task arms the timer, so reads before the first
        /// header are not timed.
        /// </summary>
        private void BackupTimer_Reset() {
            if (_tmrBackup60s == null)
                return;

            _tmrBackup60s.Stop();
            _tmrBackup60s.Start();
        }

        /// <summary>
        /// Completes a payload read, moves the bytes into the shared buffer, then reads more
        /// payload or the next record head.
        /// </summary>
        private void BufferReadEnd_Packed_Data(IAsyncResult res) {
            BackupTimer_Reset();

            Int32 nbDataRead = 0;
            try {
                nbDataRead = Input.EndRead(res);
            }
            catch (Exception err) {
                Cmd_StopRead();
                return;
            }
            // The input ended inside the payload: it ends as at an end-of-file record.
            if (nbDataRead == 0) {
                Process_Packed_Record_EOF();
                return;
            }


            // When this reaches zero the record is done and the next read is a record head.
            _dataBytesToRead -= nbDataRead;
            Int32 nbDataToProcess = nbDataRead;
            Int32 bufferStartIDx = 0;

            //Copy data to global buffer
            while (nbDataToProcess > 0) {
                // Waits until the whole chunk fits: 6000 bytes buffered leave 3192 free, so a
                // 4096-byte chunk waits until the decoder has taken the buffered words.
                while (!(nbDataToProcess <= _eventsBuffer.Length - _eventsBufferCount)) {
                    _rstBufferShift.WaitOne();
                }

                Int32 curNbBytesProcess;
                lock (_eventsBuffer) {
                    // The wait above makes the whole chunk fit, so the copy normally takes all of
                    // it and the outer loop runs once.
                    curNbBytesProcess = Math.Min(_eventsBuffer.Length - _eventsBufferCount, nbDataToProcess);
                    Buffer.BlockCopy(_eventsBufferRead, bufferStartIDx, _eventsBuffer, _eventsBufferCount, curNbBytesProcess);
                    _eventsBufferCount += curNbBytesProcess;
                    bufferStartIDx += curNbBytesProcess;
                    nbDataToProcess = nbDataRead - bufferStartIDx;
                    // Signalled inside the lock after the count is updated, so the woken loop sees
                    // the new bytes.
                    _rstNewData.Set();
                }
            }
            // Bytes already copied stay in the buffer for the processing task even when reading
            // has stopped.
            if (!_isReading)
                return;

            if (Input.CanRead) {
                if (_dataBytesToRead == 0) {
                    Start_Read_Record();
                }
                else {
                    try {
                        Input.BeginRead(_eventsBufferRead, 0, Math.Min(_dataBytesToRead, _eventsBufferRead.Length), new AsyncCallback(BufferReadEnd_Packed_Data), null);
                    }
                    catch (Exception err) {
                        _isReading = false;
                        Cmd_StopRead();
                        return;
                    }
                }
            }
            else {
                _isReading = false;
            }
        }

        /// <summary>
        /// Resets the head offset so BufferReadEnd_Packed_Record fills _record from byte 0.
        /// </summary>
        private void Start_Read_Record() {
            _recordIdx = 0;
            try {
                Input.BeginRead(_record, 0, 5, new AsyncCallback(BufferReadEnd_Packed_Record), null);
            }
            catch (Exception err) {
                _isReading = false;
                Cmd_StopRead();
                return;
            }
        }

        /// <summary>
        /// Reads into _headerData from offset 0 without touching _headerDataIdx, so that index has
        /// to be zero already.
        /// </summary>
        private void Start_Read_Header() {
            try {
                Input.BeginRead(_headerData, 0, 128, new AsyncCallback(BufferReadEnd_Packed_Header), null);
            }
            catch (Exception err) {
                _isReading = false;
                Cmd_StopRead();
                return;
            }
        }

        /// <summary>
        /// Asks for what remains of the payload, at most 4096 bytes.
        /// </summary>
        private void Start_Read_Data() {
            try {
                Input.BeginRead(_eventsBufferRead, 0, Math.Min(_dataBytesToRead, _eventsBufferRead.Length), new AsyncCallback(BufferReadEnd_Packed_Data), null);
            }
            catch (Exception err) {
                _isReading = false;
                Cmd_StopRead();
                return;
            }
        }

        /// <summary>
        /// Starts the packed read chain on the calling thread when IsDataPacked is true and
        /// otherwise does nothing; it returns once the first read is issued.
        /// </summary>
        public void StartAnalyzeSync() {
            if (IsDataPacked) {
                StartAnalyzeSync_Packed();
            }
        }
        #endregion



        #region Private Methods





        #region Process Header

        /// <summary>
        /// Resets per-run counters and decoding context; with reinitHeader true it also creates a
        /// fresh header, whose timebase is then copied.
        /// </summary>
        private void InitializeContext(bool reinitHeader = true) {
            if (reinitHeader) {
                _hdr = new MP300ACL1Header();
            }

            // New sets rather than Clear, so sets handed out earlier through the properties keep
            // their content.
            _unknownCodes = new HashSet<int>();
            _inCodes = new HashSet<int>();
            _outCodes = new HashSet<int>();

            //Processing variables
            _eventsInNo = 0;
            _eventsInZero = 0;
            _eventsOutNo = 0;
            _ctxDate = 0;
            // Taken from the header kept or just created; ProcessHeader sets it again from the
            // parsed header.
            _ctxTimebase = _hdr._timebase;
            _ctxOutEvent = 0;
            _ctx_IsCarrierDetected = false;

            _ctxIsPhaseON = true;

            _ctxXYZSeqPrev = 0;
            _ctxXYZSeqPrevPrev = 0;
            _ctxIsFirstD = true;

            _ctxEnvStartBitFsState = false;
            // Rates go back to their defaults and are marked unset, so the first rate seen after a
            // reset is always written.
            _ctxDataRatePCD = Enum_DataRates.PCD_A_106;
            _ctxIsDataRatePCDSet = false;
            _ctxDataRatePICC = Enum_DataRates.PICC_106;
            _ctxIsDataRatePICCSet = false;
            _ctxDataRateMaskPcd = 0;
            _ctxDataRateMaskPicc = 0;

            _ctxEofSofLastValue = 0;

        }

        /// <summary>
        /// Writes the raw header, lets the header object update its identifier, writes the log
        /// header, resets the output count and date, and signals the waiting task.
        /// </summary>
        private void ProcessHeader() {
            DataOut_Raw(_hdr.DataRaw, 0, _hdr.DataRaw.Length);

            _hdr.UpdateIdentifier();

            _ctxTimebase = _hdr._timebase;

            _DataOut_Mplog(_hdr.DataMplogHdr, true, 0);

            //Reset variables
            _eventsOutNo = 0;
            // Dates restart at zero for each header's data.
            _ctxDate = 0;

            // Comes after the fields above are set, since the woken processing task reads the
            // header at once.
            _rstHeaderReady.Set();
        }

        private void DataOut_Raw(byte[] data, int offset, int count) {
            Writer.SetDataRaw(data, offset, count);
        }

        /// <summary>
        /// Packs a 12-bit field, a 4-bit type and the date into _ctxOutEvent and writes its 8-byte
        /// form as one counted event. Example: field 0x3C1, type 7 and date 0x21234 give
        /// 0x2123473C1.
        /// </summary>
        private void DataOut_MplogEvent(ushort field, byte type, ulong date) {

            // Higher field bits are dropped, e.g. 0x1ABC becomes 0xABC.
            ulong fieldOut = (ulong)(field & (0x0fff));     //field (12bits)
            ulong typeOut = (ulong)(type & (0x0f));         //type (4bits)
            // Date bits above 47 fall off the 64-bit value in the shift.
            _ctxOutEvent = ((date << 16) | (typeOut << 12) | fieldOut);

            _DataOut_Mplog(Context_OutEventBytes(), false, 1);
        }

        /// <summary>
        /// Headers and events go to the writer with different flags; only events raise
        /// _eventsOutNo, by numEvents.
        /// </summary>
        private void _DataOut_Mplog(byte[] data, bool isHeader, int numEvents) {
            Dbg_RegisterMplogEvent(data);

            if (!isHeader) {
                _eventsOutNo += (uint)numEvents;
                Writer.SetDataMplog(data, false);

                if (_dbgMode) {
                    //Code
                    int codeMp300Event = data[6] >> 4;

                    //First event occurence registration
                    if (!_outCodes.Contains(codeMp300Event)) {
                        _outCodes.Add(codeMp300Event);
                    }
                }
            }
            else {
                Writer.SetDataMplog(data, true);
            }

        }

        private void DataOut_UpdateHeader() {
            _writer.UpdateHeader(_hdr.DataMplogHdr, false);
        }

        #endregion

        /// <summary>
        /// Copies the current header's data through without decoding: each pass takes everything
        /// buffered, writes it to both the raw and the log output, and counts it as its length
        /// divided by the header's output event size.
        /// </summary>
        private void Input_Identity() {
            Byte[] bCopy;
            Int32 ctxEventsBufferLenght = 0;
            // Runs until reading stops, or until the reader has cleared _isMoreData and the buffer
            // is empty.
            while (IsReading && (_isMoreData || _eventsBufferCount > 0)) {
                // Waits while nothing is buffered; a signal with no bytes, such as the one after
                // _isMoreData is cleared, makes the outer test run again.
                while (IsReading && _isMoreData && _eventsBufferCount == 0) {
                    _rstNewData.WaitOne();
                }

                lock (_eventsBuffer) {
                    ctxEventsBufferLenght = _eventsBufferCount;
                    bCopy = new Byte[ctxEventsBufferLenght];
                    System.Buffer.BlockCopy(_eventsBuffer, 0, bCopy, 0, ctxEventsBufferLenght);
                    // Empties the whole buffer, so the reader's wait for room can end.
                    _eventsBufferCount = 0;
                    _rstBufferShift.Set();
                }

                DataOut_Raw(bCopy, 0, ctxEventsBufferLenght);
                _DataOut_Mplog(bCopy, false, bCopy.Length / _hdr._outEventSize);
            }
            // Tells the reader waiting on _rstReadEventsEnd that this header's data is done.
            _rstReadEventsEnd.Set();
        }

        /// <summary>
        /// Decodes the current header's data: takes whole 4-byte words from the shared buffer,
        /// leaves any remainder for the next pass, writes the taken bytes to the raw output and
        /// passes each word to ProcessEvent.
        /// </summary>
        private void Input_ReadEvents(System.IO.Stream Input) {
            //Copy global buffer to a local one
            Byte[] bCopy;

            Int32 ctxEventsBufferLenght = 0;

            //Remaining from processing
            Byte[] bProc = new Byte[_eventsBuffer.Length];
            int curDataToProcessLength = 0;
            Byte[] bTemp = new byte[4]; ;
            int iProc = 0;


            // Two events with codes 8 and 22, date 0 and zero data bits go through ProcessEvent
            // before any input, so they are counted in _inCodes and whatever their handlers write
            // carries date 0.
            ProcessEvent(new Byte[] { 0, 0, 8 << 2, 0 });  //Dummy event
            ProcessEvent(new Byte[] { 0, 0, 22 << 2, 0 });  //Dummy event

            // Keeps going while more data may come or a whole word is buffered; up to 3 trailing
            // bytes are left unprocessed when the data ends.
            while (IsReading && (_isMoreData || _eventsBufferCount >= 4)) {
                // Fewer than 4 bytes cannot form a word, so the loop waits for more.
                while (IsReading && _isMoreData && _eventsBufferCount < 4) {
                    _rstNewData.WaitOne();
                }

                lock (_eventsBuffer) {
                    ctxEventsBufferLenght = _eventsBufferCount;
                    // Rounds down to whole words, e.g. 10 buffered bytes give 8 to decode and 2 to
                    // keep.
                    curDataToProcessLength = ctxEventsBufferLenght - (ctxEventsBufferLenght % 4);

                    Buffer.BlockCopy(_eventsBuffer, 0, bProc, 0, curDataToProcessLength); //Copy to process
                    //Let remaining chars at the begining of global buffer
                    for (int i = curDataToProcessLength, j = 0; i < ctxEventsBufferLenght; i++, j++)
                        _eventsBuffer[j] = _eventsBuffer[i];
                    // Leaves only the moved remainder, e.g. 10 becomes 2.
                    _eventsBufferCount %= 4;
                    _rstBufferShift.Set();
                }

                // Only whole words are written raw here; the kept remainder goes out with the next
                // pass.
                DataOut_Raw(bProc, 0, curDataToProcessLength);
                iProc = 0;

                //Separate data
                while ((curDataToProcessLength - iProc) >= 4) {
                    // Counts every word, all-zero ones included.
                    _eventsInNo++;
                    // Reverses the four bytes: the input word comes least significant byte first
                    // and evt[0] becomes its most significant byte. Bytes 11 22 33 44 become 44 33
                    // 22 11, giving date low bits 0x4433 and code 0x22 >> 2 = 8.
                    bTemp[3] = bProc[iProc];
                    bTemp[2] = bProc[iProc + 1];
                    bTemp[1] = bProc[iProc + 2];
                    bTemp[0] = bProc[iProc + 3];
                    iProc += 4;

                    // All-zero words skip the unknown-code check but are still handled by
                    // ProcessEvent.
                    if ((bTemp[0] | bTemp[1] | bTemp[2] | bTemp[3]) != 0x00) {
                        // The code is the top 6 bits of evt[2], so 0 to 63; its low 2 bits and
                        // evt[3] carry data.
                        int eventCode = bTemp[2] >> 2;
                        bool isCodeRecognized = Mp300EventTypes.ContainsKey(eventCode);

                        //Add to unknown codes list
                        if (!isCodeRecognized && !_unknownCodes.Contains(eventCode)) {
                            _unknownCodes.Add(eventCode);
                        }
                    }

                    // bTemp is reused for the next word, so ProcessEvent and its handlers must not
                    // keep the array.
                    ProcessEvent(bTemp);
                }
            }


            _rstReadEventsEnd.Set();
        }

        #region Dbg

        /// <summary>
        /// Formats an input event for debug output, or with zerosOnly a summary of the current
        /// ENV_ZERO run; it reads _ctxDate but never changes it.
        /// </summary>
        private string LogEventToString(byte[] evt, bool zerosOnly) {

            string logEvtMessage;

            if (zerosOnly) {
                // The summary shows the run length, its total date advance at 65536 per event, and
                // the current date times the timebase.
                return " ENV_ZERO x " + _dbgZeroCount.ToString("n0").PadLeft(12, ' ') + ", dxDate = " + (_dbgZeroCount * 65536).ToString("n0").PadLeft(16, ' ') + ", _ctxDate = " + (_ctxDate * _ctxTimebase).ToString("n0").PadLeft(16, ' ');
            }

            Enum_MP300EventTypes evtType = (Enum_MP300EventTypes)(byte)(evt[2] >> 2);
            UInt16 evtInField_16 = (UInt16)(((ushort)((evt[0]) << 8) | evt[1]));
            UInt16 evtInDataType_14 = (UInt16)(((evt[2] & 0x03) << 8) | (evt[3] & 0xFF));

            ulong ctxDateMask = 0xFFFFFFFFFFFF0000;
            ulong ctxDateNew = ((ulong)evt[0] << 8 | evt[1]);
            // Combines the current upper date bits with this event's low 16 bits, as
            // Context_UpdateDate does, without storing the result.
            ulong ctxDate = (_ctxDate & ctxDateMask) | ctxDateNew;

            logEvtMessage = " [" + Convert.ToString(evt[0], 2).PadLeft(8, '0') + ", " + Convert.ToString(evt[1], 2).PadLeft(8, '0') + ", " + Convert.ToString(evt[2], 2).PadLeft(8, '0') + ", " + Convert.ToString(evt[3], 2).PadLeft(8, '0') + "]  -   "
                + evtInField_16.ToString().PadLeft(9, ' ') + " - " + (evtType).ToString().PadRight(20, ' ') + " - " + evtInDataType_14 + "     _ctxDate = " + ((ctxDate * _ctxTimebase)).ToString("n0").PadLeft(16, ' ');
            return logEvtMessage;
        }

        #endregion

        /// <summary>
        /// Logs the event in debug mode, records its code once in _inCodes and calls the matching
        /// handler; a code without a case stops after that.
        /// </summary>
        private void ProcessEvent(Byte[] evt) {
            if (_dbgMode) {
                Dbg_RegisterLogEvent(evt);
            }

            //Get Code
            Enum_MP300EventTypes eventType = (Enum_MP300EventTypes)(byte)(evt[2] >> 2);

            //First event occurence registration
            if (!_inCodes.Contains((int)eventType)) {
                _inCodes.Add((int)eventType);
            }

            //Select event to process
            switch (eventType) {
                case Enum_MP300EventTypes.ENV_ZERO: {
                        ProcessEvent_ENV_ZERO(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_MODULATION_ON: {
                        ProcessEvent_ENV_MODULATION_ON(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_MODULATION_OFF: {
                        ProcessEvent_ENV_MODULATION_OFF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_TRIGGER_IN_ON: {
                        ProcessEvent_ENV_TRIGGER_IN_ON(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_TRIGGER_IN_Off: {
                        ProcessEvent_ENV_TRIGGER_IN_Off(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_FC_DETECT_ON: {
                        ProcessEvent_ENV_FC_DETECT_ON(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_FC_DETECT_OFF: {
                        ProcessEvent_ENV_FC_DETECT_OFF(evt);
                        break;
                    }
                case (Enum_MP300EventTypes.ENV_Z): {
                        ProcessEvent_ENV_Z(evt);
                        break;
                    }
                case (Enum_MP300EventTypes.ENV_X): {
                        ProcessEvent_ENV_X(evt);
                        break;
                    }
                case (Enum_MP300EventTypes.ENV_Y2): {
                        ProcessEvent_ENV_Y2(evt);
                        break;
                    }
                case (Enum_MP300EventTypes.ENV_Y1): {
                        ProcessEvent_ENV_Y1(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_COLLISION: {
                        ProcessEvent_ENV_COLLISION(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_D: {
                        ProcessEvent_ENV_D(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_E: {
                        ProcessEvent_ENV_E(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_F: {
                        ProcessEvent_ENV_F(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_FS_DETECT_ON: {
                        ProcessEvent_ENV_FS_DETECT_ON(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_FS_DETECT_OFF: {
                        ProcessEvent_ENV_FS_DETECT_OFF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_START_BIT: {
                        ProcessEvent_ENV_START_BIT(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PHASE_CHANGE: {
                        ProcessEvent_ENV_PHASE_CHANGE(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_CHAR: {
                        ProcessEvent_ENV_CHAR(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_SOF_B: {
                        ProcessEvent_ENV_SOF_B(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PICC_CHAR_AB: {
                        ProcessEvent_ENV_PICC_CHAR_AB(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PICC_START_CHAR_AB: {
                        ProcessEvent_ENV_PICC_START_CHAR_AB(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PCD_CHAR_F: {
                        ProcessEvent_ENV_PCD_CHAR_F(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PCD_START_CHAR_F: {
                        ProcessEvent_ENV_PCD_START_CHAR_F(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VICC_SOF: {
                        ProcessEvent_ENV_VICC_SOF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VICC_EOF: {
                        ProcessEvent_ENV_VICC_EOF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VCD_SOF: {
                        ProcessEvent_ENV_VCD_SOF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VCD_EOF: {
                        ProcessEvent_ENV_VCD_EOF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VICC_CHAR: {
                        ProcessEvent_ENV_VICC_CHAR(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VCD_CHAR: {
                        ProcessEvent_ENV_VCD_CHAR(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_TRIGGER_OUT_ON: {
                        ProcessEvent_ENV_TRIGGER_OUT_ON(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_TRIGGER_OUT_OFF: {
                        ProcessEvent_ENV_TRIGGER_OUT_OFF(evt);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_RF_MEAS_START: {
                        ProcessEvent_ENV_RF_MEAS_START(evt);
                        break;
                    }
                // An unhandled code leaves the date and all context unchanged, since only the
                // handlers call Context_UpdateDate.
                default: {
                        break;
                    }
            }

        }

        #region EventProcess

        /// <summary>
        /// Moves the date to the start of the next 65536 block: 0x12345 becomes 0x22345 and then
        /// 0x20000; no output is written.
        /// </summary>
        private void ProcessEvent_ENV_ZERO(byte[] evt) {
            _eventsInZero++;

            _ctxDate += 65536;
            _ctxDate &= 0xffffffffffff0000;
            //do not out ixvotra_log event, it's useless
        }

        /// <summary>
        /// Each simple handler first sets the low 16 date bits from the event, then writes a fixed
        /// field and type with that date; here field 10 with type 1.
        /// </summary>
        private void ProcessEvent_ENV_MODULATION_ON(byte[] evt) {
            Context_UpdateDate(evt);

            DataOut_MplogEvent(10, 0b0001, _ctxDate);
        }

        private void ProcessEvent_ENV_MODULATION_OFF(byte[] evt) {
            Context_UpdateDate(evt);

            DataOut_MplogEvent(11, 0b0001, _ctxDate);
        }

        /// <summary>
        /// The two trigger-in handlers share type 0b1010 and differ only in field, 1 here and 0
        /// below.
        /// </summary>
        private void ProcessEvent_ENV_TRIGGER_IN_ON(byte[] evt) {
            Context_UpdateDate(evt);
            DataOut_MplogEvent(1, 0b1010, _ctxDate);
        }

        private void ProcessEvent_ENV_TRIGGER_IN_Off(byte[] evt) {
            Context_UpdateDate(evt);
            DataOut_MplogEvent(0, 0b1010, _ctxDate);
        }

        /// <summary>
        /// The FC_DETECT pair writes type 1 with field 1 or 0.
        /// </summary>
        private void ProcessEvent_ENV_FC_DETECT_ON(byte[] evt) {
            Context_UpdateDate(evt);
            DataOut_MplogEvent(1, 0b0001, _ctxDate);
        }

        private void ProcessEvent_ENV_FC_DETECT_OFF(byte[] evt) {
            Context_UpdateDate(evt);
            DataOut_MplogEvent(0, 0b0001, _ctxDate);
        }

        /// <summary>
        /// Z is a 0 bit unless no frame is open, in which case it starts one: the PCD counters
        /// reset, a start event with field 0 and type 0b0110 follows the Z event, and the carrier
        /// state is saved for ENV_CHAR.
        /// </summary>
        private void ProcessEvent_ENV_Z(byte[] evt) {
            Context_UpdateDate(evt);

            // The rate update runs before the Z event is written, so a rate-change event comes
            // first with the same date.
            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(0, 0b0101, _ctxDate);

            if (_ctxGCharA == 0) {
                _ctxPcdBitsReceived = 0;
                _ctxPcdBytesReceived = 0;

                _ctxGCharA++;
                DataOut_MplogEvent(0, 0b0110, _ctxDate);
                _ctxEnvStartBitFsState = _ctx_IsCarrierDetected;
            }
            else {
                // A 0 bit: shift right with nothing entering at bit 15.
                _ctxCharAssy >>= 1;
                _ctxGCharA++;
                // At count 10 nine bits are in, eight data bits and the parity bit.
                if (10 == _ctxGCharA) {
                    ProcessCharA_CharFull_PcdPicc(_ctxDate, true);
                }
            }

            // Recorded after any character output, so the partial-byte date used at Y1 refers to
            // earlier X, Y or Z events.
            EventProcessXYZRecordPrev();
        }

        /// <summary>
        /// X is a 1 bit entering at bit 15; the counter rises and the character is written on
        /// reaching 10.
        /// </summary>
        private void ProcessEvent_ENV_X(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(1, 0b0101, _ctxDate);

            _ctxCharAssy >>= 1;
            _ctxCharAssy |= 0x8000;	//X equal 1
            _ctxGCharA++;
            if (10 == _ctxGCharA) {
                ProcessCharA_CharFull_PcdPicc(_ctxDate, true);
            }

            EventProcessXYZRecordPrev();
        }

        /// <summary>
        /// Y2 is a 0 bit, handled like a Z inside an open frame.
        /// </summary>
        private void ProcessEvent_ENV_Y2(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(2, 0b0101, _ctxDate);

            _ctxCharAssy >>= 1;
            _ctxGCharA++;
            if (10 == _ctxGCharA) {
                ProcessCharA_CharFull_PcdPicc(_ctxDate, true);
            }

            EventProcessXYZRecordPrev();
        }

        /// <summary>
        /// Y1 ends a PCD frame: after the rate update and its own event, any partial byte left in
        /// the shift register is written.
        /// </summary>
        private void ProcessEvent_ENV_Y1(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(3, 0b0101, _ctxDate);

            ProcessCharA_EocPCD_PcdCharA(_ctxDate);

            EventProcessXYZRecordPrev();
        }

        /// <summary>
        /// Writes field 6 with type 0b0101 and leaves the character state as it is.
        /// </summary>
        private void ProcessEvent_ENV_COLLISION(byte[] evt) {
            Context_UpdateDate(evt);

            DataOut_MplogEvent(6, 0b0101, _ctxDate);
        }

        /// <summary>
        /// D and E are the PICC-side 1 and 0 bits; a character completes when the bits counted here
        /// plus the PCD's trailing partial bits reach 10.
        /// </summary>
        private void ProcessEvent_ENV_D(byte[] evt) {
            Context_UpdateDate(evt);

            if (_ctxIsFirstD) {
                _ctxIsFirstD = false;
            }

            DataOut_MplogEvent(4, 0b0101, _ctxDate);
            // With no frame open, D starts one: it clears the register and writes a start event
            // whose field is the carrier state.
            if (_ctxGCharA == 0) {
                _ctxGCharA++;
                _ctxCharAssy = 0;
                DataOut_MplogEvent((ushort)(_ctx_IsCarrierDetected ? 1 : 0), 0b0110, _ctxDate);
            }
            else {
                _ctxCharAssy >>= 1;
                _ctxCharAssy |= 0x8000;	//D equal 1
                _ctxGCharA++;
                // Example: after a 3-bit PCD partial byte, PICC characters are written at count 7
                // instead of 10 until a frame-starting Z clears that bit count.
                if (10 == _ctxGCharA + _ctxPcdBitsReceived) {
                    ProcessCharA_CharFull_PcdPicc(_ctxDate, false);
                }
            }
        }

        private void ProcessEvent_ENV_E(byte[] evt) {
            Context_UpdateDate(evt);

            var tmp = _ctxDate;
            DataOut_MplogEvent(5, 0b0101, tmp);

            _ctxCharAssy >>= 1;
            _ctxGCharA++;
            if (10 == _ctxGCharA + _ctxPcdBitsReceived) {
                ProcessCharA_CharFull_PcdPicc(_ctxDate, false);
            }
        }

        /// <summary>
        /// F closes a PICC frame: a lone start is dropped, and a partial byte left in the register
        /// is shifted down and written as an 8-bit data event before the counters reset.
        /// </summary>
        private void ProcessEvent_ENV_F(byte[] evt) {
            Context_UpdateDate(evt);

            DataOut_MplogEvent(7, 0b0101, _ctxDate);

            if (_ctxGCharA == 1) {
                _ctxGCharA = 0;
                _ctxPcdBytesReceived = 0;
            }
            else if (_ctxGCharA > 1) {
                // A shift of 17 minus the count brings the received bits down to bit 0, e.g. count
                // 5 shifts by 12 and leaves 4 bits.
                _ctxCharAssy >>= (8 + (8 - _ctxGCharA + 1));
                DataOut_MplogEvent((ushort)(_ctxCharAssy & 0xff), 0b0111, _ctxDate);
                _ctxPcdBytesReceived = 0;
                _ctxGCharA = 0;
            }
        }

        /// <summary>
        /// Sets the carrier state used by later start bits, characters and rate updates; writes
        /// field 9 with type 1.
        /// </summary>
        private void ProcessEvent_ENV_FS_DETECT_ON(byte[] evt) {
            Context_UpdateDate(evt);

            _ctx_IsCarrierDetected = true;

            _fsDetectOffLast = _ctxDate;

            DataOut_MplogEvent(0b1001, 0b0001, _ctxDate);
        }

        /// <summary>
        /// Clears the carrier state and writes field 8 with type 1.
        /// </summary>
        private void ProcessEvent_ENV_FS_DETECT_OFF(byte[] evt) {
            Context_UpdateDate(evt);

            _ctx_IsCarrierDetected = false;

            DataOut_MplogEvent(0b1000, 0b0001, _ctxDate);
        }

        /// <summary>
        /// Saves the carrier state for the next ENV_CHAR and writes a start event whose field is 2
        /// plus the carrier bit; a rate-change event, if any, is written before it.
        /// </summary>
        private void ProcessEvent_ENV_START_BIT(byte[] evt) {
            Context_UpdateDate(evt);

            _ctxEnvStartBitFsState = _ctx_IsCarrierDetected;
            ushort outField = (Byte)(0b0010 | (_ctx_IsCarrierDetected ? 1 : 0));
            byte outDataType = 0b0110;

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        private void ProcessEvent_ENV_PHASE_CHANGE(byte[] evt) {
            Context_UpdateDate(evt);

            // Phase starts as on, so the first change writes field 4, the next 5, and so on
            // alternately.
            _ctxIsPhaseON = !_ctxIsPhaseON;
            ushort outField = (ushort)(_ctxIsPhaseON ? 5 : 4);
            byte outDataType = 0b0001;
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        /// <summary>
        /// Bit 0 of evt[3] picks a data character or a frame marker.
        /// </summary>
        private void ProcessEvent_ENV_CHAR(byte[] evt) {
            Context_UpdateDate(evt);

            ushort outField = (0);
            byte outDataType = 0;

            if ((evt[3] & 0x01) != 0x00) {
                // Data byte: bit 7 from bit 0 of evt[2] and bits 0 to 6 from bits 1 to 7 of
                // evt[3], with 2 plus the saved start-bit carrier state from bit 8 up. Example:
                // evt[2] low bit 1, evt[3] 0x83 and carrier set give 0x3C1.
                outField = (ushort)(((2 | (_ctxEnvStartBitFsState ? 1 : 0)) << 8) | (evt[2] & 0x01) << 7 | evt[3] >> 1);
                outDataType = 0b0111;
            }
            else {
                // Markers alternate: the first gives 0b1000, the next 0b1100, then 0b1000 again,
                // each with the current carrier bit in bit 0.
                int tmpType = 0b1000;
                if (0b1000 == _ctxEofSofLastValue) {
                    tmpType = 0b1100;
                    _ctxEofSofLastValue = 0b1100;
                }
                else
                    _ctxEofSofLastValue = 0b1000;

                outField = (ushort)(tmpType | (_ctx_IsCarrierDetected ? 1 : 0));
                outDataType = 0b1001;
            }

            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        /// <summary>
        /// Field 8 with carrier present, 9 without; its 4 rate bits go through the start-bit rate
        /// table.
        /// </summary>
        private void ProcessEvent_ENV_SOF_B(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent((ushort)(_ctx_IsCarrierDetected ? 8 : 9), 0b1001, _ctxDate);
        }

        private void ProcessEvent_ENV_PICC_CHAR_AB(byte[] evt) {
            Context_UpdateDate(evt);

            // Same 8-bit data layout as ENV_CHAR, with a fixed 0x100 above it.
            ushort outField = (ushort)(0x100 | ((ushort)(evt[2] & 0x01) << 7) | (evt[3] >> 1));
            byte outDataType = (0b0111);
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        /// <summary>
        /// Writes a start event whose field is the carrier bit, after any PICC rate change from the
        /// 3 low bits of evt[3].
        /// </summary>
        private void ProcessEvent_ENV_PICC_START_CHAR_AB(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent((ushort)(_ctx_IsCarrierDetected ? 1 : 0), 0b0110, _ctxDate);
        }

        private void ProcessEvent_ENV_PCD_CHAR_F(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            // evt[3] is the whole data byte; from bit 8 up sits 4 plus the carrier bit, e.g.
            // carrier set and byte 0xAB give 0x5AB.
            ushort outField = (ushort)(((4 | (_ctx_IsCarrierDetected ? 1 : 0)) << 8) | evt[3]);
            byte outDataType = 0b0111;
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        private void ProcessEvent_ENV_PCD_START_CHAR_F(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            // Field is 4 plus the carrier bit, so 4 or 5, with type 0b0110.
            ushort outField = (ushort)(4 | (_ctx_IsCarrierDetected ? 1 : 0));
            byte outDataType = 0b0110;
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        /// <summary>
        /// The four vicinity frame handlers write fixed fields 0x019, 0x01D, 0x018 and 0x01C with
        /// type 0b1001, after any rate change from the 2 low bits of evt[2].
        /// </summary>
        private void ProcessEvent_ENV_VICC_SOF(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(0x019, 0b1001, _ctxDate);
        }

        private void ProcessEvent_ENV_VICC_EOF(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(0x01D, 0b1001, _ctxDate);
        }

        private void ProcessEvent_ENV_VCD_SOF(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(0x018, 0b1001, _ctxDate);
        }

        private void ProcessEvent_ENV_VCD_EOF(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            DataOut_MplogEvent(0x01c, 0b1001, _ctxDate);
        }

        private void ProcessEvent_ENV_VICC_CHAR(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            // evt[3] is the data byte; 0x700 marks this handler's output and 0x600 the VCD one
            // below.
            ushort outField = (ushort)(0x700 | evt[3]);
            byte outDataType = 0b0111;
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        private void ProcessEvent_ENV_VCD_CHAR(byte[] evt) {
            Context_UpdateDate(evt);

            Context_UpdateDataRate(evt);

            ushort outField = (ushort)(0x600 | evt[3]);
            byte outDataType = 0b0111;
            DataOut_MplogEvent(outField, outDataType, _ctxDate);
        }

        /// <summary>
        /// The trigger-out pair writes type 0b1010 with field 0b111 here and 0b110 below.
        /// </summary>
        private void ProcessEvent_ENV_TRIGGER_OUT_ON(byte[] evt) {
            Context_UpdateDate(evt);

            DataOut_MplogEvent(0b111, 0b1010, _ctxDate);
        }

        private void ProcessEvent_ENV_TRIGGER_OUT_OFF(byte[] evt) {
            Context_UpdateDate(evt);
            DataOut_MplogEvent(0b110, 0b1010, _ctxDate);
        }

        /// <summary>
        /// Writes field 0 with type 0b1110.
        /// </summary>
        private void ProcessEvent_ENV_RF_MEAS_START(byte[] evt) {
            Context_UpdateDate(evt); ;

            DataOut_MplogEvent(0b000, 0b1110, _ctxDate);
        }

        #endregion

        /// <summary>
        /// Ends a PCD type A frame at Y1: with no data bits or just one the frame is dropped; with
        /// more, the received bits are written as a partial byte dated with _ctxXYZSeqPrevPrev and
        /// their count is kept for the PICC reply.
        /// </summary>
        private void ProcessCharA_EocPCD_PcdCharA(ulong ctxDate) {
            // Counts this end as a byte, so a value of 1 below means no full character came before
            // it.
            _ctxPcdBytesReceived++;
            if (_ctxGCharA == 1) {
                _ctxGCharA = 0;
            }
            else if (_ctxGCharA == 2) {
                _ctxGCharA = 0;
            }
            else if (_ctxGCharA > 2) {
                // A shift of 17 minus the count moves the received bits to the bottom, e.g. count
                // 6 shifts by 11 to leave 5 bits, and _ctxPcdBitsReceived becomes 4.
                ushort pcdFinalChar = (ushort)((_ctxCharAssy >> (8 + (8 - _ctxGCharA) + 1)));
                _ctxPcdBitsReceived = (byte)(_ctxGCharA - 2);
                // A partial byte with no full byte before it leaves the bit count at 0, so the
                // PICC reply keeps the full count of 10.
                if (_ctxPcdBytesReceived == 1)
                    _ctxPcdBitsReceived = 0;
                ulong tmp = _ctxXYZSeqPrevPrev;
                DataOut_MplogEvent((ushort)(pcdFinalChar & 0x0FF), 0b0111, tmp);
                _ctxGCharA = 0;
                _ctxPcdBytesReceived = 0;
            }

        }

        /// <summary>
        /// Writes an assembled nine-bit character: an optional parity-error event, the data byte
        /// with the PICC flag in bit 8, then a new start event, leaving the counter at 1 for the
        /// next character.
        /// </summary>
        private void ProcessCharA_CharFull_PcdPicc(ulong ctxDate, bool isPCD) {
            bool isParityErr = false;
            if (!_ctxDisableCalculParity)
                isParityErr = IsParityErrorDetected(_ctxCharAssy);

            if (isParityErr && !_cfgGCLASScopeCompatibility) {//write error code, only if ccp_compatibility_ngc[0] is false
                DataOut_MplogEvent(0x00000, 0b1000, ctxDate);
            }

            // Bits 7 to 14 hold the eight data bits with the first received lowest; bit 15, the
            // parity bit, is dropped by the mask.
            ushort chara = (ushort)(_ctxCharAssy >> 7);
            _ctxPcdBytesReceived++;
            // PCD characters get 0 and PICC characters 1, both in bit 8 of the data field and as
            // the start event field.
            int isPcdInt = isPCD ? 0 : 1;
            DataOut_MplogEvent((ushort)((((chara & 0x0FF)) | (isPcdInt << 8))), 0b0111, ctxDate);
            _ctxGCharA = 1;
            DataOut_MplogEvent((ushort)isPcdInt, 0b0110, ctxDate);
        }

        /// <summary>
        /// Moves the date history on by one X, Y or Z event.
        /// </summary>
        private void EventProcessXYZRecordPrev() {
            _ctxXYZSeqPrevPrev = _ctxXYZSeqPrev;
            _ctxXYZSeqPrev = _ctxDate;
        }

        /// <summary>
        /// Keeps bits 16 and up and takes the low 16 bits from evt[0] and evt[1]: with date 0x20000
        /// and bytes 12 34 the date becomes 0x21234.
        /// </summary>
        private void Context_UpdateDate(byte[] evt) {
            ulong ctxDateMask = 0xFFFFFFFFFFFF0000;
            ulong ctxDateNew = ((ulong)(evt[0]) << 8 | evt[1]);
            _ctxDate &= ctxDateMask;
            _ctxDate |= ctxDateNew;
        }

        /// <summary>
        /// Picks the rate bits and table per event family: 2 bits of evt[3] for X, Y and Z, 4 for
        /// start bit and SOF_B, 3 for type AB start, and 2 bits of evt[2] for FeliCa and vicinity
        /// events.
        /// </summary>
        private void Context_UpdateDataRate(byte[] evt) {
            Enum_MP300EventTypes evtType = (Enum_MP300EventTypes)(byte)(evt[2] >> 2);
            switch (evtType) {
                case Enum_MP300EventTypes.ENV_Z:
                case Enum_MP300EventTypes.ENV_X:
                case Enum_MP300EventTypes.ENV_Y2:
                case Enum_MP300EventTypes.ENV_Y1: {
                        byte dataRate = (byte)(evt[3] & 0x03);
                        Context_UpdateDataRate1XYZ(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_START_BIT: {
                        byte dataRate = (byte)(evt[3] & 0x0F);
                        Context_UpdateDataRate3EnvStartBit(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PICC_START_CHAR_AB: {
                        byte dataRate = (byte)(evt[3] & 0x07);
                        Context_UpdateDataRate2StartCharAB(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_SOF_B: {
                        byte dataRate = (byte)(evt[3] & 0x0F);
                        Context_UpdateDataRate3EnvStartBit(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_PCD_CHAR_F:
                case Enum_MP300EventTypes.ENV_PCD_START_CHAR_F: {
                        byte dataRate = (byte)(evt[2] & 0x03);
                        Context_UpdateDataRate4FeliCa(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VICC_SOF:
                case Enum_MP300EventTypes.ENV_VICC_EOF:
                case Enum_MP300EventTypes.ENV_VICC_CHAR: {
                        byte dataRate = (byte)(evt[2] & 0x03);
                        Context_UpdateDataRate5VICC(_ctxDate, dataRate);
                        break;
                    }
                case Enum_MP300EventTypes.ENV_VCD_SOF:
                case Enum_MP300EventTypes.ENV_VCD_EOF:
                case Enum_MP300EventTypes.ENV_VCD_CHAR: {
                        byte dataRate = (byte)(evt[2] & 0x03);
                        Context_UpdateDataRate6VCD(_ctxDate, dataRate);
                        break;
                    }
                default: {
                        break;
                    }
            }
        }


        /// <summary>
        /// Values 0 to 3 pick the four type A PCD rates; a change, or the first rate after a reset,
        /// writes the combined rate field with type 0b1100. Example: value 2 gives mask 0x10, and
        /// with a PICC mask of 1 the field is 0x11.
        /// </summary>
        private void Context_UpdateDataRate1XYZ(ulong date, byte dataRate) {

            Enum_DataRates dataRatePCD = Enum_DataRates.PCD_A_106;
            switch (dataRate) {
                case (0): {
                        dataRatePCD = Enum_DataRates.PCD_A_106;
                        break;
                    }
                case (1): {
                        dataRatePCD = Enum_DataRates.PCD_A_212;
                        break;
                    }
                case (2): {
                        dataRatePCD = Enum_DataRates.PCD_A_424;
                        break;
                    }
                case (3): {
                        dataRatePCD = Enum_DataRates.PCD_A_848;
                        break;
                    }
                default: {
                        return;
                    }
            }

            if (!_ctxIsDataRatePCDSet || dataRatePCD != _ctxDataRatePCD) {
                _ctxIsDataRatePCDSet = true;
                _ctxDataRatePCD = dataRatePCD;
                _ctxDataRateMaskPcd = (UInt16)(dataRate << 3);
                DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
            }
        }


        /// <summary>
        /// Values 0 to 6 pick PICC rates and 7 leaves the context unchanged; the value itself
        /// becomes the PICC mask at bit 0.
        /// </summary>
        private void Context_UpdateDataRate2StartCharAB(ulong date, byte dataRate) {
            Enum_DataRates dataRatePICC = Enum_DataRates.PICC_106;
            switch (dataRate) {
                case (0): {
                        dataRatePICC = Enum_DataRates.PICC_106;
                        break;
                    }
                case (1): {
                        dataRatePICC = Enum_DataRates.PICC_212;
                        break;
                    }
                case (2): {
                        dataRatePICC = Enum_DataRates.PICC_424;
                        break;
                    }
                case (3): {
                        dataRatePICC = Enum_DataRates.PICC_848;
                        break;
                    }
                case (4): {
                        dataRatePICC = Enum_DataRates.PICC_1696;
                        break;
                    }
                case (5): {
                        dataRatePICC = Enum_DataRates.PICC_3392;
                        break;
                    }
                case (6): {
                        dataRatePICC = Enum_DataRates.PICC_6784;
                        break;
                    }
                default: {
                        return;
                    }
            }

            if (!_ctxIsDataRatePICCSet || dataRatePICC != _ctxDataRatePICC) {
                _ctxIsDataRatePICCSet = true;
                _ctxDataRatePICC = dataRatePICC;
                _ctxDataRateMaskPicc = dataRate;
                DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
            }

        }


        /// <summary>
        /// Handles only odd codes 1 to 13; even codes and 15 are ignored. The carrier state picks
        /// the side: with carrier the PICC mask at bit 0 is updated, without it the PCD mask at bit
        /// 3. Example: code 5 without carrier gives PCD mask 2 &lt;&lt; 3 = 0x10.
        /// </summary>
        private void Context_UpdateDataRate3EnvStartBit(ulong date, byte dataRate) {
            Enum_DataRates dataRatePICC = Enum_DataRates.PICC_106;
            bool isPCD = false;
            int dataRate2BitPCD = 0;
            int dataRate2BitPICC = 0;
            switch (dataRate) {
                case (1): {
                        // For codes 1 to 7 the enum value chosen also depends on the carrier
                        // state; codes 9 to 13 use one value either way.
                        dataRatePICC = (_ctx_IsCarrierDetected ? Enum_DataRates.PCD_A_106 : Enum_DataRates.PICC_106);
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 0;
                        dataRate2BitPICC = 0;
                        break;
                    }
                case (3): {
                        dataRatePICC = (_ctx_IsCarrierDetected ? Enum_DataRates.PCD_A_212 : Enum_DataRates.PICC_212);
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 1;
                        dataRate2BitPICC = 1;
                        break;
                    }
                case (5): {
                        dataRatePICC = (_ctx_IsCarrierDetected ? Enum_DataRates.PCD_A_424 : Enum_DataRates.PICC_424);
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 2;
                        dataRate2BitPICC = 2;
                        break;
                    }
                case (7): {
                        dataRatePICC = (_ctx_IsCarrierDetected ? Enum_DataRates.PCD_A_848 : Enum_DataRates.PICC_848);
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 3;
                        dataRate2BitPICC = 3;
                        break;
                    }

                //FeliCa
                case (9): {
                        dataRatePICC = Enum_DataRates.FeliCa_212;
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 4;
                        dataRate2BitPICC = 4;
                        break;
                    }
                case (11): {
                        dataRatePICC = Enum_DataRates.FeliCa_424;
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 5;
                        dataRate2BitPICC = 5;
                        break;
                    }
                //V3
                case (13): {
                        dataRatePICC = Enum_DataRates.V3ASK_1696;
                        isPCD = !_ctx_IsCarrierDetected;
                        dataRate2BitPCD = 6;
                        dataRate2BitPICC = 6;
                        break;
                    }

                default: {
                        return;
                    }
            }

            // Recomputed after the switch; every case sets the same value, so the side depends
            // only on the carrier.
            isPCD = !_ctx_IsCarrierDetected;

            if (!isPCD) {
                if (!_ctxIsDataRatePICCSet || dataRatePICC != _ctxDataRatePICC) {
                    _ctxIsDataRatePICCSet = true;
                    _ctxDataRatePICC = dataRatePICC;
                    const int dataOffet1 = 0;
                    _ctxDataRateMaskPicc = (UInt16)(dataRate2BitPICC << dataOffet1);
                    DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
                }
            }
            else {
                // The chosen value is compared with the last PCD rate, and a difference writes the
                // new combined field.
                if (!_ctxIsDataRatePCDSet || dataRatePICC != _ctxDataRatePCD) {
                    _ctxIsDataRatePCDSet = true;
                    _ctxDataRatePCD = dataRatePICC;
                    const int dataOffet1 = 3;
                    _ctxDataRateMaskPcd = (UInt16)(dataRate2BitPCD << dataOffet1);
                    DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
                }
            }

        }

        /// <summary>
        /// Only values 0 and 1 are used, giving PCD masks 1 and 2 at bit 3, i.e. 0x08 and 0x10.
        /// </summary>
        private void Context_UpdateDataRate4FeliCa(ulong date, byte dataRate) {
            Enum_DataRates dataRatePCD = Enum_DataRates.PCD_A_106;
            int dataRate2BitPCD = 0;
            switch (dataRate) {
                case (0): {
                        dataRatePCD = Enum_DataRates.PCD_A_212;
                        dataRate2BitPCD = 1;
                        break;
                    }
                case (1): {
                        dataRatePCD = Enum_DataRates.PCD_A_424;
                        dataRate2BitPCD = 2;
                        break;
                    }
                default: {
                        return;
                    }
            }

            if (!_ctxIsDataRatePCDSet || dataRatePCD != _ctxDataRatePCD) {
                _ctxIsDataRatePCDSet = true;
                _ctxDataRatePCD = dataRatePCD;
                const int dataOffet1 = 3;
                _ctxDataRateMaskPcd = (UInt16)(dataRate2BitPCD << dataOffet1);
                DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
            }

        }
        /// <summary>
        /// Values 0 or 3 give mask 0 and values 1 or 4 give mask 1, placed at bit 10 of the rate
        /// field, i.e. 0 or 0x400; other values are ignored.
        /// </summary>
        private void Context_UpdateDataRate5VICC(ulong date, byte dataRate) {
            Enum_DataRates dataRatePICC = Enum_DataRates.PICC_106;
            int dataRate2BitPICC = 0;
            switch (dataRate) {
                case (0):
                case (3): {
                        dataRatePICC = Enum_DataRates.Vicinity_LowDataRate;
                        dataRate2BitPICC = 0;
                        break;
                    }
                case (1):
                case (4): {
                        dataRatePICC = Enum_DataRates.Vicinity_HighDataRate;
                        dataRate2BitPICC = 1;
                        break;
                    }
                default: {
                        return;
                    }
            }

            if (!_ctxIsDataRatePICCSet || dataRatePICC != _ctxDataRatePICC) {
                _ctxIsDataRatePICCSet = true;
                _ctxDataRatePICC = dataRatePICC;
                const int dataOffet1 = 9 + 1;
                _ctxDataRateMaskPicc = (UInt16)(dataRate2BitPICC << dataOffet1);
                DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
            }

        }
        /// <summary>
        /// Value 0 gives mask 0 and 2 gives mask 1 at bit 11, i.e. 0x800; 1 and 3 are ignored.
        /// </summary>
        private void Context_UpdateDataRate6VCD(ulong date, byte dataRate) {
            Enum_DataRates dataRatePCD = Enum_DataRates.PCD_A_106;
            int dataRate2BitPCD = 0;
            switch (dataRate) {
                case (0): {
                        dataRatePCD = Enum_DataRates.Vicinity_1_256;
                        dataRate2BitPCD = 0;
                        break;
                    }
                case (2): {
                        dataRatePCD = Enum_DataRates.Vicinity_1_4;
                        dataRate2BitPCD = 1;
                        break;
                    }
                default: {
                        return;
                    }
            }

            if (!_ctxIsDataRatePCDSet || dataRatePCD != _ctxDataRatePCD) {
                _ctxIsDataRatePCDSet = true;
                _ctxDataRatePCD = dataRatePCD;
                const int dataOffet1 = 9 + 2;
                _ctxDataRateMaskPcd = (UInt16)(dataRate2BitPCD << dataOffet1);
                DataOut_MplogEvent((ushort)(_ctxDataRateMaskPcd | _ctxDataRateMaskPicc), 0b1100, date);
            }

        }

        /// <summary>
        /// Serialises _ctxOutEvent into 8 bytes: the field's low byte, then field bits 8 to 11 with
        /// the type in the high nibble, then six date bytes least significant first. Example:
        /// 0x2123473C1 gives C1 73 34 12 02 00 00 00.
        /// </summary>
        private byte[] Context_OutEventBytes() {
            ulong outField = _ctxOutEvent & 0xFFF;
            ulong outDataType = (_ctxOutEvent >> 12) & 0x0F;
            ulong outDate = (_ctxOutEvent >> 16);

            byte[] bRes = new byte[8];
            bRes[2] = (byte)(outDate & 0xff);
            bRes[3] = (byte)((outDate >> 8) & 0xff);
            bRes[4] = (byte)((outDate >> 16) & 0xff);
            bRes[5] = (byte)((outDate >> 24) & 0xff);
            bRes[6] = (byte)((outDate >> 32) & 0xff);
            bRes[7] = (byte)((outDate >> 40) & 0xff);
            // Operator precedence makes this ((field >> 8) & 0x0F) | (type << 4).
            bRes[1] = (byte)((outField >> 8) & 0x0F | outDataType << 4);
            bRes[0] = (byte)(outField & 0xff);

            return bRes;

        }

        /// <summary>
        /// Counts ones in bits 15 down to 7, the eight data bits and the parity bit, and reports an
        /// error when the count is even. Example: data 0x01 with parity bit 0 has one set bit, odd,
        /// so no error; with parity 1 it has two, an error.
        /// </summary>
        private bool IsParityErrorDetected(ushort the_char) {
            int i;
            int parity_counter = 0;
            ushort value = 0x8000;

            for (i = 0; i < 9; i++) {
                if ((the_char & value) != 0) parity_counter++;
                value >>= 1;
            }
            return parity_counter % 2 == 0;
        }

        #region Commands & configuration

        /// <summary>
        /// Blocks the caller for about a second: 500 ms through a timer and _stopReadRst, then,
        /// after marking reading stopped and waking both sides of the buffer hand-off, another 500
        /// ms before the writer is closed. It then writes the debug log in debug mode and raises
        /// Evt_AnalyzeEnded.
        /// </summary>
        public void Cmd_StopRead() {
            //StopRead_Timer
            _stopReadTmr = new System.Timers.Timer();
            _stopReadTmr.Interval = 500; //wait 500ms to let frames ended writing
            _stopReadTmr.Elapsed += _stopReadTmr_Elapsed;
            _stopReadTmr.Start();
            _stopReadRst.WaitOne();
            //StopRead_Timer - END


            IsReading = false;
            BackupTimer_Stop();
            // Wakes a processing loop or reader that may be waiting, so it sees IsReading false
            // and leaves.
            _rstNewData.Set();
            _rstBufferShift.Set();
            Thread.Sleep(500);
            Writer.CloseWriter();

            if (_dbgMode) {
                Dbg_WriteLog();
            }

            if (Evt_AnalyzeEnded != null)
                Evt_AnalyzeEnded(this, null);
        }

        //StopRead_Timer

        private System.Timers.Timer _stopReadTmr;
        /// <summary>
        /// Releases Cmd_StopRead, then stops and disposes the timer so it fires only once.
        /// </summary>
        private void _stopReadTmr_Elapsed(object sender, ElapsedEventArgs e) {
            _stopReadRst.Set();
            _stopReadTmr.Stop();
            _stopReadTmr.Dispose();
        }

        /// <summary>
        /// Ignored when there is no writer.
        /// </summary>
        public void SetMplogFileName(String fName) {
            if (_writer != null) {
                _writer.SetMplogFileName(fName);
            }
        }

        private void SetRawFileName(String fName) {
            if (_writer != null) {
                _writer.SetRawLogFileName(fName);
            }
        }

        #endregion


        #region Dbg Methods

        /// <summary>
        /// Adds one debug line per non-ENV_ZERO event, preceded by one summary line for any
        /// ENV_ZERO run since the last such event; ENV_ZERO events only lengthen the run.
        /// </summary>
        private void Dbg_RegisterLogEvent(byte[] evt) {
            if (!_dbgMode)
                return;

            string logEvtMessage;

            Enum_MP300EventTypes evtType = (Enum_MP300EventTypes)(byte)(evt[2] >> 2);

            if (evtType != Enum_MP300EventTypes.ENV_ZERO) {
                if (0 < _dbgZeroCount) {
                    logEvtMessage = LogEventToString(evt, true);
                    _lstDbgEvents.Add("LOG:    " + logEvtMessage);
                }

                logEvtMessage = LogEventToString(evt, false);

                //Add to debug list
                _lstDbgEvents.Add("LOG:    " + logEvtMessage);
                _dbgZeroCount = 0;
            }
            else {
                _dbgZeroCount++;
            }
        }

        /// <summary>
        /// Keeps the list bounded: past 10000 lines the oldest 5000 are removed, so only recent
        /// lines reach the log file.
        /// </summary>
        private void Dbg_RegisterMplogEvent(byte[] data) {
            if (!_dbgMode)
                return;

            string msg = Dbg_MplogEventToString(data);
            _lstDbgEvents.Add(msg);

            if (_lstDbgEvents.Count > 10000) {
                _lstDbgEvents.RemoveRange(0, 5000);
            }
        }

        /// <summary>
        /// Formats an output event as its bytes in binary, the 48-bit date from bytes 2 to 7 times
        /// the timebase, the type from the high nibble of byte 1 and a field value.
        /// </summary>
        private string Dbg_MplogEventToString(byte[] evt) {
            string msg = "==>MPLOG:";
            ulong ctxDate = ((ulong)evt[7] << (8 * 5)) | ((ulong)evt[6] << (8 * 4)) | ((ulong)evt[5] << (8 * 3)) | ((ulong)evt[4] << (8 * 2)) | ((ulong)evt[3] << (8 * 1)) | evt[2];
            byte type = (byte)(evt[1] >> 4);
            UInt16 field_12 = (byte)((evt[0] | ((evt[1] & 0xF) << 8)));

            var str = Enumerable.Aggregate(Enumerable.Select(Enumerable.Range(0, evt.Length), i => Convert.ToString(evt[i], 2).PadLeft(8, '0')), (a, b) => a + "," + b);

            msg += "[" + str + "] ";
            msg += "date=" + (ctxDate * _ctxTimebase).ToString("n0");
            msg += " - ";
            msg += "type=" + (Enum_MP300OutputEventTypes)type;
            msg += " - ";
            string fieldStr = Convert.ToString(field_12, 2);
            msg += "field=[" + fieldStr + "] (" + field_12 + ")";


            return msg;
        }

        /// <summary>
        /// Overwrites dbgLog.log in the current directory with all kept debug lines between a title
        /// and blank lines.
        /// </summary>
        private void Dbg_WriteLog() {
            using (FileStream fs = new FileStream("dbgLog.log", FileMode.Create)) {
                using (StreamWriter sw = new StreamWriter(fs)) {
                    sw.WriteLine("===================ACL1 Debug data========================");
                    sw.WriteLine("");
                    sw.WriteLine("");

                    foreach (var str in _lstDbgEvents) {
                        sw.WriteLine(str);
                    }

                    sw.WriteLine("");
                    sw.WriteLine("");
                }
            }
        }

        #endregion

        #endregion
    }
}
