/*
 * Exposes the native entry points for text extraction and format detection, plus the buffer
 * release call their callers need. Each entry point reads a UTF-16 JSON configuration from a
 * native pointer and falls back to defaults for anything missing or unparsable. It then takes a
 * lazily created client that every later call reuses and runs it on the caller's content. Results
 * and error text are copied into CoTaskMem UTF-16 buffers, whose pointers and character counts go
 * out through the caller's pointers, and each such buffer must be released through FreeBuffer.
 */
namespace Microsoft.Ceres.DocParsing.Native
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Text;
    using Microsoft.Ceres.DocParsing.External.ExternalClient;
    using Microsoft.Ceres.DocParsing.External.FormatDetectionClient;
    using Microsoft.Ceres.DocParsing.Runtime.Client;
    using Microsoft.Win32.SafeHandles;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;

    /// <summary>
    /// Holds all the public native APIs
    /// </summary>
    public class Dprt
    {
        /// <summary>
        /// Key under which the parser's result holds the extracted text at value.text. It is the
        /// same string as the property prefix in DprtPropertiesExtractor followed by "content".
        /// </summary>
        private const string CONTENT = "64AE120F-487D-445A-8D5A-5258F99CB970:content";
        /// <summary>
        /// Separate locks guard creation of the two cached clients, so building one never waits on
        /// the other.
        /// </summary>
        private static readonly object locker = new object();
        private static readonly object formatDetectLocker = new object();
        /// <summary>
        /// Each client is created on first use and then reused by every later call in the process,
        /// whatever configuration those calls pass.
        /// </summary>
        private static IExternalClient? parsingClient;
        private static IFormatDetectionClient? formatDetectClient;

        /// <summary>
        /// Translates the caller's settings into the parser's configuration. The policy dictionary
        /// is built anew on each call, so bits ORed in below never carry over into a later call
        /// that has IsCoAuthEnabled off.
        /// </summary>
        private static ParsingClientConfiguration GetParsingConfig(TextExtractionConfigurations textExtractionConfigurations)
        {
            var policy = new Dictionary<DocumentClass, FormatHandlerFeatures> {
                { (DocumentClass)0, (FormatHandlerFeatures)526408L },
                { (DocumentClass)1, (FormatHandlerFeatures)805312577L },
                { (DocumentClass)3, (FormatHandlerFeatures)2112L },
                { (DocumentClass)5, (FormatHandlerFeatures)281474976776192L },
                { (DocumentClass)2, (FormatHandlerFeatures)17303624L },
                { (DocumentClass)8, (FormatHandlerFeatures)68736254088L },
                { (DocumentClass)4, (FormatHandlerFeatures)4L },
                { (DocumentClass)6, (FormatHandlerFeatures)2147483648L },
                { (DocumentClass)7, (FormatHandlerFeatures)2199023321088L },
                { (DocumentClass)9, (FormatHandlerFeatures)0L },
            };

            // With co-authoring on, which is the default, the same extra feature bit is ORed into
            // the masks of document classes 2, 8, 0 and 6. The other classes keep their base
            // masks.
            if (textExtractionConfigurations.IsCoAuthEnabled)
            {
                policy[(DocumentClass)2] |= (FormatHandlerFeatures)33554432L;
                policy[(DocumentClass)8] |= (FormatHandlerFeatures)33554432L;
                policy[(DocumentClass)0] |= (FormatHandlerFeatures)33554432L;
                policy[(DocumentClass)6] |= (FormatHandlerFeatures)33554432L;
            }

            // Seconds become milliseconds here, and the byte limit becomes whole kilobytes by
            // integer division. The 64 MB default gives 65536 KB, and a limit of 1500 bytes gives
            // 1 KB. Format detection inside the parse is turned off; the format hints passed on
            // are FormatId and FileExtension from the configuration.
            return new ParsingClientConfiguration(
            parsingOperationTimeoutMs: textExtractionConfigurations.ParsingTimeoutInSeconds * 1000,
            maxInputSizeKB: textExtractionConfigurations.MaxInputFileSizeInBytes / 1024,     // takes input size in KB terms
            maxTextContentSizeBytes: textExtractionConfigurations.MaxExtractedContentSizeInBytes,  // output text size in bytes
            disableFormatDetection: true,
            policy: policy,
            maxNestedDocuments: textExtractionConfigurations.MaxNestedDocuments,
            cconfig_maxtextContentFromProperties: 0,
            cconfig_maxTextContentFromTables: 0,
            skipExtractFileMetadata: false,
            extractEmbeddedCustomProperties: textExtractionConfigurations.EmbeddedCustomPropertiesEnabled,
            extractPassWord: true)
            {
                IsUseNewTextDetector = true,
                PartiallyProcessedWhenTimeoutWithText = true,
                FormatId = textExtractionConfigurations.FormatId,
                FileExtension = textExtractionConfigurations.FileExtension,
                SkipOutputAnnotations = true,
            };
        }

        /// <summary>
        /// API to Parse the document and return JSON result byte array representation of DPRT
        /// </summary>
        /// <param name="fileHandle">IN: Document Content</param>
        /// <param name="configurationJson">IN: Configuration in JSON format </param>
        /// <param name="dprtResponsePtr">OUT: DPRT Json string</param>
        /// <param name="responseSize">OUT: JSON length</param>
        /// <returns>Returns 0 if successful, -1 otherwise.</returns>
        [global::DNNE.Export(EntryPoint = "ExtractText")]
        public static int ExtractText(nint fileHandle, nint configurationJson, nint dprtResponsePtr, nint responseSize)
        {
            // Any failure, including content the parser returns that is not valid JSON, lands in
            // the catch below. That catch reports ex.ToString() through the same out pointers.
            try
            {
                // A null or empty configuration string yields all defaults.
                TextExtractionConfigurations parsedConfigurationValue = ParseTextExtractionConfigurationJson(Marshal.PtrToStringUni(configurationJson));
                ParsingClientConfiguration parsingConfigurations = GetParsingConfig(parsedConfigurationValue);
                // The encoding arguments only matter on the first call in the process, because
                // after that the cached client is returned as it stands.
                IExternalClient parsingClient = GetParsingClient(parsedConfigurationValue.IsEncodingDetectionEnabled, parsedConfigurationValue.EncodingDetectorMaxReadLength);
                using FileStream content = new FileStream(new SafeFileHandle(fileHandle, false), FileAccess.Read);
                // The FileStream wraps the caller's handle with ownsHandle false, so disposing it
                // at the end of the try leaves the handle open for the caller.
                parsingClient.Parse(
                    content,
                    parsingConfigurations,
                    out string contentString,
                    out string metadataString,
                    out string debugErrors);

                string responseAsStringToBeReturned;
                // On the padding path the extractor gathers custom-property values from the parsed
                // result, adding derived _Id entries to that object along the way.
                // UpdateTextWithPadding then lengthens the text under the content key before the
                // object is reserialised. Without padding, the parser's string is returned
                // unchanged.
                if (parsedConfigurationValue.UpdateDprtResponseWithPadding)
                {
                    var result = JObject.Parse(contentString);

                    DprtPropertiesExtractor dprtPropertiesExtractor = new DprtPropertiesExtractor();
                    dprtPropertiesExtractor.ExtractAllCustomProperties(result);
                    string contentInProperties = dprtPropertiesExtractor.GetContentInProperties();

                    UpdateTextWithPadding(result, contentInProperties);
                    responseAsStringToBeReturned = result.ToString(Formatting.None);      // serialize JSON string
                }
                else
                {
                    responseAsStringToBeReturned = contentString;
                }

                // From here on the buffer belongs to the caller and must go to FreeBuffer. The
                // size written is the string's length in UTF-16 characters, not bytes.
                nint memblock = Marshal.StringToCoTaskMemUni(responseAsStringToBeReturned);
                Marshal.WriteIntPtr(dprtResponsePtr, memblock);
                Marshal.WriteInt32(responseSize, responseAsStringToBeReturned.Length);

                return (int)Constants.S_OK;
            }
            catch (Exception ex)
            {
                // Error text travels through the same pointers as a successful result, so callers
                // must check the return value before treating the buffer as JSON. The buffer still
                // needs FreeBuffer.
                string exceptionToJson = ex.ToString();
                nint memblock = Marshal.StringToCoTaskMemUni(exceptionToJson);
                Marshal.WriteIntPtr(dprtResponsePtr, memblock);
                Marshal.WriteInt32(responseSize, exceptionToJson.Length);

                return -1;
            }
        }

        /// <summary>
        /// API to Detect the document's format
        /// </summary>
        /// <param name="memoryStream">IN: Document Content stored in memory</param>
        /// <param name="configurationJson">IN: Configuration in JSON format</param>
        /// <param name="detectedFormatPtr">OUT: DetectedFormat string</param>
        /// <param name="detectedFormatSize">OUT: length of the DetectedFormat string</param>
        /// <param name="errorMessagePtr">OUT: Error message string</param>
        /// <param name="errorMessageSize">OUT: size of the Error message string</param>
        /// <returns>returns a response code.:   0: success, -2147467259: error (unspecified),  -2147024809: bad Input parameter,  -2147023436: timeout</returns>
        [global::DNNE.Export(EntryPoint = "DetectFormat")]
        public static int DetectFormat(nint memoryStream, nint configurationJson, nint detectedFormatPtr, nint detectedFormatSize, nint errorMessagePtr, nint errorMessageSize)
        {
            try
            {
                // A zero handle is rejected before anything is dereferenced. In that case the
                // error buffer is the only output written.
                if (memoryStream == IntPtr.Zero)
                {
                    PopulateErrorResponse("Invalid input stream", errorMessagePtr, errorMessageSize);
                    return (int)Constants.E_INVALIDARG;
                }

                string detectedFormat;
                string responseErrorResult;
                // The pointer is expected to be a GCHandle from CreateMemoryStream, and the cast
                // throws if it targets a different type. Such an exception ends in E_FAIL via the
                // catch.
                MemoryStream content = (MemoryStream)System.Runtime.InteropServices.GCHandle.FromIntPtr(memoryStream).Target;
                DetectFormatConfigurations parsedConfigurationValue = ParseFormatDetectionConfigurationJson(Marshal.PtrToStringUni(configurationJson));
                Encoding detectedEncoding;
                // With throwException set to false, the code below treats any non-blank
                // responseErrorResult as the failure signal. As with parsing, the cached client
                // keeps the encoding settings of the first call.
                GetFormatDetectionClient(parsedConfigurationValue.EncodingDetectorMaxReadLength, parsedConfigurationValue.IsEncodingDetectionEnabled).DetectFormat(content,
                        out detectedFormat,
                        out detectedEncoding,
                        out responseErrorResult,
                        parsedConfigurationValue.FileExtension,
                        parsedConfigurationValue.TimeOutInMs,
                        parsedConfigurationValue.MaxFormatDetectionLength,
                        throwException: false);

       
                // The detected format is written even when an error follows, so on E_FAIL or
                // E_TIMEOUT both buffers are filled and both need FreeBuffer.
                nint memblock = Marshal.StringToCoTaskMemUni(detectedFormat);
                Marshal.WriteIntPtr(detectedFormatPtr, memblock);
                Marshal.WriteInt32(detectedFormatSize, detectedFormat.Length);

                // Only the exact text FormatDetectionTimeout maps to E_TIMEOUT, and any other
                // non-blank error text gives E_FAIL. On S_OK the error pointers are left
                // untouched, so there is nothing there to free.
                if (!string.IsNullOrWhiteSpace(responseErrorResult))
                {
                    PopulateErrorResponse(responseErrorResult, errorMessagePtr, errorMessageSize);
                    if (responseErrorResult == "FormatDetectionTimeout")
                    {
                        return (int)Constants.E_TIMEOUT;
                    }
                    else
                    {
                        return (int)Constants.E_FAIL;
                    }
                }
    
                return (int)Constants.S_OK;

            }
            catch (Exception ex)
            {
                PopulateErrorResponse(ex.ToString(), errorMessagePtr, errorMessageSize);
                return (int)Constants.E_FAIL;
            }
        }

        /// <summary>
        /// This function populates responses with error data
        /// </summary>
        /// <param name="errorMessage"></param>
        /// <param name="errorMessagePtr"></param>
        /// <param name="errorMessageSize"></param>
        private static void PopulateErrorResponse(string errorMessage, nint errorMessagePtr, nint errorMessageSize)
        {
            // The copy is made the same way as the success outputs: a CoTaskMem UTF-16 block
            // released by FreeBuffer, with its count in characters.
            nint memblock = Marshal.StringToCoTaskMemUni(errorMessage);
            Marshal.WriteIntPtr(errorMessagePtr, memblock);
            Marshal.WriteInt32(errorMessageSize, errorMessage.Length);
        }

        #region private functions

        /// <summary>
        /// Starts from an instance that already holds every default and overwrites one field for
        /// each key found. A document that fails to parse leaves all defaults. A value that fails
        /// to convert stops the sequence, so earlier fields keep their parsed values and later ones
        /// keep their defaults, and the exception is swallowed.
        /// </summary>
        private static DetectFormatConfigurations ParseFormatDetectionConfigurationJson(string? config)
        {
            var defaultConfigurationValue = new DetectFormatConfigurations();
            if (string.IsNullOrEmpty(config))
            {
                return defaultConfigurationValue;
            }

            try
            {
                var configs = JObject.Parse(config);
                defaultConfigurationValue.IsEncodingDetectionEnabled = configs.SelectToken(nameof(DetectFormatConfigurations.IsEncodingDetectionEnabled))?.ToObject<bool>() ?? DefaultDetectFomatConstants.IsEncodingDetectionEnabled;
                defaultConfigurationValue.MaxFormatDetectionLength = configs.SelectToken(nameof(DetectFormatConfigurations.MaxFormatDetectionLength))?.ToObject<long>() ?? DefaultDetectFomatConstants.MaxFormatDetectionLength;
                defaultConfigurationValue.TimeOutInMs = configs.SelectToken(nameof(DetectFormatConfigurations.TimeOutInMs))?.ToObject<long>() ?? DefaultDetectFomatConstants.TimeOutInMs;
                defaultConfigurationValue.EncodingDetectorMaxReadLength = configs.SelectToken(nameof(DetectFormatConfigurations.EncodingDetectorMaxReadLength))?.ToObject<long>() ?? DefaultDetectFomatConstants.EncodingDetectorMaxReadLength;
                defaultConfigurationValue.FileExtension = configs.SelectToken(nameof(DetectFormatConfigurations.FileExtension))?.ToObject<string>() ?? DefaultDetectFomatConstants.FileExtension;
            }
            catch (Exception)
            {
                // ignore any parsing errors
            }

            return defaultConfigurationValue;
        }

        /// <summary>
        /// Follows the same fill-in pattern as the format-detection parser, over the
        /// text-extraction fields. The assignment order decides which fields survive a value that
        /// fails to convert.
        /// </summary>
        private static TextExtractionConfigurations ParseTextExtractionConfigurationJson(string? config)
        {
            var defaultConfigurationValue = new TextExtractionConfigurations();
            if (string.IsNullOrEmpty(config))
            {
                return defaultConfigurationValue;
            }

            try
            {
                var configs = JObject.Parse(config);
                defaultConfigurationValue.MaxInputFileSizeInBytes = configs.SelectToken(nameof(TextExtractionConfigurations.MaxInputFileSizeInBytes))?.ToObject<int>() ?? TextExtractionConfigurations.c_MaxInputFileSizeInBytes;
                defaultConfigurationValue.MaxExtractedContentSizeInBytes = configs.SelectToken(nameof(TextExtractionConfigurations.MaxExtractedContentSizeInBytes))?.ToObject<int>() ?? TextExtractionConfigurations.c_MaxExtractedContentSizeInBytes;
                defaultConfigurationValue.EmbeddedCustomPropertiesEnabled = configs.SelectToken(nameof(TextExtractionConfigurations.EmbeddedCustomPropertiesEnabled))?.ToObject<bool>() ?? TextExtractionConfigurations.c_EmbeddedCustomPropertiesEnabled;
                defaultConfigurationValue.MaxNestedDocuments = configs.SelectToken(nameof(TextExtractionConfigurations.MaxNestedDocuments))?.ToObject<int>() ?? TextExtractionConfigurations.c_MaxNestedDocuments;
                defaultConfigurationValue.ParsingTimeoutInSeconds = configs.SelectToken(nameof(TextExtractionConfigurations.ParsingTimeoutInSeconds))?.ToObject<int>() ?? TextExtractionConfigurations.c_ParsingTimeoutInSeconds;
                defaultConfigurationValue.IsCoAuthEnabled = configs.SelectToken(nameof(TextExtractionConfigurations.IsCoAuthEnabled))?.ToObject<bool>() ?? TextExtractionConfigurations.c_IsCoAuthEnabled;
                defaultConfigurationValue.IsEncodingDetectionEnabled = configs.SelectToken(nameof(TextExtractionConfigurations.IsEncodingDetectionEnabled))?.ToObject<bool>() ?? TextExtractionConfigurations.c_IsEncodingDetectionEnabled;
                defaultConfigurationValue.EncodingDetectorMaxReadLength = configs.SelectToken(nameof(TextExtractionConfigurations.EncodingDetectorMaxReadLength))?.ToObject<long>() ?? TextExtractionConfigurations.c_EncodingDetectorMaxReadLength;
                defaultConfigurationValue.UpdateDprtResponseWithPadding = configs.SelectToken(nameof(TextExtractionConfigurations.UpdateDprtResponseWithPadding))?.ToObject<bool>() ?? TextExtractionConfigurations.c_UpdateDprtResponseWithPadding;
                defaultConfigurationValue.FormatId = configs.SelectToken(nameof(TextExtractionConfigurations.FormatId))?.ToObject<string>() ?? TextExtractionConfigurations.c_FormatId;
                defaultConfigurationValue.FileExtension = configs.SelectToken(nameof(TextExtractionConfigurations.FileExtension))?.ToObject<string>() ?? TextExtractionConfigurations.c_FileExtension;
            }
            catch (Exception)
            {
                // ignore any parsing errors
            }

            return defaultConfigurationValue;
        }

        /// <summary>
        /// Replaces the text at content, value, text with that same text padded with spaces. The
        /// width is twice the combined length of the text and the property content; the property
        /// text is only counted, never inserted.
        /// </summary>
        private static void UpdateTextWithPadding(JObject obj, string? contentInProperties)
        {
            if (obj is null)
            {
                return;
            }
            // A missing key at any level gives an empty string, so padding still runs and produces
            // only spaces.
            var contentString = obj.SelectToken(CONTENT)?.SelectToken("value")?.SelectToken("text")?.ToString() ?? String.Empty;

            // For text "abc" and property content "Sales " the width is 2 * (3 + 6) = 18, so 15
            // spaces follow "abc". With empty text and no properties the width is 0 and the result
            // is empty.
            var padding = 2 * (contentString.Length + (contentInProperties == null ? 0 : contentInProperties.Length));

            // The padding arg 'width' specifies total length, not amount to add to the right.
            var paddedString = contentString.PadRight(padding, ' ');

            // Missing levels are created on the way down: an absent text is added to an existing
            // value object, and an absent value gets a new object holding only text. If the
            // content key is missing, the whole chain is added.
            if (obj[CONTENT] is not null)
            {
                var content = obj[CONTENT] as JObject;
                if (content is not null)
                {
                    if (content["value"] is not null)
                    {
                        var value = content["value"] as JObject;
                        if (value is not null)
                        {
                            if (value["text"] is not null)
                            {
                                value["text"] = paddedString;
                                return;
                            }
                            else
                            {
                                value.Add("text", paddedString);
                                return;
                            }
                        }
                    }
                    content.Add("value", new JObject() { { "text", paddedString } });
                    return;
                }
            }
            obj.Add(CONTENT, new JObject() { { "value", new JObject { { "text", paddedString } } } });
        }

        /// <summary>
        /// A factory for the IFormatDetectionClient instance
        /// </summary>
        /// <returns>IFormatDetectionClient instance</returns>
        private static IFormatDetectionClient GetFormatDetectionClient(long encodingDetectorMaxReadLength, bool isEncodingDetectionEnabled)
        {
            // The unlocked test skips the lock once the client exists. The second test inside the
            // lock stops two threads that both saw null from each building a client. Whichever
            // call comes first decides, for the life of the process, whether an EncodingDetector
            // is attached and what its read limit is.
            if (formatDetectClient is null)
            {
                lock (Dprt.formatDetectLocker)
                {
                    if (formatDetectClient is null)
                    {
                        if (isEncodingDetectionEnabled)
                        {
                            formatDetectClient = new FormatDetectionClient(encodingDetector: new EncodingDetector(encodingDetectorMaxReadLength));
                        }
                        else
                        {
                            formatDetectClient = new FormatDetectionClient(encodingDetector: null);
                        }
                    }
                }
            }
            return formatDetectClient;
        }

        /// <summary>
        /// A factory for the IParsingClient instance
        /// </summary>
        /// <returns>IParsingClient instance</returns>
        private static IExternalClient GetParsingClient(bool isEncodingDetectionEnabled, long encodingDetectorMaxReadLength)
        {
            // Uses the same double-checked pattern as GetFormatDetectionClient under its own lock.
            // The first call's encoding settings stay in force for every later ExtractText call.
            if (parsingClient is null)
            {
                lock (Dprt.locker)
                {
                    if (parsingClient is null)
                    {
                        if (isEncodingDetectionEnabled)
                        {
                            parsingClient = new Client(encodingDetector: new EncodingDetector(encodingDetectorMaxReadLength));
                        }
                        else
                        {
                            parsingClient = new Client(encodingDetector: null);
                        }
                    }
                }
            }
            return parsingClient;
        }

        /// <summary>
        /// Deallocates the memory allocated for results...to avoid memory leak.
        /// </summary>
        /// <param name="buffer">IN: Buffer that needs to be deallocated</param>
        [global::DNNE.Export(EntryPoint = "FreeBuffer")]
        public static void FreeBuffer(nint buffer)
        {
            // Only the CoTaskMem pointers written out by ExtractText and DetectFormat, including
            // their error outputs, belong here, and each one once.
            Marshal.FreeCoTaskMem(buffer);
        }
        #endregion
    }
}
