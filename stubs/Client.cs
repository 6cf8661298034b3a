// Stand-in for the parsing client of the document-parsing runtime, which no registry serves;
// written from its callers in src/. It reads a Word package (body text, core and custom
// properties, embedded packages) or else plain text, and acts on maxInputSizeKB,
// maxTextContentSizeBytes, maxNestedDocuments, skipExtractFileMetadata and
// extractEmbeddedCustomProperties; every other setting is held and not acted on.
namespace Microsoft.Ceres.DocParsing.Runtime.Client
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Text;
    using System.Text.Unicode;
    using System.Xml.Linq;
    using Microsoft.Ceres.DocParsing.External.ExternalClient;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Parses a document into the JSON object that Dprt reads.
    /// </summary>
    public class Client : IExternalClient
    {
        private const string PREFIX = "64AE120F-487D-445A-8D5A-5258F99CB970:";
        private static readonly XNamespace s_word = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

        private readonly IEncodingDetector? m_encodingDetector;

        public Client(IEncodingDetector? encodingDetector)
        {
            m_encodingDetector = encodingDetector;
        }

        public void Parse(Stream content, ParsingClientConfiguration configuration, out string contentString, out string metadataString, out string debugErrors)
        {
            if (content.Length / 1024 > configuration.MaxInputSizeKB)
            {
                throw new InvalidDataException($"The input of {content.Length / 1024} KB is larger than the {configuration.MaxInputSizeKB} KB allowed.");
            }

            var value = new JObject();
            var result = new JObject { { PREFIX + "content", new JObject { { "value", value } } } };
            var text = new StringBuilder();
            var errors = new StringBuilder();
            string format = "txt";
            Encoding encoding = Encoding.UTF8;

            byte[] signature = new byte[4];
            content.Seek(0, SeekOrigin.Begin);
            int read = content.ReadAtLeast(signature, signature.Length, throwOnEndOfStream: false);
            content.Seek(0, SeekOrigin.Begin);
            if (signature.AsSpan(0, read).SequenceEqual("PK\u0003\u0004"u8))
            {
                format = "docx";
                using var package = new ZipArchive(content, ZipArchiveMode.Read, leaveOpen: true);
                ReadPackage(package, result, text, withCoreProperties: !configuration.SkipExtractFileMetadata);
                if (configuration.ExtractEmbeddedCustomProperties)
                {
                    var embedded = new JArray();
                    foreach (var entry in package.Entries.Where(e => e.FullName.StartsWith("word/embeddings/")).Take(configuration.MaxNestedDocuments))
                    {
                        try
                        {
                            using var nested = new ZipArchive(entry.Open(), ZipArchiveMode.Read);
                            var properties = new JObject();
                            text.Append('\n');
                            ReadPackage(nested, properties, text, withCoreProperties: false);
                            embedded.Add(properties);
                        }
                        catch (Exception ex) when (ex is InvalidDataException or System.Xml.XmlException)
                        {
                            errors.AppendLine($"{entry.FullName}: {ex.Message}");
                        }
                    }
                    result.Add(PREFIX + "EmbeddedProperties", embedded);
                }
            }
            else
            {
                encoding = m_encodingDetector?.Detect(content, string.Empty, null!) ?? Encoding.UTF8;
                using var reader = new StreamReader(content, encoding, detectEncodingFromByteOrderMarks: true, leaveOpen: true);
                text.Append(reader.ReadToEnd());
            }

            // The body is cut at a whole character so that its UTF-8 form fits the limit.
            string body = text.ToString();
            if (Encoding.UTF8.GetByteCount(body) > configuration.MaxTextContentSizeBytes)
            {
                Utf8.FromUtf16(body, new byte[configuration.MaxTextContentSizeBytes], out int charsFitted, out _);
                body = body.Substring(0, charsFitted);
            }
            value.Add("text", body);

            contentString = result.ToString(Formatting.None);
            metadataString = new JObject { { "format", format }, { "encoding", encoding.WebName } }.ToString(Formatting.None);
            debugErrors = errors.ToString();
        }

        /// <summary>
        /// Appends the package's paragraphs to the text, a newline between them, and adds its
        /// custom properties, and its core properties when asked, to the given object.
        /// </summary>
        private static void ReadPackage(ZipArchive package, JObject properties, StringBuilder text, bool withCoreProperties)
        {
            if (Load(package, "word/document.xml") is XDocument body)
            {
                text.AppendJoin('\n', body.Descendants(s_word + "p").Select(p => string.Concat(p.Descendants(s_word + "t").Select(t => t.Value))));
            }

            if (withCoreProperties && Load(package, "docProps/core.xml") is XDocument core)
            {
                foreach (var element in core.Root!.Elements().Where(e => e.Value.Length > 0))
                {
                    properties[PREFIX + element.Name.LocalName] = element.Value;
                }
            }

            if (Load(package, "docProps/custom.xml") is XDocument custom)
            {
                foreach (var property in custom.Root!.Elements())
                {
                    string name = (string?)property.Attribute("name") ?? string.Empty;
                    properties[PREFIX + name + "@CustomProperty"] = true;
                    properties[PREFIX + name] = property.Value;
                }
            }
        }

        private static XDocument? Load(ZipArchive package, string path)
        {
            var entry = package.GetEntry(path);
            if (entry is null)
            {
                return null;
            }
            using var stream = entry.Open();
            return XDocument.Load(stream);
        }
    }
}
