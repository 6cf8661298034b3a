/*
 * Feeds JSON shaped like the parser's output to DprtPropertiesExtractor and checks the text that
 * GetContentInProperties returns. A value counts only when its name also appears with an
 * @CustomProperty flag, and each value is followed by a space. A name flagged again inside
 * EmbeddedProperties counts once. An enabled MSIP label at top level gets an Id property written
 * back into the JSON.
 */
namespace Microsoft.Ceres.DocParsing.Native.Tests
{
    using Newtonsoft.Json.Linq;
    using Xunit;

    /// <summary>
    /// The rules by which custom and label properties count toward the padding.
    /// </summary>
    public class DprtPropertiesExtractorTests
    {
        private const string P = "64AE120F-487D-445A-8D5A-5258F99CB970:";

        private static string Extract(JObject json)
        {
            var extractor = new DprtPropertiesExtractor();
            extractor.ExtractAllCustomProperties(json);
            return extractor.GetContentInProperties();
        }

        [Fact]
        public void MarkerBeforeOrAfterItsValueCounts_AndNamesNotCustomAreLeftOut()
        {
            var json = new JObject { { P + "A", "a" }, { P + "A@CustomProperty", true }, { P + "B@CustomProperty", true }, { P + "B", "b" }, { P + "title", "t" } };

            // A's flag comes after its value and B's comes before, and both count, which gives "a
            // b ". The title has no flag, so it is left out.
            Assert.Equal("a b ", Extract(json));
        }

        [Fact]
        public void NameFlaggedInTwoDocumentsCountsOnce()
        {
            var json = new JObject
            {
                { P + "Client@CustomProperty", true }, { P + "Client", "Contoso" },
                { P + "EmbeddedProperties", new JArray(new JObject { { P + "Client@CustomProperty", true }, { P + "Client", "Contoso" } }) },
            };

            // The same name and value appear at top level and in the embedded object, and "Contoso
            // " is expected only once.
            Assert.Equal("Contoso ", Extract(json));
        }

        [Fact]
        public void LabelIdIsAddedOnlyForAnEnabledTopLevelLabel()
        {
            var embedded = new JObject { { P + "MSIP_Label_C_Enabled@CustomProperty", true }, { P + "MSIP_Label_C_Enabled", "true" } };
            var json = new JObject
            {
                { P + "MSIP_Label_A_Enabled@CustomProperty", true }, { P + "MSIP_Label_A_Enabled", "true" },
                { P + "MSIP_Label_B_SiteId@CustomProperty", true }, { P + "MSIP_Label_B_SiteId", "site" },
                { P + "EmbeddedProperties", new JArray(embedded) },
            };

            string content = Extract(json);

            // Only A is both enabled and top-level, so it gets an Id, set to "A" and flagged true,
            // and the Id also enters the content. B has only a SiteId, and C is enabled only
            // inside EmbeddedProperties, so neither the outer nor the embedded object gains an Id.
            Assert.Equal(true, (bool?)json[P + "MSIP_Label_A_Id@CustomProperty"]);
            Assert.Equal("A", (string?)json[P + "MSIP_Label_A_Id"]);
            Assert.Contains("A ", content);
            Assert.Null(json[P + "MSIP_Label_B_Id"]);
            Assert.Null(json[P + "MSIP_Label_C_Id"]);
            Assert.Null(embedded[P + "MSIP_Label_C_Id"]);
        }
    }
}
