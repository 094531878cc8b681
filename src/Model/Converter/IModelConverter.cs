/*
 * Checks whether one root object type converts to another and converts source objects, optionally
 * under given names; also names foreign-key and index table elements.
 */
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    public interface IModelConverter
    {       
        bool CanConvert(RootObjectType from, RootObjectType to);
        IRootMetadataObject[] Convert(IMetadataEngine engine, IRootMetadataObject[] srcObjects, string[] destObjectNames=null);
    }

  

   




    public enum TbElementType { ForeighKey,Index }
}
