/*
 * Turns a persistent entity definition into table metadata. ConvertObject filters out entities
 * that should get no table of their own. It passes the rest to an EntityToTableBuilder, which is
 * bound to the engine and the name derived from the entity's full name.
 */
using System;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Entity;
using VALRELIO.Runtime.Metadata.Model.Table;
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    /// <summary>
    /// 实体到数据表的转换器
    /// </summary>
    public class EntityToTableConverter : ModelConverterBase
    {
        /// <summary>
        /// 定义类型
        /// </summary>
        protected override RootObjectType GetSrcObjectType()
        {
            return RootObjectType.Entity;
        }

        /// <summary>
        /// 定义目标类型
        /// </summary>
        protected override RootObjectType GetDestObjectType()
        {
            return RootObjectType.Table;
        }

        /// <summary>
        /// 将实体对象转换为数据表对象
        /// </summary>
        /// <param name="srcObject">元数据根元素</param>
        /// <returns>被转换后的，新生成的对象</returns>
        protected override IRootMetadataObject[] ConvertObject(IRootMetadataObject srcObject)
        {
            // The entity gets a table only if it is persistent and does not use its parent's table
            // when that parent comes from a referenced engine or assembly. It also must not be
            // abstract while forbidding subclasses to use its table.
            if (srcObject is IPersistentEntityInfo
                && !((srcObject as IPersistentEntityInfo).UseParentTable
                     && BaseEntityIsFromRefEngineOrRefAssembly(srcObject))
                && !((srcObject as IPersistentEntityInfo).IsAbstracted
                     && !(srcObject as IPersistentEntityInfo).AllowSubUseMyTable))
            {
                bool needConvert = (!(srcObject as IPersistentEntityInfo).IsAbstracted)
                                   || (srcObject as IPersistentEntityInfo).AllowSubUseMyTable
                                   || (srcObject as IPersistentEntityInfo).UseParentTable;
                if (!needConvert)
                {
                    return null;
                }

                //创建表
                EntityToTableBuilder tableBuilder = new EntityToTableBuilder(Engine, GetDestObjectName(srcObject.FullName));

                IPersistentEntityInfo srcEntity = srcObject as IPersistentEntityInfo;
                bool inheritTable = srcEntity.AllowSubUseMyTable || srcEntity.UseParentTable;
                bool usableEntity = !srcEntity.IsAbstracted || srcEntity.AllowSubUseMyTable;
                // Sharing a table in either direction, by offering it to subclasses or by using
                // the parent's, builds the whole inheritance tree. For example, a concrete entity
                // with UseParentTable set and a local parent goes this way.
                if (inheritTable)
                {
                    return tableBuilder.BuildInheritTree(srcEntity);
                }
                else if (usableEntity)
                {
                    // Reached by a concrete entity that neither offers nor inherits a table, so it
                    // gets a standalone table.
                    return tableBuilder.BuildCommonTable(srcEntity);

                }
                else
                {
                    throw new Exception(string.Format("实体【{0}】存在错误，生成表失败!", new object[0]));
                }
            }
            // Objects rejected by the first check yield null rather than an empty array.
            return null;
        }

        /// <summary>
        /// 判断基类实体是否为引用实体
        /// </summary>
        /// <param name="srcObject">待转换实体</param>
        /// <returns></returns>
        private bool BaseEntityIsFromRefEngineOrRefAssembly(IRootMetadataObject srcObject)
        {
            // Only a PersistentEntityInfo with a non-empty parent name is looked up. A null
            // object, a missing engine or no parent counts as not referenced.
            if (srcObject != null
                && Engine != null && srcObject is PersistentEntityInfo
                && !string.IsNullOrEmpty((srcObject as IPersistentEntityInfo).ParentEntityName)
                )
            {
                return (Engine as MetadataDesigntimeEngine).IsFromRefEngineOrRefAssembly((srcObject as IPersistentEntityInfo).ParentEntityName);
            }
            return false;
        }
    }
}
