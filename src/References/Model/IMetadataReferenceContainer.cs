/*
 * Holds the references recorded for one metadata object, identified by id, name, timestamp and
 * object type, with lookup of one reference by referenced full name and a way to clear them all.
 */
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;
using System.Collections.Generic;

namespace VALRELIO.Studio.Metadata.References.Model
{
    /// <summary>
    /// 重构机制数据结构
    /// </summary>
    public interface IMetadataReferenceContainer
    {
        string Id { get; set; }
        string MetadataName { get; set; }
        long MetadataTimeStamp { get; set; }
        RootObjectType ObjectType { get; set; }
        IList<IReference> References { get; }
        IReference GetReference(string refMetadataFullName);
        void ClearReference();
        IMetadataDesigntimeEngine Engine { get; }
    }
}
