/*
 * Checks DetectFormat through the path a native caller takes. Detect builds a stream with
 * StreamExports, passes addresses of locals for the format and error outputs, and reads each back
 * as UTF-16 by its length. It then frees both buffers, the settings string and the stream. The
 * cases cover a detected format, error texts with the codes they map to, a zero stream handle, and
 * WriteToStream leaving the stream unchanged for a zero handle or length.
 */
namespace Microsoft.Ceres.DocParsing.Native.Tests
{
    using System.IO;
    using System.Runtime.InteropServices;
    using Xunit;

    /// <summary>
    /// DetectFormat called as a native caller calls it, on a stream built through StreamExports.
    /// </summary>
    public class DetectFormatTests
    {
        [Fact]
        public void DetectFormat_NamesTheFormatOfTheWrittenBytes()
        {
            // The leading bytes "%PDF-" are expected to be named pdf, and the error out-location
            // is expected to stay 0, which Detect turns into null.
            var (rc, format, error) = Detect("%PDF-1.4\n"u8.ToArray(), null);

            Assert.Equal(0, rc);
            Assert.Equal("pdf", format);
            Assert.Null(error);
        }

        /// <summary>
        /// A budget of 0 ms is expected to expire before any block is read and give E_TIMEOUT, and
        /// empty content is expected to give E_FAIL with text about the empty stream.
        /// </summary>
        [Theory]
        [InlineData("text", "{\"TimeOutInMs\":0}", (int)Constants.E_TIMEOUT, "FormatDetectionTimeout")]
        [InlineData("", null, (int)Constants.E_FAIL, "empty")]
        public void DetectFormat_ErrorTextMapsToItsCode(string content, string? settings, int expectedRc, string expectedError)
        {
            var (rc, _, error) = Detect(System.Text.Encoding.UTF8.GetBytes(content), settings);

            Assert.Equal(expectedRc, rc);
            Assert.Contains(expectedError, error);
        }

        [Fact]
        public unsafe void DetectFormat_ZeroStreamHandleIsInvalidArgument()
        {
            nint error = 0;
            int errorSize = 0;
            // The settings and format pointers are 0 here and only the error out-locations are
            // given, so the expected message must still arrive through them.
            int rc = Dprt.DetectFormat(0, 0, 0, 0, (nint)(&error), (nint)(&errorSize));

            Assert.Equal((int)Constants.E_INVALIDARG, rc);
            Assert.Equal("Invalid input stream", Marshal.PtrToStringUni(error, errorSize));
            Dprt.FreeBuffer(error);
        }

        [Fact]
        public unsafe void WriteToStream_ZeroHandleOrZeroLengthWritesNothing()
        {
            byte* data = stackalloc byte[] { 1, 2, 3 };
            nint stream = StreamExports.CreateMemoryStream();

            Assert.Equal(0, StreamExports.WriteToStream(0, 3, data));
            Assert.Equal(0, StreamExports.WriteToStream(stream, 0, data));
            // The handle is a GCHandle to a Stream, which lets the test read its length directly;
            // a length of 0 shows that neither call wrote.
            Assert.Equal(0, ((Stream)GCHandle.FromIntPtr(stream).Target!).Length);
            StreamExports.DeleteStream(stream);
        }

        private static unsafe (int, string?, string?) Detect(byte[] content, string? settings)
        {
            nint stream = StreamExports.CreateMemoryStream();
            nint settingsPtr = settings is null ? 0 : Marshal.StringToCoTaskMemUni(settings);
            fixed (byte* data = content)
            {
                StreamExports.WriteToStream(stream, content.Length, data);
            }
            nint format = 0, error = 0;
            int formatSize = 0, errorSize = 0;
            int rc = Dprt.DetectFormat(stream, settingsPtr, (nint)(&format), (nint)(&formatSize), (nint)(&error), (nint)(&errorSize));
            // Either output may be left at 0, and mapping that to null lets the tests assert that
            // it is absent.
            string? formatText = format == 0 ? null : Marshal.PtrToStringUni(format, formatSize);
            string? errorText = error == 0 ? null : Marshal.PtrToStringUni(error, errorSize);
            Dprt.FreeBuffer(format);
            Dprt.FreeBuffer(error);
            Marshal.FreeCoTaskMem(settingsPtr);
            StreamExports.DeleteStream(stream);
            return (rc, formatText, errorText);
        }
    }
}
