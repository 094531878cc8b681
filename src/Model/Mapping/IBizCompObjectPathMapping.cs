/*
 * Computes an object path inside a business component from a referenced metadata object and that
 * object's own path.
 */
using VALRELIO.Runtime.Metadata.Model.BizComponent;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Model.Mapping
{
   public  interface IBizCompObjectPathMapping
    {

       string CalcBizCompObjectPath(IBizComponentInfo bizComp, IRootMetadataObject refMetadata, string refMetadataObjectPath);

    }

}
