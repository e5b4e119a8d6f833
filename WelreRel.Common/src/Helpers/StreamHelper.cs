/*
 * Reads a stream's entire content into a byte array. It starts from position 0 when the stream can
 * seek, and otherwise from the current position. A seekable stream's original position is restored
 * afterwards, even when an exception is thrown.
 */
using System;
using System.IO;

namespace WelreRel.Common.Helpers
{
    public sealed class StreamHelper
    {
        public static byte[] ReadToEnd(Stream stream)
        {
            long originalPosition = 0;

            if (stream.CanSeek)
            {
                originalPosition = stream.Position;
                stream.Position = 0;
            }

            try
            {
                byte[] readBuffer = new byte[4096];

                int totalBytesRead = 0;
                int bytesRead;

                // Each Read fills the free tail of the buffer; once it is full, one probe byte
                // decides whether to double it. For a 5000-byte stream, 4096 bytes fill the
                // buffer, the probe returns byte 4097, the buffer grows to 8192, the next Read
                // adds 903, and the result is trimmed to 5000.
                while ((bytesRead = stream.Read(readBuffer, totalBytesRead, readBuffer.Length - totalBytesRead)) > 0)
                {
                    totalBytesRead += bytesRead;

                    if (totalBytesRead == readBuffer.Length)
                    {
                        int nextByte = stream.ReadByte();
                        if (nextByte != -1)
                        {
                            byte[] temp = new byte[readBuffer.Length * 2];
                            Buffer.BlockCopy(readBuffer, 0, temp, 0, readBuffer.Length);
                            Buffer.SetByte(temp, totalBytesRead, (byte)nextByte);
                            readBuffer = temp;
                            totalBytesRead++;
                        }
                    }
                }

                byte[] buffer = readBuffer;
                // With exactly 4096 bytes the probe returns -1, the next Read asks for 0 bytes and
                // ends the loop, and the full buffer is returned without copying.
                if (readBuffer.Length != totalBytesRead)
                {
                    buffer = new byte[totalBytesRead];
                    Buffer.BlockCopy(readBuffer, 0, buffer, 0, totalBytesRead);
                }
                return buffer;
            }
            finally
            {
                if (stream.CanSeek)
                {
                    stream.Position = originalPosition;
                }
            }
        }
    }
}
