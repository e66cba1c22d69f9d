using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using Newtonsoft.Json.Linq;

namespace EltaTia.Net.Protocol
{

    /// <summary>
    /// A message as it travels — WITHOUT a length prefix. A WEBSOCKET MESSAGE IS ALREADY
    /// FRAMED: a prefix would only repeat what the transport carries, and could then
    /// DISAGREE with it.
    /// 
    /// <para>
    /// One leading BYTE tells compressed from not; <b>only JSON of 2 KiB or more is
    /// deflated</b>.
    /// </para>
    /// </summary>
    public static class Frames
    {
        /// <summary>Kind of an uncompressed frame: UTF-8 JSON.</summary>
        public const byte Plain = 0x00;

        /// <summary>Kind of a compressed frame: a raw-deflate stream of UTF-8 JSON.</summary>
        public const byte Deflated = 0x01;

        /// <summary>JSON of at least this many bytes is deflated.</summary>
        public const int CompressFrom = 2 * 1024;

        /// <summary>Encodes a message object into one transport frame.</summary>
        public static byte[] Encode(JObject message)
        {
            byte[] body = Encoding.UTF8.GetBytes(message.ToString(Newtonsoft.Json.Formatting.None));
            if (body.Length < CompressFrom)
                return Prefixed(Plain, body, body.Length);

            using (MemoryStream buffer = new MemoryStream())
            {
                buffer.WriteByte(Deflated);
                using (DeflateStream deflate = new DeflateStream(buffer, CompressionLevel.Fastest, leaveOpen: true))
                {
                    deflate.Write(body, 0, body.Length);
                }
                return buffer.ToArray();
            }
        }

        /// <summary>Encodes one domain message — including its projected events — into one frame.</summary>
        public static byte[] Encode(Message message, IIdWriter ids = null) =>
            Encode(MessageJson.ToJson(message, ids));

        /// <summary>
        /// Decodes one frame into a message object. Empty frames, unknown kinds, frames
        /// larger than the given limit, a broken or over-inflating compressed stream, and a
        /// body that is not a JSON object are all <see cref="ProtocolException"/>s — a
        /// hostile client's frame fails here and nowhere deeper.
        /// </summary>
        public static JObject Decode(ReadOnlySpan<byte> frame, int maxSize)
        {
            if (frame.Length == 0) throw new ProtocolException("empty frame.");
            if (frame.Length > maxSize)
                throw new ProtocolException(string.Format("frame of {0} bytes is larger than {1}.", frame.Length, maxSize));

            byte[] body;
            switch (frame[0])
            {
                case Plain:
                    body = frame.Slice(1).ToArray();
                    break;
                case Deflated:
                    body = Inflate(frame.Slice(1).ToArray(), maxSize);
                    break;
                default:
                    throw new ProtocolException(string.Format("unknown frame kind 0x{0:X2}.", frame[0]));
            }

            try
            {
                return JObject.Parse(Encoding.UTF8.GetString(body));
            }
            catch (Exception ex) when (ex is Newtonsoft.Json.JsonException
                                      || ex is DecoderFallbackException
                                      || ex is ArgumentException)
            {
                throw new ProtocolException("frame is not a JSON object: " + ex.Message, ex);
            }
        }

        /// <summary>Decodes one domain message.</summary>
        public static Message DecodeMessage(ReadOnlySpan<byte> frame, int maxSize, IIdReader ids = null) =>
            MessageJson.FromJson(Decode(frame, maxSize), ids);

        private static byte[] Prefixed(byte kind, byte[] body, int length)
        {
            byte[] frame = new byte[length + 1];
            frame[0] = kind;
            Buffer.BlockCopy(body, 0, frame, 1, length);
            return frame;
        }

        private static byte[] Inflate(byte[] compressed, int maxSize)
        {
            // BOUNDED: a deflate bomb is a few hundred bytes that inflate to gigabytes, so
            // the output is capped at four times the frame limit.
            try
            {
                using (MemoryStream source = new MemoryStream(compressed))
                using (DeflateStream inflate = new DeflateStream(source, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] chunk = new byte[16 * 1024];
                    int read;
                    while ((read = inflate.Read(chunk, 0, chunk.Length)) > 0)
                    {
                        if (output.Length + read > maxSize * 4L)
                            throw new ProtocolException("compressed frame inflates beyond the limit.");
                        output.Write(chunk, 0, read);
                    }
                    return output.ToArray();
                }
            }
            catch (InvalidDataException ex)
            {
                throw new ProtocolException("compressed frame is broken: " + ex.Message, ex);
            }
        }
    }
}
