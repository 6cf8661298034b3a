/*
 * Writes bytes to a temporary file, opens it and hands its OS handle to Dprt.ExtractText with an
 * optional settings string. It then reads the response back by its UTF-16 length and frees it.
 * Package builds small Word packages so the cases can check the padded text length and label Ids,
 * how absent or unreadable settings fall back to defaults, and how a parser failure is reported.
 */
namespace Microsoft.Ceres.DocParsing.Native.Tests
{
    using System.IO;
    using System.IO.Compression;
    using System.Runtime.InteropServices;
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// ExtractText called as a native caller calls it: an OS file handle, a UTF-16 settings
    /// pointer and two out-locations.
    /// </summary>
    public class ExtractTextTests
    {
        private const string PREFIX = "64AE120F-487D-445A-8D5A-5258F99CB970:";

        [Fact]
        public void ExtractText_PadsBodyWithCustomPropertiesAndAddsTopLabelId()
        {
            byte[] embedded = Package("Inner", "<property name=\"Client\">Contoso</property><property name=\"MSIP_Label_inner_Enabled\">true</property>");
            // The outer package holds "Body", Department=Finance and an enabled label abc. The
            // embedded one holds "Inner", Client=Contoso and an enabled label inner.
            byte[] document = Package("Body", "<property name=\"Department\">Finance</property><property name=\"MSIP_Label_abc_Enabled\">true</property>", embedded);

            var (rc, response) = Extract(document, null);

            Assert.Equal(0, rc);
            var json = JObject.Parse(response);
            // "Body\nInner" and "Finance true Contoso abc " give 2 * (10 + 25).
            Assert.Equal(70, json[PREFIX + "content"]!["value"]!["text"]!.ToString().Length);
            Assert.Equal("abc", (string?)json[PREFIX + "MSIP_Label_abc_Id"]);
            // The label enabled only in the embedded package is expected to get no Id.
            Assert.Null(json[PREFIX + "MSIP_Label_inner_Id"]);
        }

        /// <summary>
        /// With default padding, "plain." of 6 characters and no custom properties gives 2 * (6 +
        /// 0) = 12, and turning padding off leaves 6. A value of the wrong type, such as "many",
        /// discards the whole string, so padding stays on even though the same string also turns it
        /// off.
        /// </summary>
        [Theory]
        [InlineData(null, 12)]
        [InlineData("{not json", 12)]
        [InlineData("{\"UpdateDprtResponseWithPadding\":false}", 6)]
        [InlineData("{\"MaxNestedDocuments\":\"many\",\"UpdateDprtResponseWithPadding\":false}", 12)]
        public void ExtractText_SettingsLeftOutOrUnreadableKeepTheirDefaults(string? settings, int textLength)
        {
            var (rc, response) = Extract("plain."u8.ToArray(), settings);

            Assert.Equal(0, rc);
            Assert.Equal(textLength, JObject.Parse(response)[PREFIX + "content"]!["value"]!["text"]!.ToString().Length);
        }

        [Fact]
        public void ExtractText_ParserFailureReturnsMinusOneAndTheExceptionText()
        {
            // 4096 zero bytes against a 1024-byte limit are expected to fail, with -1 and a
            // response naming the exception type.
            var (rc, response) = Extract(new byte[4096], "{\"MaxInputFileSizeInBytes\":1024}");

            Assert.Equal(-1, rc);
            Assert.Contains("InvalidDataException", response);
        }

        private static unsafe (int, string) Extract(byte[] content, string? settings)
        {
            // GetTempFileName creates an empty file, so the content overwrites it.
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, content);
            nint settingsPtr = settings is null ? 0 : Marshal.StringToCoTaskMemUni(settings);
            try
            {
                // The handle is disposed when the try block ends and before the finally deletes
                // the file, because Windows refuses to delete a file that is still open.
                using var file = File.OpenHandle(path);
                nint response = 0;
                int responseSize = 0;
                int rc = Dprt.ExtractText(file.DangerousGetHandle(), settingsPtr, (nint)(&response), (nint)(&responseSize));
                string text = Marshal.PtrToStringUni(response, responseSize);
                Dprt.FreeBuffer(response);
                return (rc, text);
            }
            finally
            {
                Marshal.FreeCoTaskMem(settingsPtr);
                File.Delete(path);
            }
        }

        /// <summary>
        /// A Word package with one paragraph, the given custom properties and an optional
        /// embedded package.
        /// </summary>
        private static byte[] Package(string text, string customProperties, byte[]? embedded = null)
        {
            var bytes = new MemoryStream();
            // Disposing the archive writes its central directory before ToArray reads the bytes,
            // and ToArray still works after the archive has closed the MemoryStream.
            using (var package = new ZipArchive(bytes, ZipArchiveMode.Create))
            {
                Add(package, "word/document.xml", System.Text.Encoding.UTF8.GetBytes($"<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>{text}</w:t></w:r></w:p></w:body></w:document>"));
                Add(package, "docProps/custom.xml", System.Text.Encoding.UTF8.GetBytes($"<Properties>{customProperties}</Properties>"));
                if (embedded is not null)
                {
                    // The stub Client reads nested packages only from entries under
                    // word/embeddings/.
                    Add(package, "word/embeddings/inner.docx", embedded);
                }
            }
            return bytes.ToArray();
        }

        private static void Add(ZipArchive package, string path, byte[] content)
        {
            using var stream = package.CreateEntry(path).Open();
            stream.Write(content);
        }
    }
}
