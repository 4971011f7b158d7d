/*
 * Hosts the RPC endpoint that serves deploy requests and keeps the process alive until an exit
 * signal or a 20-minute timeout. Each request from a trusted client runs on a long-running task,
 * which pushes progress and the final result into an EventDrivenQueue. The calling thread drains
 * that queue, forwarding progress to the client and sending heartbeats, until a Result appears. A
 * per-request cancel event lets a gone client, a failed heartbeat or Stop abort the handler at its
 * next check. A finished result, a package uninstall or a package update kills the process.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Evritra.VantageService.Utilities.CollectionUtil;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using GarneVel.DeployAssistant.Utils;
using Request = Evritra.VantageService.Utilities.Contract.Request;
using Response = Evritra.VantageService.Utilities.Contract.Response;

namespace GarneVel.DeployAssistant.Server
{
    public class DeployServer : IDisposable
    {
        public const string EndPoint = "DeployAssistant.E6575F1D-9E67-49D3-9B7A-2ED4F16B4B20";
        /// <summary>
        /// Catalog for the current package. Serve hooks its uninstall and update events so the
        /// process ends when either happens.
        /// </summary>
        private readonly PackageCatalog _packageCatalog = PackageCatalog.OpenForCurrentPackage();
        private readonly RpcServer _rpcServerCtrl = new RpcServer(EndPoint);
        /// <summary>
        /// Set by Stop. IntervalAction polls it to cancel running requests, and it also ends the
        /// final wait in Serve.
        /// </summary>
        private readonly ManualResetEvent _waitExitEvent = new ManualResetEvent(false);

        /// <summary>
        /// Named auto-reset event, opened by the same name in DeployCommandHandler.NotifyExit;
        /// setting it ends the wait in Serve.
        /// </summary>
        private readonly EventWaitHandle _enterDashboardEvent = new EventWaitHandle(false,
            EventResetMode.AutoReset, "DeployAssistant.CD032E13-CC36-4770-B40D-BAA0450CF4C6");

        public void Serve()
        {
            try
            {
                // A failed start is retried once after 1.5 seconds. If both tries fail, Serve
                // returns without waiting and Main goes on to exit.
                if (!_rpcServerCtrl.Start(HandleRequest))
                {
                    //wait for the previous process exiting
                    Logger.Warn("Failed to Start RPC server, will try again after 1.5 seconds");
                    System.Threading.Thread.Sleep(1500);
                    if (!_rpcServerCtrl.Start(HandleRequest))
                    {
                        Logger.Error("Failed to start RPC Server.");
                        return;
                    }
                }

                // Handlers are attached only after the server has started. Any of these events
                // kills the process shortly after.
                DeployCommandHandler.ResultReturned += OnQuitRequired;
                _packageCatalog.PackageUninstalling += OnQuitRequired;
                _packageCatalog.PackageUpdating += OnQuitRequired;
            }
            catch (Exception ex)
            {
                Logger.Error(ex.Message);
            }

            // Blocks up to 20 minutes. WaitAny returns 0 when the NotifyExit event was set, 1 when
            // Stop ran, or WaitHandle.WaitTimeout (258) on timeout, and this value is logged.
            Logger.Info($"Exit DeployServer. RetCode: {WaitHandle.WaitAny(new WaitHandle[] { _enterDashboardEvent, _waitExitEvent }, TimeSpan.FromMinutes(20))}");
        }


        public void Stop()
        {
            _rpcServerCtrl.Stop();
            _waitExitEvent.Set();
        }

        public void Dispose()
        {
            Stop();
        }


        /// <summary>
        /// Callback passed to RpcServer.Start, returning true in every path. For an untrusted
        /// client, response stays null and no handler runs.
        /// </summary>
        internal bool HandleRequest(string request, out string response, uint clientPid)
        {
            response = null;
            try
            {
                if (!ProcessUtil.IsTrusted(clientPid))
                {
                    return true;
                }
                // Each request gets a fresh queue, so progress from concurrent requests stays
                // apart.
                using (var responseQueue = new EventDrivenQueue<string>())
                {
                    response = HandleRequest(request, responseQueue, TryHandleRequest);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }

            return true;
        }

        /// <summary>
        /// Returns the JSON of the first Result-typed message taken from the queue, or an empty
        /// string if the loop ends before one arrives.
        /// </summary>
        internal string HandleRequest(string request, EventDrivenQueue<string> responseQueue,
            ProcessRequest processRequest)
        {
            var req = Request.FromJson(request);
            Logger.Debug()?.Invoke($"Request  {req.Id}: {req.ToIntentedJson()}");
            EventWaitHandle cancelEvent = null;
            try
            {
                // Manual reset, so once set it stays set, and every later cancel check in the
                // handler sees it.
                cancelEvent = new EventWaitHandle(false, EventResetMode.ManualReset, req.Id);
                using (var requestTask = new Task(() => processRequest(req, responseQueue, cancelEvent), TaskCreationOptions.LongRunning))
                {
                    requestTask.Start();

                    var response = string.Empty;
                    void IntervalAction() => this.IntervalAction(cancelEvent);

                    // TryDequeue is given IntervalAction and 3000, tying heartbeats and cancel
                    // checks to waits on the queue. The loop ends on a Result message or when
                    // TryDequeue returns false.
                    while (responseQueue.TryDequeue(out var progress, IntervalAction, 3000))
                    {
                        // Only a Result ends the loop; any other type is treated as progress and
                        // forwarded.
                        if (Response.FromJson(progress).Type == ResponseType.Result)
                        {
                            response = progress;
                            break;
                        }

                        void ReportProgressAction()
                        {
                            try
                            {
                                Logger.Debug()?.Invoke(
                                    $"Progress for Request {req.Id}: {JsonUtil.Prettify(progress)}");
                                // A disposed client means nobody is listening, so the handler is
                                // cancelled. Any exception while reporting does the same in the
                                // catch below.
                                var err = RpcServer.ReportProgress(progress);
                                // object disposed
                                if (err == (int) RpcServer.RpcClientError.ObjectDisposed)
                                {
                                    cancelEvent.Set();
                                }
                            }
                            catch (Exception)
                            {
                                cancelEvent.Set();
                            }
                        }

                        ReportProgressAction();
                    }

                    // Waiting here makes sure the handler has finished using cancelEvent before
                    // the finally block disposes it.
                    requestTask.Wait();
                    Logger.Debug()?.Invoke($"Response for Request {req.Id}: {JsonUtil.Prettify(response)}");
                    return response;
                }
            }
            finally
            {
                cancelEvent?.Dispose();
            }
        }

        /// <summary>
        /// Kills the whole process 300 ms later on a pool thread, leaving the current call time to
        /// return first.
        /// </summary>
        private void OnQuitRequired(object sender, object args)
        {
            Task.Run(() =>
            {
                Thread.Sleep(300);
                Process.GetCurrentProcess().Kill();
            });
        }

        /// <summary>
        /// Heartbeat step run while waiting on the queue. It cancels the request if the client
        /// object is disposed, if Stop was called (checked without blocking via WaitOne(0)), or if
        /// the heartbeat throws.
        /// </summary>
        private void IntervalAction(EventWaitHandle cancelEvent)
        {
            try
            {
                var err = RpcServer.MakeHeartBeat();
                // object disposed
                if (err == (int)RpcServer.RpcClientError.ObjectDisposed)
                {
                    cancelEvent.Set();
                }
                if (_waitExitEvent.WaitOne(0))
                {
                    cancelEvent.Set();
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
                cancelEvent.Set();
            }
        }

        internal delegate void ProcessRequest(Request req, EventDrivenQueue<string> responseQueue,
                    EventWaitHandle cancelEvent);

        /// <summary>
        /// Runs on the request task. Progress is enqueued before the cancel check, so the latest
        /// progress still reaches the queue. A cancel becomes a 499 Result; other exceptions become
        /// a Result carrying the inner exception's HResult when there is one.
        /// </summary>
        private void TryHandleRequest(Request req, EventDrivenQueue<string> responseQueue, EventWaitHandle cancelEvent)
        {
            void CheckIfTaskCanceled()
            {
                if (cancelEvent.WaitOne(0))
                {
                    throw new OperationCanceledException("request was canceled!");
                }
            }

            void HandleProgress(Response progress)
            {
                responseQueue.Enqueue(progress.ToJson());
                CheckIfTaskCanceled();
            }

            try
            {
                var response = ContractHandler.HandleRequest(req, HandleProgress);
                // This check is what turns a cancel into the 499 reply. Throws from HandleProgress
                // are caught inside the handlers' progress callbacks and in
                // ContractHandler.HandleRequest, so they do not escape here.
                CheckIfTaskCanceled();
                responseQueue.Enqueue(response.ToJson());
            }
            catch (OperationCanceledException)
            {
                responseQueue.Enqueue(new Response
                {
                    ErrorCode = 499,
                    ErrorDesc = "the task was canceled",
                    Type = ResponseType.Result
                }.ToJson());
            }
            catch (Exception ex)
            {
                responseQueue.Enqueue(new Response
                {
                    ErrorCode = ex.InnerException?.HResult ?? ex.HResult,
                    ErrorDesc = ex.Message,
                    Type = ResponseType.Result
                }.ToJson());
            }
        }
    }
}
