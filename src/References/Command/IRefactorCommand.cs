/*
 * Defines a refactoring command that exposes a change preview before it runs, executes with a
 * success flag, and supports undo and redo; the delegate receives that preview and answers with a
 * bool.
 */
using VALRELIO.Studio.Metadata.References.Process;

namespace VALRELIO.Studio.Metadata.References.Command
{    
    public delegate bool BeforeExcuteHandler(IMetadataChangePreview preview);

    /// <summary>
    /// 重构命令
    /// </summary>
    public interface IRefactorCommand
    {
        /// <summary>
        /// 是否可以执行
        /// </summary>
        bool CanExcute { get; }
        /// <summary>
        /// 是否可以恢复
        /// </summary>
        bool CanRedo { get; }
        /// <summary>
        /// 执行命令之前的修改预览
        /// </summary>
        IMetadataChangePreview ChangePreview { get; }
        void Undo();
        bool Excute();
        void Redo();
    }    
}
