// Stand-in for the parsing client interface of the document-parsing runtime, which no registry
// serves; written from its callers in src/.
namespace Microsoft.Ceres.DocParsing.External.ExternalClient
{
    using System.IO;
    using Microsoft.Ceres.DocParsing.Runtime.Client;

    /// <summary>
    /// Parses a document into its JSON content, its metadata and any debug errors.
    /// </summary>
    public interface IExternalClient
    {
        void Parse(Stream content, ParsingClientConfiguration configuration, out string contentString, out string metadataString, out string debugErrors);
    }
}
