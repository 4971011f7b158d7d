using System;
using System.Text;

namespace VantageClient
{
    /// <summary>
    /// Sends one request to an RPC endpoint over its named pipe, the transport of
    /// Evritra.VantageService.Utilities.Contract.
    /// </summary>
    public class RpcClient
    {
        /// <summary>
        /// Each progress message goes to the callback; a non-zero answer stops the request.
        /// </summary>
        public byte[] MakeRequest(byte[] request, Func<byte[], int> progress, string endpoint)
        {
            var response = new Evritra.VantageService.Utilities.Contract.RpcClient(endpoint).MakeRequest(
                Encoding.UTF8.GetString(request), data => progress?.Invoke(Encoding.UTF8.GetBytes(data)) ?? 0);
            return response == null ? null : Encoding.UTF8.GetBytes(response);
        }
    }
}
