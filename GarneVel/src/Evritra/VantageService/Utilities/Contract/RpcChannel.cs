using System;
using System.IO;
using System.Text;

namespace Evritra.VantageService.Utilities.Contract
{
    /// <summary>
    /// The frames that travel over an endpoint's named pipe: a kind byte, a length (-1 for null)
    /// and that many bytes of UTF-8 text. Progress and heartbeats go to the client before the
    /// result.
    /// </summary>
    internal static class RpcChannel
    {
        internal const byte RequestFrame = 0;
        internal const byte ProgressFrame = 1;
        internal const byte HeartBeatFrame = 2;
        internal const byte ResultFrame = 3;

        internal static void Write(Stream stream, byte kind, string text)
        {
            var body = text == null ? new byte[0] : Encoding.UTF8.GetBytes(text);
            var frame = new byte[5 + body.Length];
            frame[0] = kind;
            BitConverter.GetBytes(text == null ? -1 : body.Length).CopyTo(frame, 1);
            body.CopyTo(frame, 5);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        internal static byte Read(Stream stream, out string text)
        {
            var header = ReadExactly(stream, 5);
            var length = BitConverter.ToInt32(header, 1);
            text = length < 0 ? null : Encoding.UTF8.GetString(ReadExactly(stream, length));
            return header[0];
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (var read = 0; read < count;)
            {
                var n = stream.Read(buffer, read, count - read);
                if (n <= 0)
                {
                    throw new EndOfStreamException("the other side closed the pipe");
                }
                read += n;
            }
            return buffer;
        }
    }
}
