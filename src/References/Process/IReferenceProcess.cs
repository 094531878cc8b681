/*
 * Splits reference handling into a process and the changes it produces. The process builds a
 * metadata object's references, decides whether a value change at an object path affects a
 * referencing object, and creates a change for it. A change previews itself by calling back with
 * each object, path, and old and new value. It then executes, undoes and redoes, guarded by
 * CanChange and CanRedo.
 */
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Studio.Metadata.References.Model;

namespace VALRELIO.Studio.Metadata.References.Process
{
    public interface IReferenceProcess
    {
        IReference[] BuildReferences(IRootMetadataObject metadata);
        bool HasInfluence(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue);
        IMetadataChange CreateChange(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue);
    }
    /// <summary>
    /// 执行变更后的预览
    /// </summary>
    /// <param name="metadata"></param>
    /// <param name="objectPath"></param>
    /// <param name="oldValue"></param>
    /// <param name="newValue"></param>    
    public delegate void PreviewCallBack(IRootMetadataObject metadata, string objectPath, object oldValue, object newValue);

    public interface IMetadataChangePreview
    {
        void PreviewChange(PreviewCallBack previewCallBack);
    }

    public interface IMetadataChange : IMetadataChangePreview
    {
        bool CanChange { get; }
        bool CanRedo { get; }
        void Undo();
        void Excute();
        void Redo();
    }

}
