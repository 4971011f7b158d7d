/*
 * JSON data contracts for RPC requests and responses, plus static helpers that serialize an
 * RpcRequest, send it through one shared VantageRpcClient and unwrap a typed payload. A reply is
 * first read as an RpcResponse. Only when its errorcode is 0 is its payload string parsed again
 * into the requested type. Failures of any kind return the type's default value instead of
 * throwing.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.Runtime.Serialization;
using System.IO;
using CALTETIX.VantageService.Utilities;
using System.Net.NetworkInformation;

namespace DeployAssistant
{
    [DataContract]
    public sealed class Command
    {
        [DataMember(Name = "path")]
        public string path { get; set; }
        [DataMember(Name = "param")]
        public string param { get; set; }
    };

    [DataContract]
    public sealed class RpcRequest
    {
        /// <summary>
        /// Starts every field as an empty string, so unset fields serialize as "" rather than null.
        /// </summary>
        public RpcRequest()
        {
            contract = "";
            command = "";
            payload = "";
        }
        [DataMember(Name = "contract")]
        public string contract { get; set; }

        [DataMember(Name = "command")]
        public string command { get; set; }

        [DataMember(Name = "payload")]
        public string payload { get; set; }
    };

    [DataContract]
    public sealed class RpcResponse
    {
        [DataMember(Name = "type")]
        public int type { get; set; }

        [DataMember(Name = "percentage")]
        public int percentage { get; set; }

        [DataMember(Name = "errorcode")]
        public int errorcode { get; set; }

        [DataMember(Name = "errordesc")]
        public object errordesc { get; set; }

        [DataMember(Name = "payload")]
        public string payload { get; set; }
    };

    [DataContract]
    public sealed class UpdateResponse
    {
        [DataMember(Name = "Msg")]
        public string Msg { get; set; }
    };

    class VantageRpcRequest
    {
        /// <summary>
        /// One client shared by all static calls.
        /// </summary>
        private static VantageRpcClient rpcClient = new VantageRpcClient();

        public static string GetString(RpcRequest request)
        {
            // Returns the serialized JSON text only; nothing is sent.
            return JsonSerializer<RpcRequest>(request);
        }

        public static Payload MakeRpcRequest<Payload>(RpcRequest request)
        {
            // Serializes the request and passes it to the string overload, which sends it and
            // parses the reply.
            return MakeRpcRequest<Payload>(JsonSerializer<RpcRequest>(request));
        }

        public static Payload MakeRpcRequestEx<Payload>(RpcRequest request)
        {
            return MakeRpcRequestEx<Payload>(JsonSerializer<RpcRequest>(request));
        }

        public static Payload MakeRpcRequest<Payload>(string request)
        {
            // Example: with Payload as int, an errorcode of 5, a malformed reply or a thrown RPC
            // error all return 0; reference types return null.
            Payload data = default(Payload);
            try
            {
                RpcResponse resp = JsonDeserializeObject<RpcResponse>(rpcClient.MakeRequest(request, null));
                if (resp.errorcode != 0)
                {
                    return data;
                }

                // The payload is itself a JSON string, so it is deserialized a second time.
                data = JsonDeserializeObject<Payload>(resp.payload);
            }
            catch (Exception)
            {
             
            }

            return data;
        }

        public static Payload MakeRpcRequestEx<Payload>(string request)
        {
            Payload data = default(Payload);
            try
            {
                // Same flow as MakeRpcRequest, but sent to the fixed endpoint used by
                // MakeRequestEx.
                RpcResponse resp = JsonDeserializeObject<RpcResponse>(rpcClient.MakeRequestEx(request, null));
                if (resp.errorcode != 0)
                {
                    return data;
                }

                data = JsonDeserializeObject<Payload>(resp.payload);
            }
            catch (Exception)
            {

            }

            return data;
        }

        // JSON转换为对象  
        public static T JsonDeserializeObject<T>(string strJson)
        {
            // The bytes are UTF-16 encoded; DataContractJsonSerializer detects UTF-16 as well as
            // UTF-8 input.
            MemoryStream stream = new MemoryStream(Encoding.Unicode.GetBytes(strJson));
            DataContractJsonSerializer dataContractJsonSerializer = new DataContractJsonSerializer(typeof(T));
            return (T)dataContractJsonSerializer.ReadObject(stream);
        }

        public static string JsonSerializer<T>(T obj)
        {
            string strReturn = "";

            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(T));
            MemoryStream stream = new MemoryStream();
            serializer.WriteObject(stream, obj);
            // WriteObject leaves the position at the end; rewinding lets the reader read the UTF-8
            // output from the start.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream, Encoding.UTF8);
            strReturn = sr.ReadToEnd();

            sr.Dispose();
            stream.Dispose();

            return strReturn;
        }
    }
}
