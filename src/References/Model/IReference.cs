/*
 * One reference entry: the referenced metadata name and the design-time engine it belongs to.
 */
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.References.Model
{
    /// <summary>
    /// 重构机制-被引用列表对象
    /// 类似item类，数据对象
    /// </summary>
    public interface IReference
    {
        string RefMetadataName { get; set; }        
        IMetadataDesigntimeEngine Engine { get; }
    }
}
