/*
 * Turns raw spy datagrams into blocks of spy events and publishes them. TranslateEvents queues
 * each datagram and, when no job runs, starts a task that runs ProcessQueue with a fresh
 * translator. That task joins each datagram to the bytes the translator left over and translates
 * events until the translator's state says to stop. Events go into a contactless or a contact
 * block by their header. A block is published as a clone and then disposed when the translator
 * reports Completed or end of file. One lazily created instance, reached through static methods,
 * holds all state, with _queueLock guarding the queue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using TelsaTra.Mp007.Enums;
using TelsaTra.Mp007.Events;
using TelsaTra.Mp007.Tools;
using MPModel.Messages.Scope;
using MPSDK4.Tools;

namespace TelsaTra.Mp007.Factories
{
    public sealed partial class Mp007SpyEventFactory
    {
        //============================================================================
        // Singleton
        private static readonly Lazy<Mp007SpyEventFactory> Lazy = new Lazy<Mp007SpyEventFactory>();
        
        /// <summary>
        /// Created on first access; Lazy&lt;T&gt; in its default mode runs that creation once even
        /// when several threads ask at the same time.
        /// </summary>
        private static Mp007SpyEventFactory Instance { get { return Lazy.Value; } }

        //============================================================================
        // Private attributes
        
        private Mp007SpyContract _spyContract = new Mp007SpyContract();
        /// <summary>
        /// How long StopEventTranslation waits for the processing task, in milliseconds, before it
        /// gives up and keeps the task.
        /// </summary>
        private const int EndTaskTimeout = 5000;
        /// <summary>
        /// Replaced by each new processing task and set to null when capture stops;
        /// TranslateSpyContract and StopEventLostComm both cope with null.
        /// </summary>
        private Mp007SpyEventTranslator _translator;

        private readonly object _queueLock = new object();
        /// <summary>
        /// Null until the first datagram or lost link; datagrams wait here in arrival order for
        /// ProcessQueue.
        /// </summary>
        private Queue<byte[]> _frameQueue;
        /// <summary>
        /// True from the start of a processing task until ProcessQueue leaves its loop or
        /// StopEventTranslation finishes waiting; while true, TranslateEvents only enqueues.
        /// </summary>
        private bool _jobRunning;
        private Task _processingTask;
        /// <summary>
        /// One source per task; cancelling it ends ProcessQueue and ProcessFrame at their next loop
        /// check.
        /// </summary>
        private CancellationTokenSource _cancellationTokenSource;

        private readonly object _timerLock = new object();

        /// <summary>
        /// Contactless events, including those without a header; null after each publish until
        /// BufferizeEvent needs it again.
        /// </summary>
        private Mp007SpyEventBlock _spyEventBlock;
        /// <summary>
        /// Events whose header is not Contactless, kept apart so each kind is published as its own
        /// block.
        /// </summary>
        private Mp007SpyEventBlock _spyEventContactBlock;

        //============================================================================
        
        public static void ReinitInstance()
        {
            // Drops datagrams left from an earlier run; the queue object is kept, and a null queue
            // is left for TranslateEvents to create.
            lock (Instance._queueLock)
            {
                if (Instance._frameQueue != null)
                {
                    Instance._frameQueue.Clear();
                }   
            }

            // Unregistering first keeps a single handler, since ReinitInstance runs on every
            // start.
            Messenger.Default.Unregister<StreamingCaptureMessage>(Instance);
            Messenger.Default.Register<StreamingCaptureMessage>(Instance, Instance.OnStreamingCaptureMessageReceived);
        }

        /// <summary>
        /// Passes the stored contract to the current translator, if there is one; ProcessQueue also
        /// passes it whenever a task starts.
        /// </summary>
        public static void DefineSpyContract(string contract)
        {
            Instance.TranslateSpyContract();
        }

        /// <summary>
        /// Used when the device link is lost: it flushes pending events as an end-of-file block and
        /// leaves the queue, blocks and translator ready for a new run.
        /// </summary>
        public static void StopEventLostComm()
        {
            // The processing task ends first, so it no longer changes the blocks and the next
            // datagrams start a new one.
            StopEventTranslation();
            lock (Instance._queueLock)
            {
                Instance._frameQueue = new Queue<byte[]>();
                if (Instance._spyEventBlock != null)
                {
                    Instance._spyEventBlock.Clear();
                }
                else
                {
                    Instance._spyEventBlock = new Mp007SpyEventBlock();
                }

                if (Instance._spyEventContactBlock != null)
                {
                    Instance._spyEventContactBlock.Clear();
                }
                else
                {
                    Instance._spyEventContactBlock = new Mp007SpyEventBlock();
                }

                // A translator is created when capture had stopped or none ran yet, so
                // CommunicationLost always has one to act on.
                if (Instance._translator == null)
                {
                    Instance._translator = new Mp007SpyEventTranslator();	
                    Instance._translator.CommunicationLost();
                    // The EndOfFile control event is stored, then the end-of-file path runs on
                    // this thread under _queueLock and publishes each non-empty block.
                    Instance._spyEventBlock.Store(new Mp007SpyControlEvent { Type = EMp007ControlType.EndOfFile });
                    Instance.ActionOnTranslatorState(EMp007TranslatorState.EndOfFileFound, true);
                }
                else
                {
                    Instance._translator.CommunicationLost();
                    Instance._spyEventBlock.Store(new Mp007SpyControlEvent { Type = EMp007ControlType.EndOfFile });
                    Instance.ActionOnTranslatorState(EMp007TranslatorState.EndOfFileFound, true);
                }
            }
        }

        /// <summary>
        /// Cancels the task's token and waits up to EndTaskTimeout for the task to end; afterwards
        /// _jobRunning is false even if the wait threw, so the next datagram starts a new task.
        /// </summary>
        public static void StopEventTranslation()
        {
            if (Instance._cancellationTokenSource != null)
            {
                Instance._cancellationTokenSource.Cancel();
            }
            if (Instance._processingTask != null)
            {
                var dateTime = DateTime.Now;
                try
                {
                    try
                    {
                        // If the token was cancelled before the task started, the task ends as
                        // cancelled and Wait throws an AggregateException around a
                        // TaskCanceledException, which the handler below absorbs.
                        Instance._processingTask.Wait(EndTaskTimeout);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                    catch (AggregateException ae)
                    {
                        if (!(ae.InnerException is TaskCanceledException))
                        {
                            MPModel.Exceptions.CErrorTools.TraceError(ae);
                            throw ae;
                        }

                    }
                    catch (Exception ex)
                    {
                        MPModel.Exceptions.CErrorTools.TraceError(ex);
                        throw ex;
                    }
                }
                finally
                {
                    Instance._jobRunning = false;
                }

                // The elapsed time stands in for Wait's result. Under 5000 ms means the task
                // ended, so it can be disposed. After a timeout the still running task is kept,
                // since Task.Dispose throws for a task that has not finished.
                var timeSpan = DateTime.Now.Subtract(dateTime);
                if (timeSpan.TotalMilliseconds < EndTaskTimeout)
                {
                    Instance._processingTask.Dispose();
                    Instance._processingTask = null;
                }

            }
        }

        /// <summary>
        /// Called for each datagram; it always enqueues, and only starts a task when none is
        /// running.
        /// </summary>
        public static void TranslateEvents(byte[] frame)
        {
            // Store the datagram
            lock (Instance._queueLock)
            {
                if (Instance._frameQueue == null)
                {
                    Instance._frameQueue = new Queue<byte[]>();
                }
                Instance._frameQueue.Enqueue(frame);
            }

            if (Instance._jobRunning) return; // A thread is already processing the queue
            Instance._jobRunning = true;

            // Prepare 
            Instance._translator = new Mp007SpyEventTranslator();
            // A fresh translator and token per task, so no partial state or earlier cancellation
            // carries over.
            Instance._cancellationTokenSource = new CancellationTokenSource();
            // The token passed here only stops a task that has not started yet; once the task
            // runs, ProcessQueue polls the token itself.
            Instance._processingTask = Task.Factory.StartNew(Instance.ProcessQueue, Instance._cancellationTokenSource.Token);
        }

        private void TranslateSpyContract()
        {
            if (_translator != null)
            {
                _translator.DefineContract(_spyContract);
            }
        }

        private void OnStreamingCaptureMessageReceived(StreamingCaptureMessage message)
        {
            if (message.CaptureState == EStreamingCaptureState.Stopped)
            {
                // The processing task ends before its translator goes; new datagrams start both again.
                StopEventTranslation();
                Instance._translator = null;
            }
        }

        /// <summary>
        /// Task body: pulls one datagram at a time and translates it together with the bytes the
        /// previous one left, sleeping half a second while the queue is empty. It stops on
        /// cancellation or when the translator reports InvalidFrame; queued datagrams then stay for
        /// the next task, which starts with no leftover.
        /// </summary>
        private void ProcessQueue()
        {
            var frameCount = 0; // Amount of unhashed datagram
            byte[] frame = null; // Current datagram
            List<byte> buffer = null; // Bytes extracted from previous datagram (not read at all or partially)

            _translator.DefineContract(this._spyContract);
            while (!_cancellationTokenSource.Token.IsCancellationRequested) // Check if the task doesn't has to be cancelled
            {
                frameCount = 0;
                lock (_queueLock)
                {
                    // Count and dequeue happen under the same lock, so frame holds a new datagram
                    // only when frameCount is above zero.
                    frameCount = _frameQueue.Count;
                    if (_frameQueue.Count > 0)
                        frame = _frameQueue.Dequeue();
                }
                
                if (frameCount > 0)
                {
                    buffer = ProcessFrame(frame, buffer);
                    if(_translator.State == EMp007TranslatorState.InvalidFrame)
                        break;
                }
                else
                {
                    Thread.Sleep(500); // Wait until new frame is available
                }
            }

            _jobRunning = false;
        }

        /// <summary>
        /// Joins the leftover bytes to the new datagram, feeds them to the translator and
        /// translates until ShouldContinueLooping says stop, storing each event and acting on each
        /// state. Example: 4 leftover bytes and an 8-byte datagram feed 12 bytes. Returns a copy of
        /// what the translator still holds in Bytes, or null when it holds nothing.
        /// </summary>
        private List<byte> ProcessFrame(IEnumerable<byte> frame, List<byte> rest)
        {
            var bytes = frame.ToList();
            
            if (rest != null)
            {
                rest.AddRange(bytes);
                bytes = rest;
            }

            // Feeding
            _translator.Feed(bytes.ToList());

            var loop = true;
            while (loop && !_cancellationTokenSource.Token.IsCancellationRequested)
            {
                // Events without a header, and a null event, count as contactless, so the state
                // action then targets the contactless block.
                var isContactless = true;
                Mp007SpyEvent spyEvent;
                // Translation
                spyEvent = _translator.Translate();
                var eventWithHeader = spyEvent as Mp007SpyEventWithHeader;
                if (eventWithHeader != null)
                {
                    isContactless = eventWithHeader.Header == EMp007Header.Contactless;
                }

                if (spyEvent != null)
                {
                    BufferizeEvent(spyEvent, isContactless);
                }
                // Called even when no event came out, so a state such as InvalidFrame still clears
                // the right block.
                ActionOnTranslatorState(_translator.State, isContactless); // Inform on translator state
              
                // Should continue looping?
                loop = ShouldContinueLooping(_translator.State);
            }

            // Rest
            return _translator.Bytes == null ? null : _translator.Bytes.ToList();
        }

        /// <summary>
        /// Completed continues only while the translator still holds bytes; NotEnoughSourceBits,
        /// InvalidFrame and EndOfFileFound stop; any other state, DateRefreshFound included, keeps
        /// translating.
        /// </summary>
        private bool ShouldContinueLooping(EMp007TranslatorState state)
        {
            bool loop = true;
            switch (state)
            {
                case EMp007TranslatorState.Completed:
                    if (_translator.Bytes == null) loop = false;
                    break;
                case EMp007TranslatorState.NotEnoughSourceBits:
                    loop = false;
                    break;
                case EMp007TranslatorState.InvalidFrame:
                    loop = false;
                    break;
                case EMp007TranslatorState.EndOfFileFound:
                    loop = false;
                    break;
            }
            return loop;
        }

        /// <summary>
        /// Completed publishes the block of the event's kind and drops it. EndOfFileFound publishes
        /// both non-empty blocks and drops both. InvalidFrame drops the block of the event's kind
        /// without publishing it. Any other state does nothing.
        /// </summary>
        private void ActionOnTranslatorState(EMp007TranslatorState state, bool isContactless)
        {
            switch (state)
            {
                case EMp007TranslatorState.Completed:

                    if(isContactless)
                    {
                        // A clone is published because the block is disposed right after.
                        MpEventAggregator.Publish<Mp007SpyEventBlockMessage>(new Mp007SpyEventBlockMessage
                                                                                 {
                                                                                     SpyEventBlock =
                                                                                         _spyEventBlock.Clone()
                                                                                 });
                        ClearBufferizedEvents(true, false);
                    }
                    else
                    {
                        MpEventAggregator.Publish<Mp007SpyEventBlockMessage>(new Mp007SpyEventBlockMessage
                                                                                 {
                                                                                     SpyEventBlock =
                                                                                         _spyEventContactBlock.Clone()
                                                                                 });
                        ClearBufferizedEvents(false, true);
                    }
                    break;
                case EMp007TranslatorState.EndOfFileFound:

                    // Transfer Contactless events if existed
                    if (_spyEventBlock != null && _spyEventBlock.Count != 0)
                    {
                        MpEventAggregator.Publish<Mp007SpyEventBlockMessage>(new Mp007SpyEventBlockMessage
                        {
                            SpyEventBlock =
                                _spyEventBlock.Clone()
                        });
                    }

                    // Transfer Contact events if existed
                    if (_spyEventContactBlock != null && _spyEventContactBlock.Count != 0)
                    {
                        MpEventAggregator.Publish<Mp007SpyEventBlockMessage>(new Mp007SpyEventBlockMessage
                        {
                            SpyEventBlock =
                                _spyEventContactBlock.Clone()
                        });
                    }

                    ClearBufferizedEvents(true, true);

                    break;
                case EMp007TranslatorState.InvalidFrame:
                    if (isContactless)
                    {
                        ClearBufferizedEvents(true, false);
                    }
                    else
                    {
                        ClearBufferizedEvents(false, true);
                    }
                    break;
                case EMp007TranslatorState.NotEnoughSourceBits:
                    break;
                case EMp007TranslatorState.DateRefreshFound:
                    break;
            }
        }

        /// <summary>
        /// Creates the target block on demand, since publishing and clearing leave it null.
        /// </summary>
        private void BufferizeEvent(Mp007SpyEvent spyEvent, bool isContactless)
        {
            if (isContactless)
            {
                if (_spyEventBlock == null)
                {
                    _spyEventBlock = new Mp007SpyEventBlock();
                }
                _spyEventBlock.Store(spyEvent);
            }
            else
            {
                if (_spyEventContactBlock == null)
                {
                    _spyEventContactBlock = new Mp007SpyEventBlock();
                }
                _spyEventContactBlock.Store(spyEvent);
            }
        }

        private void ClearBufferizedEvents(bool clearContactless, bool clearContact)
        {
            if (clearContactless && _spyEventBlock != null)
            {
                _spyEventBlock.Dispose();
                _spyEventBlock = null;
            }

            if (clearContact && _spyEventContactBlock != null)
            {
                _spyEventContactBlock.Dispose();
                _spyEventContactBlock = null;
            }
        }

        private void DebugWriteTranslatorState()
        {
            DebugTools.WriteLine(string.Format("[TranslatorState:{0}]", _translator.State));
        }
    }
}
