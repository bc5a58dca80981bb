/*
 * Builds the default audience set for user analysis: one master audience keyed by the organisation
 * id, with the given schema and no scopes, in a collection for the aduser resource.
 */
using Prinetor.Windows.Shared.Workers.Prinetor.Models;
using Newtonsoft.Json.Schema;

namespace Prinetor.Windows.Analyzer.Models
{
    public class AudienceCollectionFactory : AudienceCollection
    {
        public static AudienceCollection GetDefaultAudienceCollection(JSchema schema, string orgId)
        {
            var masterAudience = new Audience
            {
                AudienceId = orgId,
                Master = true,
                Schema = schema,
                RawScopes = new string[] { }
                

         };

            // The nested initializer adds to the Audiences list that already exists rather than
            // assigning a new one, so AudienceCollection must create that list itself.
            return new AudienceCollection
            {
                Audiences = { masterAudience },
                Resource = ResourceType.aduser,
                Identifiers = new string[] { "objectguid" }
            };
        }
    }
}
