/*
 * Routes requests by contract name and command name to static handler methods.
 * DeployCommandHandler runs the main deployment on one background thread that every GetResult
 * caller shares. Progress flows through the static ProgressReported event to each waiting caller's
 * callback. ResultReturned is raised when GetResult or ForceManualInstall finishes. _lastException
 * is included in results only if ReportException ran before the result was built.
 */
using System;
using System.Collections.Generic;
using GarneVel.DeployAssistant.Server.DeployAction;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract;
using Evritra.VantageService.Utilities.Contract.Setup;
using Evritra.VantageService.Utilities.LogUtil;
using Evritra.VantageService.Utilities.SerializeUtil;
using ProgressReport = Evritra.VantageService.Utilities.Contract.Setup.ProgressReport;
using SetupResult = Evritra.VantageService.Utilities.Contract.Setup.SetupResult;

namespace GarneVel.DeployAssistant.Server
{
    public static class ContractHandler
    {
        /// <summary>
        /// The outer key is the contract name and the inner key is the command. Both use the
        /// default string comparer, so lookups are case-sensitive. Each handler gets the raw
        /// payload string and an optional progress callback.
        /// </summary>
        public static readonly Dictionary<string, Dictionary<string, CommandHandler>> ContractHandlerMap =
            new Dictionary<string, Dictionary<string, CommandHandler>>
            {
                {
                    "Vantage.Setup", new Dictionary<string, CommandHandler>
                    {
                        {
                            "Get-DeploymentType", DeployCommandHandler.GetDeployType
                        },
                        {
                            "Get-Result", DeployCommandHandler.GetResult
                        },
                        {
                            "Report-Progress", DeployCommandHandler.ReportProgress
                        },                        
                        {
                            "Report-Exception", DeployCommandHandler.ReportException
                        },
                        {
                            "Force-ManualInstall", DeployCommandHandler.ForceManualInstall
                        },
                        {
                            "Notify-Exit", DeployCommandHandler.NotifyExit
                        },
                    }
                },
            };
        public static Response HandleRequest(Request req, Action<Response> progressCallback = null)
        {
            try
            {
                // Both keys must be present. A missing contract or command falls to the 404 reply
                // below rather than throwing KeyNotFoundException.
                if (ContractHandlerMap.ContainsKey(req.Contract) && ContractHandlerMap[req.Contract].ContainsKey(req.Command))
                {
                    return ContractHandlerMap[req.Contract][req.Command](req.Payload, progressCallback);
                }
                return new Response { ErrorDesc = $"{req.Contract}-{req.Command} is not supported", ErrorCode = 404, Type = ResponseType.Result };
            }
            catch (Exception ex)
            {
                // A handler's exception becomes a response carrying its HResult and message. Type
                // is not set here, unlike the 404 reply.
                return new Response { ErrorCode = ex.HResult, ErrorDesc = ex.Message };
            }
        }

    }

    public static class DeployCommandHandler
    {
        /// <summary>
        /// There is one thread for the life of the process, and a Thread can be started only once.
        /// Later GetResult calls after it ends just Join the finished thread and return the stored
        /// result without deploying again. IsBackground keeps it from holding the process open.
        /// </summary>
        private static readonly System.Threading.Thread DeploymentThread = new System.Threading.Thread(StartDeploy)
        {
            IsBackground = true,
            Name = "DeployThread",
        };
        /// <summary>
        /// ReportProgress raises it with the raw progress JSON as the sender. GetResult and
        /// ForceManualInstall subscribe for their duration to forward it.
        /// </summary>
        public static event EventHandler ProgressReported;
        /// <summary>
        /// Raised from the cleanup of GetResult and ForceManualInstall, including when they throw.
        /// DeployServer ends the process on it.
        /// </summary>
        public static event EventHandler ResultReturned;
        /// <summary>
        /// StartDeploy writes it on the deploy thread, and it is read after Join, which orders the
        /// write before the read.
        /// </summary>
        private static bool _deployResult;
        /// <summary>
        /// Only ReportException sets it, so the latest report stays attached to every later result.
        /// </summary>
        private static ExceptionReport _lastException;

        internal static Response ReportException(string payload, Action<Response> progresscallback = null)
        {
            // A payload that fails to parse throws here, and HandleRequest turns that into an
            // error response.
            _lastException = ExceptionReport.FromJson(payload);
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Type = ResponseType.Result };
        }
        internal static Response ReportProgress(string payload, Action<Response> progresscallback = null)
        {
            try
            {
                var progress = ProgressReport.FromJson(payload);
                // A 100 percent report is not forwarded, because the caller learns of the end from
                // the Result response. For example, Percentage 50 is raised to listeners, while
                // 100 is dropped.
                if (progress.Percentage != 100)
                {
                    // The JSON string itself is the sender, so listeners forward it unchanged
                    // without serialising again.
                    ProgressReported?.Invoke(payload, null);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn(ex.Message);
            }
            return new Response { ErrorCode = 0, ErrorDesc = "Succeed", Type = ResponseType.Result };
        }
        /// <summary>
        /// Blocks the caller until the shared deploy thread finishes. Meanwhile, each progress
        /// report is streamed to progresscallback as a Progress response.
        /// </summary>
        internal static Response GetResult(string payload, Action<Response> progresscallback)
        {
            void LocalProgressCallback(object sender, EventArgs args)
            {
                try
                {
                    // A null or throwing callback fails here and is only logged. Progress is
                    // dropped but the deployment continues.
                    progresscallback(new Response { Type = ResponseType.Progress, Payload = sender as string });
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }

            // Subscribing before the thread starts means no early progress report is missed.
            ProgressReported += LocalProgressCallback;

            // MyCleanUp is passed to DisposeAction, tying the unsubscribe and ResultReturned to
            // leaving this using block.
            using (new DisposeAction(MyCleanUp))
            {
                // The lock makes check-and-start atomic, so two concurrent GetResult calls cannot
                // both call Start. A second Start would throw ThreadStateException.
                lock (DeploymentThread)
                {
                    if (DeploymentThread.ThreadState.HasFlag(System.Threading.ThreadState.Unstarted))
                    {
                        DeploymentThread.Start();
                    }
                }

                // Every caller waits here. A second concurrent caller receives the same progress
                // events and the same _deployResult.
                DeploymentThread.Join();
                return new Response
                {
                    Type = ResponseType.Result,
                    Payload = new SetupResult
                    {
                        Succeed = _deployResult,
                        LastException = _lastException
                    }.ToJson()
                };
            }


            void MyCleanUp()
            {
                ProgressReported -= LocalProgressCallback;
                ResultReturned?.Invoke(null, null);
            }
        }

        /// <summary>
        /// Runs a ManualInstall deployment on the calling thread, apart from the shared deploy
        /// thread and _deployResult. Progress is forwarded as in GetResult.
        /// </summary>
        internal static Response ForceManualInstall(string payload, Action<Response> progressCallback)
        {
            void LocalProgressCallback(object sender, EventArgs args)
            {
                try
                {
                    progressCallback(new Response { Type = ResponseType.Progress, Payload = sender as string });
                }
                catch (Exception ex)
                {
                    Logger.Warn(ex.Message);
                }
            }

            ProgressReported += LocalProgressCallback;

            using (new DisposeAction(MyCleanUp))
            {
                return new Response
                {
                    Type = ResponseType.Result,
                    Payload = new SetupResult
                    {
                        Succeed = new ManualInstall().Deploy(),
                        LastException = _lastException
                    }.ToJson()
                };
            }


            void MyCleanUp()
            {
                ProgressReported -= LocalProgressCallback;
                ResultReturned?.Invoke(null, null);
            }
        }
        internal static Response NotifyExit(string payload, Action<Response> progressCallback)
        {
            try
            {
                Logger.Error("DeployAssist was notified to exit.");
                // Sets the named event that DeployServer.Serve waits on, which ends its wait;
                // Modify rights are enough to call Set. If no such event exists, OpenExisting
                // throws and the failure is only logged.
                using (var waitExitEvent = System.Threading.EventWaitHandle.OpenExisting("DeployAssistant.CD032E13-CC36-4770-B40D-BAA0450CF4C6", System.Security.AccessControl.EventWaitHandleRights.Modify))
                {
                    waitExitEvent.Set();
                }
            }
            catch (Exception ex)
            {
                Logger.Error($"Exception while NotifyExit. ErrMsg: {ex.Message}");
            }            
            return new Response { Type = ResponseType.Result};
        }

        internal static void StartDeploy()
        {
            // A null action from CreateDeployAction makes the comparison false, so the result is
            // false instead of a NullReferenceException.
            _deployResult = DeployActions.CreateDeployAction(DeployActions.GetDeploymentType())?.Deploy() == true;
        }

        /// <summary>
        /// The deployment type is read fresh on each call and returned as its ToString text.
        /// </summary>
        internal static Response GetDeployType(string payload, Action<Response> progresscallback)
        {
            return new Response
            {
                ErrorCode = 0,
                ErrorDesc = "Succeed",
                Payload = DeployActions.GetDeploymentType().ToString(),
                Type = ResponseType.Result
            };
        }
    }

}
