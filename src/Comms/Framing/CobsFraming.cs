using System.Collections.Generic;

namespace Comms.Framing
{
    /// <summary>
    /// Consistent Overhead Byte Stuffing: a frame holds no 0 byte but the one that ends it. Bytes
    /// of a frame that is not yet ended are kept until its 0 byte arrives.
    /// </summary>
    public class CobsFraming : IframingProtocol
    {
        private readonly List<byte> pending = new List<byte>();

        public FramingType framingType
        {
            get { return FramingType.COBS; }
        }

        public Frame BuildFrame(byte[] bytes, int length)
        {
            byte[] output = new byte[length + length / 254 + 2];
            int codeIndex = 0;
            int outIndex = 1;
            byte code = 1;
            for (int i = 0; i < length; i++)
            {
                if (bytes[i] != 0)
                {
                    output[outIndex++] = bytes[i];
                    code++;
                }
                // A 0 byte, or a block full at 254 bytes, closes the block with its code.
                if (bytes[i] == 0 || code == 0xFF)
                {
                    output[codeIndex] = code;
                    codeIndex = outIndex++;
                    code = 1;
                }
            }
            output[codeIndex] = code;
            output[outIndex++] = 0;
            return new Frame { data = output, length = outIndex };
        }

        /// <summary>
        /// Reads from offset up to length and returns the first frame ended there, leaving offset
        /// after its 0 byte; a Frame of length 0 when none ends before length.
        /// </summary>
        public Frame GetFrame(byte[] data, ref int offset, int length)
        {
            while (offset < length)
            {
                byte b = data[offset++];
                if (b != 0)
                {
                    pending.Add(b);
                    continue;
                }
                Frame frame = Decode();
                pending.Clear();
                return frame;
            }
            return new Frame { data = new byte[0], length = 0 };
        }

        private Frame Decode()
        {
            byte[] output = new byte[pending.Count];
            int outIndex = 0;
            int i = 0;
            while (i < pending.Count)
            {
                int code = pending[i++];
                for (int n = 1; n < code && i < pending.Count; n++)
                    output[outIndex++] = pending[i++];
                if (code != 0xFF && i < pending.Count)
                    output[outIndex++] = 0;
            }
            return new Frame { data = output, length = outIndex };
        }
    }
}
