/*
 * Provides a template for a refactoring command that wraps a metadata change supplied by a
 * subclass. Excute first asks the BeforeExcute handlers for consent, then runs the Before hook,
 * applies the change and runs the After hook. CanExcute, CanRedo, Undo and ChangePreview all
 * delegate to MetadataChange, so they agree only if that property returns the same object each
 * time.
 */
using VALRELIO.Studio.Metadata.References.Process;
using Common.Logging;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References.Command
{
    /// <summary>
    /// 重构处理
    /// </summary>
    public abstract class RefactorCommandBase:IRefactorCommand
    {
        #region IRefactorCommand 成员

        /// <summary>
        /// 改之前的事件
        /// </summary>
        /// <returns>是否允许执行重构, True:允许 ,False: 不允许</returns>
        public event BeforeExcuteHandler BeforeExcute;

        /// <summary>
        /// 是否可执行
        /// </summary>
        public virtual bool CanExcute
        {
            get { return this.MetadataChange.CanChange; }
        }

        /// <summary>
        /// 是否可恢复
        /// </summary>
        public virtual bool CanRedo
        {
            get { return this.MetadataChange.CanRedo; }
        }

        /// <summary>
        /// 撤销
        /// </summary>
        public virtual void Undo()
        {
            this.MetadataChange.Undo();
        }

        /// <summary>
        /// 同意改变.
        /// </summary>
        /// <returns>True: 同意改变. False:中止改变. </returns>
        public bool Excute()
        {
            // A refusal stops here, before any hook runs, so nothing is applied and false is
            // returned.
            if (!CallUserForRefactor())
            {
                return false;
            }

            this.Before();
            this.MetadataChange.Excute();
            this.After();

            return true;
        }

        /// <summary>
        /// 变化预览
        /// </summary>
        public IMetadataChangePreview ChangePreview
        {
            get { return this.MetadataChange;}
        }

        #endregion

        protected abstract IMetadataChange MetadataChange { get; }


        protected bool CallUserForRefactor()
        {
            // With several subscribers, the multicast delegate invokes each one, but only the last
            // handler's return value decides; with no subscriber the refactor proceeds.
            if (BeforeExcute != null)
            {
               return BeforeExcute(MetadataChange);
            }

            return true;
        }


        protected virtual void Before()
        {
        }

        protected virtual void After()
        {
        }


        /// <summary>
        /// 重做
        /// </summary>
        public void Redo()
        {
            // Redo replays the whole Excute sequence, including the consent prompt and both hooks,
            // so a handler can refuse it, and that false result is discarded here.
            if (this.CanRedo)
            {
                this.Excute();
            }
        }
    }
}
