/*
 * Connects this process as a client to a named pipe that lives inside an app container, and passes
 * text lines both ways. Initialize resets the state, creates the ready event and starts a
 * background task. That task builds the pipe name, connects, signals the event, and then loops
 * reading lines, raising AppExithandle on an empty line or on "app_exit". SendMessage blocks until
 * the event is signalled and then writes one line. Initialize has to run before SendMessage,
 * because SendMessage waits on the event that Initialize creates. Finialize clears the flags and
 * closes the streams.
 */
using CALTETIX.Modern.Utilities.Assistant.Logging;
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;

namespace GarneVel.DeployAssistant.IPC
{
    public class NamedPipeHelper
    {
        /// <summary>
        /// The single shared instance; the private constructor stops other code from creating more.
        /// </summary>
        public static NamedPipeHelper Instance { get; } = new NamedPipeHelper();

        private NamedPipeHelper()
        {
        }

        /// <summary>
        /// Keeps the read loop in PipeClientThread running. Initialize sets it, and Finialize or an
        /// empty incoming line clears it.
        /// </summary>
        private bool _waitingForReply = false;
        /// <summary>
        /// Becomes true only once the pipe is connected and the reader and writer exist. It lets
        /// SendMessage skip the wait on the event.
        /// </summary>
        private bool _namedPipeReady = false;

        /// <summary>
        /// The streams and client are static, so they belong to the type rather than to Instance.
        /// Finialize closes all three.
        /// </summary>
        private static StreamReader _reader = null;
        private static StreamWriter _writer = null;
        private static NamedPipeClientStream _client = null;

        /// <summary>
        /// Manual-reset event that the client task sets both after a successful connect and after
        /// any exception. This means waiting senders are released in both cases.
        /// </summary>
        private ManualResetEvent _namedPipeReadyEvent;
        private readonly object _writeLock = new object();

        /// <summary>
        /// Raised from inside PipeClientThread, so handlers run on the pool thread of that task,
        /// not on the thread that called Initialize.
        /// </summary>
        public event AppExitHandleDelegate AppExithandle;

        public void Initialize()
        {
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Initialize begin");
            try
            {
                _namedPipeReady = false;
                // The event must exist before Start, since SendMessage waits on it while the pipe
                // is not yet connected. It stays set, so every waiting caller is released.
                _namedPipeReadyEvent = new ManualResetEvent(false);
                // Set before the task starts, so the read loop runs past its first check once the
                // pipe connects.
                _waitingForReply = true;
                Start();
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "NamedPipeHelper.Initialize has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Initialize end");
        }

        public void Finialize()
        {
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Finialize begin");
            try
            {
                // The flags are cleared before the closes, so the read loop ends at its next
                // check. Each close is null-conditional because the task may not have created
                // these objects yet.
                _waitingForReply = false;
                _namedPipeReady = false;
                _reader?.Close();
                _writer?.Close();
                _client?.Close();
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "NamedPipeHelper.Finialize has exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Finialize end");
        }

        public void Start()
        {
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Start begin");

            try
            {
                // Start returns as soon as the task is queued, and the connection happens later.
                // Exceptions thrown inside the task are logged there, not in this catch.
                Task.Run(() => PipeClientThread());
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "NamedPipeHelper.Start exception: " + e.Message);
            }

            Logger.Log(LogSeverity.Information, "NamedPipeHelper.Start end");
        }

        public void SendMessage(string msg)
        {
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.SendMessage begin, msg: "+ msg);
            try
            {
                // A null or empty message returns here without waiting on the pipe.
                if (string.IsNullOrEmpty(msg))
                {
                    Logger.Log(LogSeverity.Warning, "NamedPipeHelper.SendMessage empty message");
                    return;
                }
                // Blocks the caller until the pipe connects or connecting fails; after a failure
                // there is no writer and the message is dropped.
                if (!_namedPipeReady)
                {
                    _namedPipeReadyEvent.WaitOne();
                }
                Logger.Log(LogSeverity.Information, "NamedPipeHelper.PipeClientThread pipe is ready");
                // Callers released together write one at a time, so lines do not mix.
                lock (_writeLock)
                {
                    _writer?.WriteLine(msg);
                    // StreamWriter buffers its output, so Flush pushes the line onto the pipe at
                    // once instead of waiting for the buffer to fill.
                    _writer?.Flush();
                }
            }
            catch(Exception e)
            {
                Logger.Log(LogSeverity.Error, "NamedPipeHelper.SendMessage exception: " + e.Message);
            }
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.SendMessage end");
        }

        private void PipeClientThread()
        {
            Logger.Log(LogSeverity.Information, "NamedPipeHelper.PipeClientThread begin");

            try
            {
                // For session 1 the name becomes
                // Sessions\1\AppContainerNamedObjects\<PackageSid>\mypipe, which is the
                // container-scoped path of the pipe on the local machine ("."). The PackageSid
                // value must already be stored in local settings.
                string pipeName = string.Format("Sessions\\{0}\\AppContainerNamedObjects\\{1}\\mypipe", 
                    Process.GetCurrentProcess().SessionId, ApplicationData.Current.LocalSettings.Values["PackageSid"]);
                Logger.Log(LogSeverity.Information, "To connect pipe: " + pipeName);
                _client = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
                // Connect has no timeout, so it blocks until the server pipe exists, and senders
                // stay blocked on the event during that time.
                _client?.Connect();
                Logger.Log(LogSeverity.Information, "Connection established");

                _reader = new StreamReader(_client);
                _writer = new StreamWriter(_client);
                // The flag is set before the event, so a sender that checks the flag after the
                // connect goes straight to writing.
                _namedPipeReady = true;
                _namedPipeReadyEvent.Set();

                while (_waitingForReply)
                {
                    // ReadLine returns null when the server closes the pipe, and IsNullOrEmpty
                    // treats that the same as an empty line.
                    var response = _reader.ReadLine();
                    Logger.Log(LogSeverity.Information, "NamedPipeHelper.PipeServerThread receive pipe msg: " + response);
                    if (string.IsNullOrEmpty(response))
                    {
                        _waitingForReply = false;
                        Logger.Log(LogSeverity.Information, "NamedPipeHelper.PipeServerThread receive empty msg, exit the program");
                        AppExithandle?.Invoke();
                        break;
                    }
                    else if (response == "app_exit")
                    {
                        AppExithandle?.Invoke();
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, "NamedPipeHelper.PipeClientThread exception: " + e.Message);
                // Releases any waiting senders after a failure. The ready flag stays false, and
                // the writer may be null.
                _namedPipeReadyEvent.Set();
            }

            Logger.Log(LogSeverity.Information, "NamedPipeHelper.PipeClientThread end");
        }
    }
}
