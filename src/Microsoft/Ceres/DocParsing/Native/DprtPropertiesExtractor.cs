/*
 * Collects custom document property values from a parsed result so their text can be measured for
 * padding. Marker keys that end in @CustomProperty register a name as custom. Other prefixed keys
 * with string values supply that name's values, and only names that were also registered reach the
 * output. MSIP_Label_ markers are taken only from the top-level object, and each label with an
 * _Enabled marker gets a derived _Id marker and value written back into the JSON. Both sets live
 * on the instance, so top-level and embedded scans pool their results.
 */
namespace Microsoft.Ceres.DocParsing.Native
{
    using System.Collections.Generic;
    using System;
    using System.Text;
    using System.Runtime.CompilerServices;
    using Newtonsoft.Json.Linq;

    class DprtPropertiesExtractor
    {
        private const string MSIP_PREFIX = "MSIP_Label_";

        private const string PROPERTY_ID_PREFIX = "64AE120F-487D-445A-8D5A-5258F99CB970:";
        private const string CUSTOM_SUFFIX = "@CustomProperty";
        
        
        /// <summary>
        /// Top-level key whose array holds one object per embedded document. Each object is scanned
        /// like the top level, except that MSIP labels are skipped.
        /// </summary>
        private const string EMBEDDED_PROPERTIES = PROPERTY_ID_PREFIX + "EmbeddedProperties";
        private const string MSIP_SUFFIX_ENABLED = "_Enabled";

        /// <summary>
        /// Names, with prefix and suffix removed, that have been marked as custom.
        /// </summary>
        private HashSet<string> m_customPropertyKeys;
        /// <summary>
        /// Every prefixed string property, keyed by trimmed name, with duplicate values collapsed.
        /// It includes names never marked custom, which GetContentInProperties skips.
        /// </summary>
        private Dictionary<string, HashSet<string>> m_extractedKeyValuePairs;

        /// <summary>
        /// Tallies of newly registered label names and other custom names. Label _Id names added
        /// after the scan count as well.
        /// </summary>
        private ulong m_TotalMsipLabelPropertiesCount;
        private ulong m_TotalUserDefinedPropertiesCount;

        public DprtPropertiesExtractor()
        {
            m_customPropertyKeys = new HashSet<string>();
            m_extractedKeyValuePairs = new Dictionary<string, HashSet<string>>();
        }

        /// <summary>
        /// Scans the top-level object, then each element of the embedded-properties array if that
        /// key holds an array; a value of any other type there is ignored. An array element that is
        /// not a JSON object makes the cast throw.
        /// </summary>
        public void ExtractAllCustomProperties(JObject jsonValue)
        {
            ExtractCustomProperties(jsonValue, extractMsipLabels: true);
            if (jsonValue.TryGetValue(EMBEDDED_PROPERTIES, out JToken? embeddedProperties) && embeddedProperties is not null && embeddedProperties.Type == JTokenType.Array)
            {
                foreach (JToken entry in embeddedProperties)
                {
                    ExtractCustomProperties((JObject)entry, extractMsipLabels: false);
                }
            }
        }
    
        /// <summary>
        /// Values come out in the dictionary's enumeration order, each followed by one space. For
        /// example, a marker for Dept plus the value "Sales" at top level and again in an embedded
        /// document gives "Sales " once, because the set drops the repeat.
        /// </summary>
        public string GetContentInProperties()
        {
            if(m_extractedKeyValuePairs.Count == 0)
            {
                return string.Empty;
            }
             
            StringBuilder propertyString = new StringBuilder();
            foreach (var property in m_extractedKeyValuePairs)
            {
                if (m_customPropertyKeys.Contains(property.Key))            // its a customProperty
                {
                    foreach (var propertyVal in property.Value)             // one of the possible property values 
                    {
                        propertyString.Append(propertyVal + " ");
                    }
                }
            }
            return propertyString.ToString();
        }
        
        /// <summary>
        /// msipEnabledProperties is local, so _Id entries are made only for labels enabled within
        /// this object.
        /// </summary>
        private void ExtractCustomProperties(JObject jsonValue, bool extractMsipLabels)
        {
            HashSet<string> msipEnabledProperties = new HashSet<string>();

            foreach (var property in jsonValue)
            {
                string propertyKey = property.Key;
                JToken? propertyValue = property.Value;
                // Keys without the prefix are ignored entirely.
                if (propertyKey.StartsWith(PROPERTY_ID_PREFIX))
                {
                    // Trim the 64AE120F-487D-445A-8D5A-5258F99CB970: prefix
                    propertyKey = propertyKey.Substring(PROPERTY_ID_PREFIX.Length);
                    // A prefixed key either marks a name as custom, in which case its value is not
                    // read, or supplies a value for that name when the value is a JSON string.
                    // Values of any other type are dropped.
                    if (propertyKey.EndsWith(CUSTOM_SUFFIX))
                    {
                        // The key is marked as a custom property.
                        // Trim the @CustomProperty suffix
                        string keyWithCustomSuffixTrimmed = propertyKey.Substring(0, propertyKey.Length - CUSTOM_SUFFIX.Length);
                        // A name already registered, in this call or an earlier one, is not
                        // counted again. Label markers seen while extractMsipLabels is false are
                        // not registered at all, so their values are emitted only if the same name
                        // was marked at top level.
                        if (!m_customPropertyKeys.Contains(keyWithCustomSuffixTrimmed))
                        {
                            // Is it MSIP Label?
                            if (keyWithCustomSuffixTrimmed.StartsWith(MSIP_PREFIX))
                            {
                                // MSIP Custom Property
                                if (extractMsipLabels)
                                {
                                    m_TotalMsipLabelPropertiesCount++;
                                    this.m_customPropertyKeys.Add(keyWithCustomSuffixTrimmed);
                                    // For example, MSIP_Label_abc_Enabled records MSIP_Label_abc
                                    // for the _Id step below.
                                    if (keyWithCustomSuffixTrimmed.EndsWith(MSIP_SUFFIX_ENABLED))
                                    {
                                        // Add to the msipEnabledProperties set only those properties which are existing.
                                        // This since we insert additional properties after iterating over the current ones.
                                        msipEnabledProperties.Add(keyWithCustomSuffixTrimmed.Substring(0,
                                            keyWithCustomSuffixTrimmed.Length - MSIP_SUFFIX_ENABLED.Length));
                                    }
                                }
                            }
                            else
                            {
                                // Other Custom Property
                                m_TotalUserDefinedPropertiesCount++;
                                this.m_customPropertyKeys.Add(keyWithCustomSuffixTrimmed);
                            }
                        }
                    }
                    else if(propertyValue is not null && propertyValue.Type == JTokenType.String)
                    {
                        HashSet<string> existingValues;
                        // Values are stored whether or not the name has been marked yet. Marker
                        // and value can therefore appear in either order, because they are matched
                        // only when the output is built.
                        if (m_extractedKeyValuePairs.TryGetValue(propertyKey, out existingValues))
                        {
                            existingValues.Add(propertyValue.ToString());
                            m_extractedKeyValuePairs[propertyKey] = existingValues;
                        }
                        else
                        {
                            existingValues = new HashSet<string>() { propertyValue.ToString() };
                            m_extractedKeyValuePairs[propertyKey] = existingValues;
                        }
                    }
                }
            }

            // Create additional _Id properties
            foreach (string msipLabel in msipEnabledProperties)
            {
                // Continuing the example, MSIP_Label_abc gives the key MSIP_Label_abc_Id and the
                // value abc, which is the text after MSIP_Label_.
                string msipLabelIdKey = msipLabel + "_Id";
                string idValue = msipLabel.Substring(MSIP_PREFIX.Length);

                // Add...@CustomProperty
                if (!jsonValue.ContainsKey(PROPERTY_ID_PREFIX + msipLabelIdKey + CUSTOM_SUFFIX))
                {
                    jsonValue.Add(PROPERTY_ID_PREFIX + msipLabelIdKey + CUSTOM_SUFFIX, true);
                }

                // Add...64AE120F-487D-445A-8D5A-5258F99CB970:...
                if (!jsonValue.ContainsKey(PROPERTY_ID_PREFIX + msipLabelIdKey))
                {
                    jsonValue.Add(PROPERTY_ID_PREFIX + msipLabelIdKey, idValue);
                }
                // An _Id marker already in the document was counted while scanning.
                if (this.m_customPropertyKeys.Add(msipLabelIdKey))
                {
                    m_TotalMsipLabelPropertiesCount++;
                }

                // Update extractedKeyValuePairs
                if (!m_extractedKeyValuePairs.ContainsKey(msipLabelIdKey))
                {
                    m_extractedKeyValuePairs.Add(msipLabelIdKey, new HashSet<string>() { idValue });
                }
            }
        }
    }
}
