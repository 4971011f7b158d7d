/*
 * Keeps one shared app service connection to a service in the same package. It opens the
 * connection with retries and passes each incoming request to the handlers registered by message
 * key. Initialize starts the connection and creates the handler table, and RegisterHandler then
 * adds handlers to it. DispatchRequest calls a handler whenever that handler's key appears in a
 * received message. AppServiceReady and AppServiceReadyEvent report a successful open, and the
 * ServiceClosed handler clears the ready flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using CALTETIX.Modern.Utilities.Assistant.Logging;
using Windows.ApplicationModel.AppService;
using Windows.Foundation.Collections;
using GarneVel.DeployAssistant;

namespace AppService
{
    public class AppServiceHelper
    {

        /// <summary>
        /// Single shared instance; the private constructor stops other code from creating more.
        /// </summary>
        public static AppServiceHelper Instance { get; } = new AppServiceHelper();
        public bool AppServiceReady { get; set; }
        /// <summary>
        /// Auto-reset, so each Set after a successful open releases one waiting thread and then
        /// resets itself.
        /// </summary>
        public AutoResetEvent AppServiceReadyEvent;
        /// <summary>
        /// True while InitializeConnection runs, so a second call returns at once instead of
        /// opening the connection twice.
        /// </summary>
        public bool AppSerciceConnecting { get; set; }

        public AppServiceConnection Connection { get; set; }

        public event AppExitHandleDelegate AppExithandle;

        /// <summary>
        /// Keyed by message key; stays null until Initialize runs.
        /// </summary>
        private Dictionary<string,RequestHandler> subscripteHandlers;
        private AppServiceHelper()
        {
            AppServiceReadyEvent = new AutoResetEvent(false);
        }

        public void Initialize()
        {
            
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Initialize begin");

            try
            {
                // InitializeConnection is async void, so this call returns at its first await, and
                // its later failures are caught and logged inside it rather than by the catch
                // below.
                this.InitializeConnection();
                if(subscripteHandlers == null)
                {
                    subscripteHandlers = new Dictionary<string, RequestHandler>();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "AppServiceHelper.Initialize has exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Initialize end");
        }

        /// <summary>
        /// Must follow Initialize, since the table is null before then; Dictionary.Add throws on a
        /// duplicate key, so each key can have only one handler.
        /// </summary>
        public void RegisterHandler(string key,RequestHandler handle)
        {
            subscripteHandlers.Add(key, handle);
        }

        private async void InitializeConnection()
        {
            Logger.Log(LogSeverity.Information, "AppServiceHelper.InitializeConnection begin");

            try
            {
                if (AppSerciceConnecting == true)
                {
                    return;
                }
                AppSerciceConnecting = true;
                // The connection and its event handlers are set up only once; later calls reuse
                // the same object and only open it again.
                if (Connection == null)
                {
                    Connection = new AppServiceConnection();
                    Connection.AppServiceName = Constants.APP_SERVICE_NAME;
                    Connection.PackageFamilyName = global::Windows.ApplicationModel.Package.Current.Id.FamilyName;
                    Connection.RequestReceived += Connection_RequestReceived;
                    Connection.ServiceClosed += Connection_ServiceClosed;
                }
                AppServiceConnectionStatus status = AppServiceConnectionStatus.Unknown;
                // Retries with no limit, every 500 ms, until OpenAsync reports Success, so the
                // ready flag and the event are set only after a successful open.
                do
                {
                    status = await Connection.OpenAsync();
                    Logger.Log(LogSeverity.Information, string.Format("AppServiceHelper.InitializeConnection try connect: {0}", status));
                    if (status != AppServiceConnectionStatus.Success)
                    {
                        Logger.Log(LogSeverity.Information, string.Format("AppServiceHelper.InitializeConnection connect failed, try again: {0}", status));
                        Thread.Sleep(500);
                    }
                } while (status != AppServiceConnectionStatus.Success);
                
                AppServiceReady = true;
                Logger.Log(LogSeverity.Information, string.Format("InitializeConnection AppServiceReady {0}", AppServiceReady));
                AppServiceReadyEvent.Set();
            }
            catch(Exception ex)
            {
                Logger.Log(LogSeverity.Error, "AppServiceHelper.InitializeConnection exception: " + ex.Message);
            }
            finally
            {
                // Reset even after an exception, so a later Initialize can try again.
                AppSerciceConnecting = false;
            }
            Logger.Log(LogSeverity.Information, "AppServiceHelper.InitializeConnection end");
        }

        private void Connection_RequestReceived(AppServiceConnection sender, AppServiceRequestReceivedEventArgs args)
        {
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Connection_RequestReceived begin");

            try
            {
                // Exceptions thrown by handlers are caught and logged here, so they don't leave
                // the event handler.
                this.DispatchRequest(args.Request);
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "AppServiceHelper.Connection_RequestReceived exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Connection_RequestReceived begin");
        }

        private void Connection_ServiceClosed(AppServiceConnection sender, AppServiceClosedEventArgs args)
        {
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Connection_ServiceClosed begin");

            try
            {
                Logger.Log(LogSeverity.Information, "AppServiceHelper.Connection_ServiceClosed ready flag not avaiable");
                // Only the flag is cleared; the connection object is kept, and nothing here opens
                // it again.
                AppServiceReady = false;
            }
            catch (Exception ex)
            {
                Logger.Log(LogSeverity.Error, "AppServiceHelper.Connection_ServiceClosed exception: " + ex.Message);
            }
            Logger.Log(LogSeverity.Information, "AppServiceHelper.Connection_ServiceClosed end");
        }
        private void DispatchRequest(AppServiceRequest request)
        {
            Logger.Log(LogSeverity.Information, "DispatchRequest.Entry");

            //Trace the message as received
            StringBuilder sb = new StringBuilder();
            // Logs each message value and adds it to the builder, followed by a bar.
            foreach (object response in request?.Message.Values)
            {
                Logger.Log(LogSeverity.Information, $"Recerive params - {response}");
                sb.Append($"{response}|");
            }

            // Every registered handler whose key is in the message receives the request and that
            // key's value, so one message can trigger several handlers, and keys with no handler
            // are ignored. For example, a message {"a":1,"c":2} with handlers for "a" and "b"
            // calls only the "a" handler, with 1.
            foreach (var kvp in subscripteHandlers)
            {
                object resValue = null;
                if(request.Message.TryGetValue(kvp.Key,out resValue))
                {
                    kvp.Value?.Invoke(request, resValue);
                }
            }
            Logger.Log(LogSeverity.Information, "DispatchRequest.End");
            
        }
    }
}
