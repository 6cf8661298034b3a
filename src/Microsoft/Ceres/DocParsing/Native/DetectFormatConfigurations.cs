/*
 * Defines the HRESULT-style codes the exports return and the format-detection settings. The
 * constructor copies every default from DefaultDetectFomatConstants, so
 * ParseFormatDetectionConfigurationJson can overwrite fields one at a time and leave the rest at
 * their defaults.
 */
namespace Microsoft.Ceres.DocParsing.Native
{
    /// <summary>
    /// Return codes the native library can return
    /// </summary>
    public enum Constants : int
    {
        /// <summary>
        /// DetectFormat returns all four codes, while ExtractText returns only S_OK or a plain -1.
        /// </summary>
        S_OK = 0,
        E_FAIL = unchecked((int)0x80004005),
        E_INVALIDARG = unchecked((int)0x80070057),
        E_TIMEOUT = unchecked((int)0x800705B4)
    }

    class DetectFormatConfigurations
    {
        public DetectFormatConfigurations()
        {
            this.IsEncodingDetectionEnabled = DefaultDetectFomatConstants.IsEncodingDetectionEnabled;
            this.TimeOutInMs = DefaultDetectFomatConstants.TimeOutInMs;
            this.MaxFormatDetectionLength = DefaultDetectFomatConstants.MaxFormatDetectionLength;
            this.EncodingDetectorMaxReadLength = DefaultDetectFomatConstants.EncodingDetectorMaxReadLength;
            this.FileExtension = DefaultDetectFomatConstants.FileExtension;
        }

        public long TimeOutInMs { get; set; }

        public long MaxFormatDetectionLength { get; set; }

        public bool IsEncodingDetectionEnabled { get; set; }

        public long EncodingDetectorMaxReadLength { get; set; }

        public string FileExtension { get; set; } 
    }
    public static class DefaultDetectFomatConstants
    {
        /// <summary>
        /// In milliseconds, passed to the detection client's DetectFormat call without change.
        /// </summary>
        public const long TimeOutInMs = 90;
        public const bool IsEncodingDetectionEnabled = false;
        /// <summary>
        /// This code gives -1 no meaning of its own; it is passed to the detection client as it
        /// stands.
        /// </summary>
        public const long MaxFormatDetectionLength = -1;
        public const long EncodingDetectorMaxReadLength = 6000;
        public const string FileExtension = "";
    }
}
