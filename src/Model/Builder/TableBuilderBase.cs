/*
 * Template for building one table model: Build creates a fresh DataTableInfo, exposes it to
 * subclasses through TableInfo, and runs the four abstract steps in a fixed order before returning
 * it.
 */
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Table;

namespace VALRELIO.Studio.Metadata.Model.Builder
{
    /// <summary>
    /// 数据表构造器基类
    /// </summary>
    public abstract class TableBuilderBase : ITableBuilder
    {
        /// <summary>
        /// 获取待构造的数据表实例
        /// </summary>
        protected DataTableInfo TableInfo { get; private set; }

        #region 字段、属性及构造函数

        protected TableBuilderBase()
        {

        }

        #endregion

        #region 4个protected抽象方法

        /// <summary>
        /// 构造Table基本信息
        /// </summary>
        protected abstract void BuildBasicInfo();

        protected abstract void BuildColumns();

        protected abstract void BuildForeignKeys();

        protected abstract void BuildIndexes();

        #endregion

        #region ITableBuilder 成员

        /// <summary>
        /// Each call replaces TableInfo, so models returned by earlier calls are left alone; later
        /// steps may rely on what earlier ones put into TableInfo.
        /// </summary>
        public IDataTableInfo Build()
        {
            TableInfo = new DataTableInfo();

            BuildBasicInfo();
            BuildColumns();
            BuildForeignKeys();
            BuildIndexes();

            return TableInfo;
        }

        #endregion
    }
}
