/*
 * Guesses a stream's text encoding with the UtfUnknown charset detector, reading at most the
 * configured number of bytes. The stream is sought back to its start in every case. UTF-8 is the
 * answer whenever detection finds nothing or throws; out-of-memory errors are the one case that
 * propagates.
 */
namespace Microsoft.Ceres.DocParsing.Native
{
    using Microsoft.Ceres.DocParsing.Runtime.Client;
    using Microsoft.Ceres.DocParsing.Runtime.Common.Logging;
    using System;
    using System.IO;
    using System.Text;
    using UtfUnknown;
    class EncodingDetector : IEncodingDetector
    {
        private long encodingDetectorMaxReadLength;

        public EncodingDetector(long encodingDetectorMaxReadLength = TextExtractionConfigurations.c_EncodingDetectorMaxReadLength)
        {
            this.encodingDetectorMaxReadLength = encodingDetectorMaxReadLength;
        }

        public Encoding Detect(Stream data, string docId, ILogWriter logWriter)
        {
            Encoding encoding = Encoding.UTF8;
            try
            {
                // A null result or a null detected entry falls back to UTF-8, the same as a
                // swallowed exception.
                encoding = CharsetDetector.DetectFromStream(data, this.encodingDetectorMaxReadLength)?.Detected?.Encoding ?? Encoding.UTF8;
            }
            catch (System.Threading.ThreadAbortException)
            {
            }
            catch (OutOfMemoryException)
            {
                throw;
            }
            catch (Exception)
            {
            }
            finally
            {
                // reset stream position
                data.Seek(0, SeekOrigin.Begin);
            }

            return encoding;
        }
    }
}
