// Stand-in for Windows.ApplicationModel.AppService, in one process: AppServiceHost is the other
// end (the packaged app's app service). The host hands a request to the connection and reads the
// response, and it receives the messages that the connection sends.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.Foundation.Collections;

namespace Windows.ApplicationModel.AppService
{
    public enum AppServiceConnectionStatus
    {
        Success,
        AppNotInstalled,
        AppUnavailable,
        AppServiceUnavailable,
        Unknown
    }

    public enum AppServiceResponseStatus
    {
        Success,
        Failure
    }

    /// <summary>
    /// Unlike Windows, where this response carries the answer's Message and Status, the stub's
    /// response has no members, so no reply from the other side ever reaches the sender.
    /// </summary>
    public sealed class AppServiceResponse
    {
    }

    public sealed class AppServiceRequest
    {
        private readonly TaskCompletionSource<ValueSet> _response = new TaskCompletionSource<ValueSet>();

        internal AppServiceRequest(ValueSet message)
        {
            Message = message;
        }

        public ValueSet Message { get; }

        internal Task<ValueSet> Response => _response.Task;

        public IAsyncOperation<AppServiceResponseStatus> SendResponseAsync(ValueSet message) =>
            new AsyncOperation<AppServiceResponseStatus>(Task.FromResult(
                _response.TrySetResult(message) ? AppServiceResponseStatus.Success : AppServiceResponseStatus.Failure));
    }

    public sealed class AppServiceRequestReceivedEventArgs
    {
        internal AppServiceRequestReceivedEventArgs(AppServiceRequest request)
        {
            Request = request;
        }

        public AppServiceRequest Request { get; }
    }

    public sealed class AppServiceClosedEventArgs
    {
    }

    public sealed class AppServiceConnection
    {
        public string AppServiceName { get; set; }

        public string PackageFamilyName { get; set; }

        internal AppServiceHost Host { get; private set; }

        public event TypedEventHandler<AppServiceConnection, AppServiceRequestReceivedEventArgs> RequestReceived;

        public event TypedEventHandler<AppServiceConnection, AppServiceClosedEventArgs> ServiceClosed;

        /// <summary>
        /// Succeeds once a host serves this app service name in this package family.
        /// </summary>
        public IAsyncOperation<AppServiceConnectionStatus> OpenAsync() =>
            new AsyncOperation<AppServiceConnectionStatus>(Task.Run(() =>
            {
                if (!AppServiceHost.Hosts.TryGetValue(AppServiceHost.Key(AppServiceName, PackageFamilyName), out var host))
                {
                    return AppServiceConnectionStatus.AppServiceUnavailable;
                }
                Host = host;
                host.Connection = this;
                return AppServiceConnectionStatus.Success;
            }));

        /// <summary>
        /// On Windows this waits for the app service's reply; here the message is only queued on
        /// the host's Received collection, and an empty response comes back as soon as it is added.
        /// </summary>
        public IAsyncOperation<AppServiceResponse> SendMessageAsync(ValueSet message) =>
            new AsyncOperation<AppServiceResponse>(Task.Run(() =>
            {
                if (Host == null)
                {
                    throw new InvalidOperationException("the connection is not open");
                }
                Host.Received.Add(message);
                return new AppServiceResponse();
            }));

        internal Task<ValueSet> Deliver(ValueSet message)
        {
            var request = new AppServiceRequest(message);
            RequestReceived?.Invoke(this, new AppServiceRequestReceivedEventArgs(request));
            return request.Response;
        }

        internal void Close() => ServiceClosed?.Invoke(this, new AppServiceClosedEventArgs());
    }

    /// <summary>
    /// The app service's own side; not part of the Windows API.
    /// </summary>
    public sealed class AppServiceHost
    {
        internal static readonly ConcurrentDictionary<string, AppServiceHost> Hosts = new ConcurrentDictionary<string, AppServiceHost>();

        private readonly string _key;

        private AppServiceHost(string key)
        {
            _key = key;
        }

        internal static string Key(string appServiceName, string packageFamilyName) => appServiceName + "|" + packageFamilyName;

        internal AppServiceConnection Connection { get; set; }

        /// <summary>
        /// The messages that the connected app sent, in order.
        /// </summary>
        public BlockingCollection<ValueSet> Received { get; } = new BlockingCollection<ValueSet>();

        public static AppServiceHost Open(string appServiceName, string packageFamilyName) =>
            Hosts.GetOrAdd(Key(appServiceName, packageFamilyName), key => new AppServiceHost(key));

        /// <summary>
        /// Hands a request to the connected app and returns its response.
        /// </summary>
        public Task<ValueSet> SendRequestAsync(ValueSet message) =>
            Connection?.Deliver(message) ?? throw new InvalidOperationException("no app is connected");

        public void Close()
        {
            Hosts.TryRemove(_key, out _);
            Connection?.Close();
            Connection = null;
        }
    }
}
