/*
 * Supplies a business-component object path for referenced metadata, always returning a constant
 * result.
 */
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.BizComponent;

namespace VALRELIO.Studio.Metadata.Model.Mapping
{
    public class BizEntityObjectPathMapping : IBizCompObjectPathMapping
    {
        public string CalcBizCompObjectPath(IBizComponentInfo bizComp, IRootMetadataObject refMetadata, string refMetadataObjectPath)
        {
            // Every argument is ignored, so even null inputs yield the root path "/".
            return "/";
        }
    }
}
