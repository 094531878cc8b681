/*
 * Pairs a metadata object's full name and root type with the design-time engine that holds it, and
 * looks up the object itself only on demand. Metadata queries the engine through TryGetObject on
 * every read, so it reflects the engine's current contents, and that read requires a non-null
 * Engine.
 */
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.References
{
    public class RootMetadataWrapper
    {
        public RootMetadataWrapper(IMetadataDesigntimeEngine engine, string metadataFullName, RootObjectType objType)
        {
            MetadataName = metadataFullName;
            MetadataType = objType;
            this.Engine = engine;
        }

        public string MetadataName { get; private set; }

        public RootObjectType MetadataType { get; private set; }

        public IRootMetadataObject Metadata
        {
            get
            {
                return this.Engine.TryGetObject(MetadataName);
            }
        }

        public IMetadataDesigntimeEngine Engine { get; private set; }
    }
}
