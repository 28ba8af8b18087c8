// Stand-in for the JsonDiffPatch package (PatchDocument, JsonPatcher) that Project.Patch uses,
// which no registry here serves. Only the two members the SDK calls; the RFC 6902 work is
// handed to Microsoft.AspNetCore.JsonPatch, which applies a document to a Newtonsoft JToken.
using Microsoft.AspNetCore.JsonPatch;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace JsonDiffPatch
{
    public sealed class PatchDocument
    {
        internal JsonPatchDocument Document;

        public static PatchDocument Parse(string jsonPatchDoc)
        {
            return new PatchDocument { Document = JsonConvert.DeserializeObject<JsonPatchDocument>(jsonPatchDoc) };
        }
    }

    public sealed class JsonPatcher
    {
        public void Patch(ref JToken token, PatchDocument patch)
        {
            patch.Document.ApplyTo(token);
        }
    }
}
