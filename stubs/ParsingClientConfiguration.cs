// Stand-in for the parser settings and the encoding-detection hooks of the document-parsing
// runtime, which no registry serves; written from their callers in src/. Client acts on some of
// these settings and holds the rest.
namespace Microsoft.Ceres.DocParsing.Runtime.Client
{
    using System.Collections.Generic;
    using System.IO;
    using System.Text;
    using Microsoft.Ceres.DocParsing.Runtime.Common.Logging;

    /// <summary>
    /// Document classes of the policy table; callers give them by number.
    /// </summary>
    public enum DocumentClass
    {
    }

    /// <summary>
    /// Features a format handler may use, 64 bits wide; callers give them by number.
    /// </summary>
    [System.Flags]
    public enum FormatHandlerFeatures : long
    {
    }

    /// <summary>
    /// Detects the text encoding of a stream and leaves it at its start.
    /// </summary>
    public interface IEncodingDetector
    {
        Encoding Detect(Stream data, string docId, ILogWriter logWriter);
    }

    /// <summary>
    /// Settings of one parse.
    /// </summary>
    public class ParsingClientConfiguration(
        int parsingOperationTimeoutMs,
        int maxInputSizeKB,
        int maxTextContentSizeBytes,
        bool disableFormatDetection,
        Dictionary<DocumentClass, FormatHandlerFeatures> policy,
        int maxNestedDocuments,
        int cconfig_maxtextContentFromProperties,
        int cconfig_maxTextContentFromTables,
        bool skipExtractFileMetadata,
        bool extractEmbeddedCustomProperties,
        bool extractPassWord)
    {
        public int ParsingOperationTimeoutMs { get; } = parsingOperationTimeoutMs;
        public int MaxInputSizeKB { get; } = maxInputSizeKB;
        public int MaxTextContentSizeBytes { get; } = maxTextContentSizeBytes;
        public bool DisableFormatDetection { get; } = disableFormatDetection;
        public Dictionary<DocumentClass, FormatHandlerFeatures> Policy { get; } = policy;
        public int MaxNestedDocuments { get; } = maxNestedDocuments;
        public int MaxTextContentFromProperties { get; } = cconfig_maxtextContentFromProperties;
        public int MaxTextContentFromTables { get; } = cconfig_maxTextContentFromTables;
        public bool SkipExtractFileMetadata { get; } = skipExtractFileMetadata;
        public bool ExtractEmbeddedCustomProperties { get; } = extractEmbeddedCustomProperties;
        public bool ExtractPassWord { get; } = extractPassWord;
        public bool IsUseNewTextDetector { get; set; }
        public bool PartiallyProcessedWhenTimeoutWithText { get; set; }
        public string FormatId { get; set; } = string.Empty;
        public string FileExtension { get; set; } = string.Empty;
        public bool SkipOutputAnnotations { get; set; }
    }
}

namespace Microsoft.Ceres.DocParsing.Runtime.Common.Logging
{
    /// <summary>
    /// Log sink handed to an encoding detector; only passed through.
    /// </summary>
    public interface ILogWriter
    {
    }
}
