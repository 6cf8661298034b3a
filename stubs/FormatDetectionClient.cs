// Stand-in for the format-detection client of the document-parsing runtime, which no registry
// serves; written from its callers in src/. It names pdf, docx, xlsx, pptx, zip and rtf from the
// leading bytes, else the caller's file extension or txt.
namespace Microsoft.Ceres.DocParsing.External.FormatDetectionClient
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Text;
    using Microsoft.Ceres.DocParsing.Runtime.Client;

    /// <summary>
    /// Names the format of a stream's content.
    /// </summary>
    public interface IFormatDetectionClient
    {
        void DetectFormat(Stream content, out string detectedFormat, out Encoding detectedEncoding, out string errorResult, string fileExtension, long timeOutInMs, long maxFormatDetectionLength, bool throwException);
    }

    /// <summary>
    /// Reads the stream from its start in blocks, within the time budget, and names its format.
    /// </summary>
    public class FormatDetectionClient : IFormatDetectionClient
    {
        private const int c_BlockSize = 4096;
        private const string c_Timeout = "FormatDetectionTimeout";

        private readonly IEncodingDetector? m_encodingDetector;

        public FormatDetectionClient(IEncodingDetector? encodingDetector)
        {
            m_encodingDetector = encodingDetector;
        }

        public void DetectFormat(Stream content, out string detectedFormat, out Encoding detectedEncoding, out string errorResult, string fileExtension, long timeOutInMs, long maxFormatDetectionLength, bool throwException)
        {
            var stopwatch = Stopwatch.StartNew();
            detectedFormat = string.Empty;
            detectedEncoding = Encoding.UTF8;
            errorResult = content.Length == 0 ? "The stream is empty." : string.Empty;

            // At most maxFormatDetectionLength bytes when it is above 0, else all of them.
            byte[] head = new byte[maxFormatDetectionLength > 0 ? Math.Min(maxFormatDetectionLength, content.Length) : content.Length];
            int read = 0;
            content.Seek(0, SeekOrigin.Begin);
            while (errorResult.Length == 0 && read < head.Length)
            {
                if (stopwatch.ElapsedMilliseconds >= timeOutInMs)
                {
                    errorResult = c_Timeout;
                    break;
                }
                int count = content.Read(head, read, Math.Min(c_BlockSize, head.Length - read));
                if (count == 0)
                {
                    break;
                }
                read += count;
            }

            if (errorResult.Length > 0)
            {
                if (throwException)
                {
                    throw errorResult == c_Timeout ? new TimeoutException(errorResult) : new InvalidDataException(errorResult);
                }
                return;
            }

            detectedFormat = NameFormat(head.AsSpan(0, read), fileExtension);
            if (m_encodingDetector is not null)
            {
                content.Seek(0, SeekOrigin.Begin);
                detectedEncoding = m_encodingDetector.Detect(content, string.Empty, null!);
            }
        }

        private static string NameFormat(ReadOnlySpan<byte> head, string fileExtension)
        {
            if (head.StartsWith("%PDF-"u8))
            {
                return "pdf";
            }
            if (head.StartsWith("PK\u0003\u0004"u8))
            {
                return head.IndexOf("word/"u8) >= 0 ? "docx" : head.IndexOf("xl/"u8) >= 0 ? "xlsx" : head.IndexOf("ppt/"u8) >= 0 ? "pptx" : "zip";
            }
            if (head.StartsWith("{\\rtf"u8))
            {
                return "rtf";
            }
            return fileExtension.Length > 0 ? fileExtension.TrimStart('.') : "txt";
        }
    }
}
