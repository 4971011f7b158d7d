using System;
using System.IO.Pipes;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// Sends one request to the named pipe of an endpoint and waits for its final response.
    /// </summary>
    public class RpcClient
    {
        private readonly string _endpoint;

        public RpcClient(string endpoint)
        {
            _endpoint = endpoint;
        }

        private const int ConnectTimeout = 2000;

        /// <summary>
        /// Each progress message goes to the callback first; a non-zero answer from it stops the
        /// request by closing the pipe, and OperationCanceledException is thrown.
        /// </summary>
        public string MakeRequest(string request, Func<string, int> progress = null)
        {
            using (var pipe = new NamedPipeClientStream(".", _endpoint, PipeDirection.InOut))
            {
                pipe.Connect(ConnectTimeout);
                RpcChannel.Write(pipe, RpcChannel.RequestFrame, request);
                while (true)
                {
                    var kind = RpcChannel.Read(pipe, out var text);
                    if (kind == RpcChannel.ResultFrame)
                    {
                        return text;
                    }
                    if (kind == RpcChannel.ProgressFrame && progress != null && progress(text) != 0)
                    {
                        throw new OperationCanceledException("the request was stopped by its progress callback");
                    }
                }
            }
        }
    }
}
