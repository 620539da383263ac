using System.IO;

namespace EasyAnalyzerGateway.Core.Adapters
{
    /// <summary>MLLP framing: 0x0B message 0x1C 0x0D, shared by the adapter client and the analyzer server.</summary>
    public static class Mllp
    {
        public const byte StartBlock = 0x0B;
        public const byte EndBlock = 0x1C;
        public const byte CarriageReturn = 0x0D;

        public static byte[] Frame(byte[] message)
        {
            var framed = new byte[message.Length + 3];
            framed[0] = StartBlock;
            message.CopyTo(framed, 1);
            framed[framed.Length - 2] = EndBlock;
            framed[framed.Length - 1] = CarriageReturn;
            return framed;
        }

        /// <summary>
        /// Reads the content of the next frame, however the bytes are split across reads; bytes
        /// outside a frame (such as the CR after the end block) are skipped. Null when the stream
        /// ends first.
        /// </summary>
        public static byte[]? ReadFrame(Stream stream)
        {
            var content = new MemoryStream();
            bool inFrame = false;
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                if (b == StartBlock)
                {
                    inFrame = true;
                    content.SetLength(0);
                }
                else if (b == EndBlock && inFrame)
                {
                    return content.ToArray();
                }
                else if (inFrame)
                {
                    content.WriteByte((byte)b);
                }
            }
            return null;
        }
    }
}
