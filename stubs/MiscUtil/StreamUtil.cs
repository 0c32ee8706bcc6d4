// Stands in for MiscUtil's MiscUtil.IO.StreamUtil, which no registry here serves:
// only the members that src/Patcher.cs calls.
using System.IO;

namespace MiscUtil.IO
{
    public static class StreamUtil
    {
        /// <summary>
        /// Copies all of input to output, using a buffer of the given size
        /// </summary>
        public static void Copy(Stream input, Stream output, int bufferSize)
        {
            Copy(input, output, new byte[bufferSize]);
        }

        /// <summary>
        /// Copies all of input to output, using the given buffer
        /// </summary>
        public static void Copy(Stream input, Stream output, byte[] buffer)
        {
            int read;
            while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                output.Write(buffer, 0, read);
        }
    }
}
