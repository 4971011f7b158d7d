/*
 * Sends and answers app service messages and logs where each call begins and ends.
 * RequestAndResponse turns a string dictionary into a ValueSet, then either sends it over the
 * shared connection from AppServiceHelper or replies to an incoming request. RequestEx waits on
 * the helper's ready event before it reads the connection, and sets that event again when it
 * finishes. Every method catches exceptions and logs only their message, so callers never see a
 * failure.
 */
using CALTETIX.Modern.Utilities.Assistant.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;

namespace GarneVel.DeployAssistant.IPC
{
    public class RequestAndResponse
    {
        public static async Task SendNullResponseAsync(AppServiceRequest request)
        {
            Logger.Log(LogSeverity.Information, "RequestAndResponse.SendNullResponseAsync begin");
            try
            {
                ValueSet returnData = new ValueSet();
                // The reply carries one entry whose value is null, so the requester still gets a
                // response with no data in it.
                returnData.Add(string.Empty, null);
                await request.SendResponseAsync(returnData);
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, $"RequestAndResponse.SendNullResponseAsync exception: {e.Message}");
            }

            Logger.Log(LogSeverity.Information, "RequestAndResponse.SendNullResponseAsync end");
        }

        public static async Task RequestEx(Dictionary<string, string> requestPair, string tag = "")
        {
            Logger.Log(LogSeverity.Information, "RequestAndResponse.RequestEx begin");
            try
            {
                // Task.Run moves the blocking WaitOne below onto a thread-pool thread, so the
                // caller's thread is not held while it waits.
                await Task.Run(async () =>
                {
                    Logger.Log(LogSeverity.Information, $"RequestAndResponse.RequestEx appservice ready flag: {AppService.AppServiceHelper.Instance.AppServiceReady}");
                    if (!AppService.AppServiceHelper.Instance.AppServiceReady)
                    {
                        // If the event is null, the code goes on without waiting and may then find
                        // a null connection.
                        AppService.AppServiceHelper.Instance.AppServiceReadyEvent?.WaitOne();
                    }

                    var connection = AppService.AppServiceHelper.Instance.Connection;
                    if (connection == null)
                    {
                        Logger.Log(LogSeverity.Error, "RequestAndResponse.RequestEx Connection is null, return");
                        // This return ends only the lambda, so the finally block still runs and
                        // the end line is still logged.
                        return;
                    }

                    ValueSet request = new ValueSet();
                    requestPair.ToList().ForEach(pair =>
                    {
                        // Dictionary keys are unique, so adding them to the ValueSet never meets a
                        // duplicate key.
                        request.Add(pair.Key, pair.Value);
                    });
                    AppServiceResponse response = await connection?.SendMessageAsync(request);
                });
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, $"RequestAndResponse.RequestEx exception: {e.Message}");
            }
            finally
            {
                // The event is set on every exit path, including the early return and any
                // exception, so a caller blocked in WaitOne is released.
                AppService.AppServiceHelper.Instance.AppServiceReadyEvent?.Set();
            }

            Logger.Log(LogSeverity.Information, "RequestAndResponse.RequestEx end. tag:" + tag);
        }

        public static async Task ResponseEx(AppServiceRequest request, Dictionary<string, string> requestPair)
        {
            Logger.Log(LogSeverity.Information, "RequestAndResponse.ResponseEx begin");
            try
            {
                if (request == null)
                {
                    Logger.Log(LogSeverity.Error, "RequestAndResponse.ResponseEx request object is null, return");
                    return;
                }

                ValueSet response = new ValueSet();
                // A null requestPair makes ToList throw; the catch below logs it and no response
                // is sent.
                requestPair.ToList().ForEach(pair =>
                {
                    response.Add(pair.Key, pair.Value);
                });
                await request?.SendResponseAsync(response);
            }
            catch (Exception e)
            {
                Logger.Log(LogSeverity.Error, $"RequestAndResponse.ResponseEx exception: {e.Message}");
            }

            Logger.Log(LogSeverity.Information, "RequestAndResponse.ResponseEx end");
        }
    }
}
