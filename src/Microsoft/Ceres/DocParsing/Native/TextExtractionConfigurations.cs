/*
 * Holds the text-extraction settings read from the caller's JSON. Each property starts from its
 * matching c_ constant, so a new instance equals the default configuration and
 * ParseTextExtractionConfigurationJson only overwrites keys that are present.
 */
namespace Microsoft.Ceres.DocParsing.Native
{
    class TextExtractionConfigurations
    {
        // default values
        public const int c_MaxInputFileSizeInBytes = 64 * 1024 * 1024;  // 64MB
        /// <summary>
        /// Passed to the parser in bytes, while the input limit above is converted to kilobytes.
        /// </summary>
        public const int c_MaxExtractedContentSizeInBytes = 4 * 1024 * 1024;  // 4MB
        public const bool c_EmbeddedCustomPropertiesEnabled = true;
        public const int c_MaxNestedDocuments = 3;
        /// <summary>
        /// A timeout of 0 seconds reaches the parser as 0 ms.
        /// </summary>
        public const int c_ParsingTimeoutInSeconds = 0;
        public const bool c_IsCoAuthEnabled = true;
        /// <summary>
        /// Encoding detection defaults to on here but off in DetectFormatConfigurations.
        /// </summary>
        public const bool c_IsEncodingDetectionEnabled = true;
        /// <summary>
        /// Read limit given to EncodingDetector when the cached parsing client is first built.
        /// </summary>
        public const long c_EncodingDetectorMaxReadLength = 100000;
        public const bool c_UpdateDprtResponseWithPadding = true;
        public const string c_FormatId = "";
        public const string c_FileExtension = "";
        public TextExtractionConfigurations()
        {
        }
        public int MaxInputFileSizeInBytes { get;  set; } = c_MaxInputFileSizeInBytes;
        public int MaxExtractedContentSizeInBytes { get;  set; } = c_MaxExtractedContentSizeInBytes;
        public bool EmbeddedCustomPropertiesEnabled { get;  set; } = c_EmbeddedCustomPropertiesEnabled;
        public int MaxNestedDocuments { get;  set; } = c_MaxNestedDocuments;
        public int ParsingTimeoutInSeconds { get; set; } = c_ParsingTimeoutInSeconds;
        public bool IsCoAuthEnabled { get; set; } = c_IsCoAuthEnabled;
        public bool IsEncodingDetectionEnabled { get;  set; } = c_IsEncodingDetectionEnabled;
        public long EncodingDetectorMaxReadLength { get;  set; } = c_EncodingDetectorMaxReadLength;
        public bool UpdateDprtResponseWithPadding { get; set; } = c_UpdateDprtResponseWithPadding;
        public string FormatId { get; set; } = c_FormatId;
        public string FileExtension { get; set; } = c_FileExtension;
    }
}
