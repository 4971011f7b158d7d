/*
 * Sends string requests through RpcClient as UTF-8 bytes and decodes the UTF-8 reply. The endpoint
 * comes from VantateRpcEpHleper.EndPoint, which reads a stored setting, except in MakeRequestEx,
 * which uses a fixed endpoint string. The async form uses RpcClient's callback to poll a
 * cancellation token. The synchronous forms decode each callback's data and hand it to an optional
 * ImmediateResponse, returning its integer.
 */
using System;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading.Tasks;
using VantageClient;
using Windows.Foundation.Collections;
using Windows.Storage;

namespace DeployAssistant
{
    public static class VantateRpcEpHleper
    {
        public static string EndPoint
        {
            get
            {
                // Default used when local settings hold no "endpoint" key; a stored value that is
                // not a string yields null.
                string value = "8EEFA2E8-D033-4A08-A484-139C0B09371D";
                IPropertySet propertyList = ApplicationData.Current.LocalSettings.Values;
                if (propertyList.ContainsKey("endpoint"))
                {
                    value = propertyList["endpoint"] as string;
                }

                return value;
            }
        }
    }

    public sealed class VantageRpcClient
    {
        private readonly RpcClient _rpcClient;


        public VantageRpcClient()
        {
            _rpcClient = new RpcClient();
        }

        /// <summary>
        /// Wraps the blocking call in a WinRT IAsyncOperation; Task.Run moves it to the thread pool
        /// and also gets the token, so an already cancelled token stops it before it starts.
        /// </summary>
        public Windows.Foundation.IAsyncOperation<string> MakeRequestAsync(string request)
        {
            return System.Runtime.InteropServices.WindowsRuntime.AsyncInfo.Run(token =>
            {
                return Task.Run(() =>
                {
                    try
                    {
                        var requestBytes = Encoding.UTF8.GetBytes(request);

                        var responseBytes = _rpcClient.MakeRequest(requestBytes,
                            (data) =>
                            {
                                // The callback's result goes back to RpcClient: 499 once
                                // cancellation is requested, 0 otherwise.
                                return token.IsCancellationRequested ? 499 : 0;
                            }, VantateRpcEpHleper.EndPoint);

                        return Encoding.UTF8.GetString(responseBytes);
                    }
                    catch (Exception)
                    {
                        // Any failure, including RPC or decoding errors, completes the operation
                        // with null instead of faulting it.
                        return null;
                    }
                }, token);
            });
        }

        public string MakeRequest(string request, ImmediateResponse immediateResponse)
        {
            var responseBytes = _rpcClient.MakeRequest(Encoding.UTF8.GetBytes(request), (data) =>
            {
                // Without a callback, every callback invocation is answered with 0.
                if (immediateResponse != null)
                {
                    string progressResponse = RetrieveString(data);
                    return immediateResponse(progressResponse);
                }

                return 0;
            }, VantateRpcEpHleper.EndPoint);

            return Encoding.UTF8.GetString(responseBytes);
        }

        public string MakeRequestEx(string request, ImmediateResponse immediateResponse)
        {
            // Same as MakeRequest, but ignores the stored endpoint setting and uses a fixed
            // endpoint string.
            var responseBytes = _rpcClient.MakeRequest(Encoding.UTF8.GetBytes(request), (data) =>
            {
                if (immediateResponse != null)
                {
                    string progressResponse = RetrieveString(data);
                    return immediateResponse(progressResponse);
                }

                return 0;
            }, "8EEFA2E8-D033-4A08-A484-139C0B09371E");

            return Encoding.UTF8.GetString(responseBytes);
        }

        internal static string RetrieveString(byte[] data)
        {
            if (data == null)
            {
                // Null or empty data throws, so an empty callback payload raises an exception
                // inside the RpcClient callback instead of reaching ImmediateResponse.
                throw new ArgumentNullException(nameof(data));
            }

            if (data.Length == 0)
            {
                throw new ArgumentException($"Value cannot be an empty collection.", nameof(data));
            }

            return Encoding.UTF8.GetString(data);
        }
    }
}
