namespace Microsoft.Ceres.DocParsing.Native
{
    using System;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Exported functions to be used from native code.
    /// </summary>
    public static class StreamExports
    {
        /// <summary>
        /// Method to create a memory stream.
        /// </summary>
        /// <returns>Pointer to native memory stream.</returns>
        [global::DNNE.Export(EntryPoint = "CreateMemoryStream")]
        public static nint CreateMemoryStream()
        {
            // A Normal handle keeps the stream alive until DeleteStream frees it.
            return GCHandle.ToIntPtr(GCHandle.Alloc(new MemoryStream(), GCHandleType.Normal));
        }

        /// <summary>
        /// Method to write to stream.
        /// </summary>
        /// <param name="inputStream">input stream.</param>
        /// <param name="length">byte array length.</param>
        /// <param name="dataRaw">byte array.</param>
        /// <returns>0 if success or error code.</returns>
        [global::DNNE.Export(EntryPoint = "WriteToStream")]
        public unsafe static int WriteToStream(nint inputStream, int length, byte* dataRaw)
        {
            try
            {
                // A zero handle or a length of zero or below is a no-op and still returns 0.
                if (inputStream != IntPtr.Zero && length > 0)
                {
                    Stream inputStreamObject = (Stream)GCHandle.FromIntPtr(inputStream).Target;

                    ReadOnlySpan<byte> resultDataByte = new(dataRaw, length);
                    // The native bytes are copied, so the caller may reuse its buffer after the
                    // call.
                    inputStreamObject.Write(resultDataByte.ToArray(), 0, resultDataByte.Length);
                }
            }
            catch (System.Exception ex)
            {
                // Failures return the exception HRESULT instead of crossing into native code.
                return ex.HResult;
            }

            return (int)Constants.S_OK;
        }

        /// <summary>
        /// Method to deallocate memory.
        /// </summary>
        /// <param name="inputStream">input stream to deallocate.</param>
        [global::DNNE.Export(EntryPoint = "DeleteStream")]
        public static void DeleteStream(nint inputStream)
        {
            // Each handle must be freed exactly once; the stream is then left for the garbage
            // collector.
            if (inputStream != IntPtr.Zero)
            {
                GCHandle.FromIntPtr(inputStream).Free();
            }
        }
    }
}
