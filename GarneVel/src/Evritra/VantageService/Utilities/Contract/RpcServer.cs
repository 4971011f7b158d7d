/*
 * Accepts named-pipe connections on one listening thread and hands each connected pipe to a new
 * thread. That thread reads one request frame, calls the handler with the client's process id and
 * writes back a result frame. While the handler runs it can call ReportProgress or MakeHeartBeat
 * on the same thread, because the pipe being served is kept in a thread-static field. Stop sets a
 * flag, wakes the blocked listener with a throwaway connection and waits for the served count to
 * fall to zero.
 */
using System;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// Serves the named pipe of an endpoint: each connection carries one request, answered by the
    /// handler on its own thread.
    /// </summary>
    public class RpcServer
    {
        public delegate bool RequestHandler(string request, out string response, uint clientPid);

        public enum RpcClientError
        {
            ObjectDisposed = 1
        }

        /// <summary>
        /// Each serving thread sees only its own pipe; on any other thread this is null, so Send
        /// fails and returns 1.
        /// </summary>
        [ThreadStatic]
        private static NamedPipeServerStream _current;

        private readonly string _endpoint;
        private NamedPipeServerStream _listener;
        private volatile bool _stopped;
        /// <summary>
        /// Count of requests being served, changed with Interlocked in Serve and polled by Stop.
        /// </summary>
        private int _serving;

        public RpcServer(string endpoint)
        {
            _endpoint = endpoint;
        }

        /// <summary>
        /// False when the endpoint cannot be opened, e.g. while another server holds it.
        /// </summary>
        public bool Start(RequestHandler handler)
        {
            try
            {
                // Cleared so that a server can be started again after Stop.
                _stopped = false;
                // The first pipe is made on the caller's thread, so a failure shows in the return
                // value and not on the listening thread.
                _listener = NewPipe();
            }
            catch (Exception)
            {
                return false;
            }

            new Thread(() => Listen(handler)) { IsBackground = true, Name = "RpcServer " + _endpoint }.Start();
            return true;
        }

        /// <summary>
        /// Stops listening, giving requests still being served up to 3 seconds to answer.
        /// </summary>
        public void Stop()
        {
            _stopped = true;
            try
            {
                // A last connection wakes the listening thread, which then ends.
                using (var wake = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
                {
                    wake.Connect(100);
                }
            }
            catch (Exception)
            {
            }
            // Returns after at most 3000 ms even while handlers still run; their threads are
            // background threads.
            SpinWait.SpinUntil(() => Volatile.Read(ref _serving) == 0, 3000);
        }

        /// <summary>
        /// Sends a progress message to the client of the request that this thread serves.
        /// </summary>
        public static int ReportProgress(string progress) => Send(RpcChannel.ProgressFrame, progress);

        public static int MakeHeartBeat() => Send(RpcChannel.HeartBeatFrame, null);

        private static int Send(byte kind, string text)
        {
            try
            {
                RpcChannel.Write(_current, kind, text);
                return 0;
            }
            catch (Exception)
            {
                // Any write failure, such as a closed client or no pipe on this thread, is
                // reported as 1.
                return (int)RpcClientError.ObjectDisposed;
            }
        }

        /// <summary>
        /// MaxAllowedServerInstances lets a fresh instance listen while earlier ones are still
        /// being served.
        /// </summary>
        private NamedPipeServerStream NewPipe() => new NamedPipeServerStream(_endpoint, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);

        private void Listen(RequestHandler handler)
        {
            while (!_stopped)
            {
                var pipe = _listener;
                try
                {
                    pipe.WaitForConnection();
                    // The connection may be Stop's wake-up call; it is dropped without being
                    // served.
                    if (_stopped)
                    {
                        pipe.Dispose();
                        return;
                    }
                    // A new listener is made before serving starts, so the next client can connect
                    // while this one is handled.
                    _listener = NewPipe();
                }
                catch (Exception)
                {
                    pipe.Dispose();
                    if (!_stopped)
                    {
                        Thread.Sleep(100);
                        // If this fails, the next loop waits on the disposed pipe and throws
                        // again, so it retries every 100 ms until a pipe is made or Stop is
                        // called.
                        try { _listener = NewPipe(); } catch (Exception) { }
                    }
                    continue;
                }

                new Thread(() => Serve(pipe, handler)) { IsBackground = true }.Start();
            }
        }

        private void Serve(NamedPipeServerStream pipe, RequestHandler handler)
        {
            Interlocked.Increment(ref _serving);
            using (pipe)
            {
                try
                {
                    _current = pipe;
                    // Any other first frame closes the pipe unanswered, and the client's read then
                    // ends with EndOfStreamException.
                    if (RpcChannel.Read(pipe, out var request) != RpcChannel.RequestFrame)
                    {
                        return;
                    }
                    handler(request, out var response, ClientProcessId(pipe));
                    RpcChannel.Write(pipe, RpcChannel.ResultFrame, response);
                }
                catch (Exception)
                {
                    // The client has gone; nothing is left to answer.
                }
                finally
                {
                    _current = null;
                    Interlocked.Decrement(ref _serving);
                }
            }
        }

        private static uint ClientProcessId(NamedPipeServerStream pipe)
        {
            var handle = pipe.SafePipeHandle.DangerousGetHandle();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                return GetNamedPipeClientProcessId(handle, out var pid) ? pid : 0;
            }

            // A pipe is a Unix socket here: its peer's credentials are pid, uid, gid.
            var credentials = new int[3];
            // Three 4-byte ints: 3 × 4 = 12 bytes.
            var length = 12;
            return getsockopt(handle.ToInt32(), 1 /* SOL_SOCKET */, 17 /* SO_PEERCRED */, credentials, ref length) == 0
                ? (uint)credentials[0] : 0;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeClientProcessId(IntPtr pipe, out uint clientProcessId);

        [DllImport("libc", SetLastError = true)]
        private static extern int getsockopt(int socket, int level, int option, int[] value, ref int length);
    }
}
