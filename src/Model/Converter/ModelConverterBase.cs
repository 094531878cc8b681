/*
 * Base for converters that turn metadata objects of one root type into objects of another. A
 * subclass names its source and destination types, which CanConvert compares, and converts one
 * object at a time in ConvertObject. Convert records the requested destination names, stores the
 * engine and concatenates the per-object results. Subclasses read those names back through
 * GetDestObjectName.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    /// <summary>
    /// 模型转换器实现基类
    /// </summary>
    public abstract class ModelConverterBase : IModelConverter
    {
        protected IMetadataEngine Engine { get; set; }

        #region IModelConverter 成员

        /// <summary>
        /// Maps a source full name to its requested destination name. Convert adds or overwrites
        /// entries and never removes them, so a name given in an earlier call still applies later.
        /// </summary>
        private Dictionary<string, string> _nameHash;

        /// <summary>
        /// 获取源元数据类型
        /// </summary>
        /// <returns></returns>
        protected abstract RootObjectType GetSrcObjectType();

        /// <summary>
        /// 获取目标元数据类型
        /// </summary>
        /// <returns></returns>
        protected abstract RootObjectType GetDestObjectType();

        /// <summary>
        /// 转换源元数据到目标元数据集合
        /// </summary>
        /// <param name="srcObject"></param>
        /// <returns></returns>
        protected abstract IRootMetadataObject[] ConvertObject(IRootMetadataObject srcObject);

        #endregion

        public ModelConverterBase()
        {
            _nameHash = new Dictionary<string, string>();
        }

        #region IModelConverter 成员

        /// <summary>
        /// 判断是否实现该类型的转换
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        /// <returns></returns>
        public bool CanConvert(RootObjectType from, RootObjectType to)
        {
            return from == GetSrcObjectType() && to == GetDestObjectType();
        }

        /// <summary>
        /// 转换
        /// </summary>
        /// <param name="engine"></param>
        /// <param name="srcObjects"></param>
        /// <param name="destObjectNames"></param>
        /// <returns></returns>
        public IRootMetadataObject[] Convert(IMetadataEngine engine, IRootMetadataObject[] srcObjects, string[] destObjectNames = null)
        {
            // Null or empty input gives null, whereas input whose conversions all yield nothing
            // gives an empty array.
            if (srcObjects == null || srcObjects.Length == 0)
            {
                return null;
            }

            if (destObjectNames != null)
            {
                // Names pair with sources by index, so destObjectNames must not be longer than
                // srcObjects; a shorter array leaves the remaining sources without a recorded
                // name.
                for (int i = 0; i < destObjectNames.Length; i++)
                {
                    _nameHash[srcObjects[i].FullName] = destObjectNames[i];
                }
            }

            // Set before any ConvertObject call so subclasses can use it during conversion.
            this.Engine = engine;

            List<IRootMetadataObject> mResult = new List<IRootMetadataObject>();

            foreach (var srcObject in srcObjects)
            {
                var tempResult = ConvertObject(srcObject);
                if (tempResult != null && tempResult.Length > 0)
                {
                    mResult.AddRange(tempResult);
                }
            }

            return mResult.ToArray();
        }

        #endregion

        /// <summary>
        /// 获取转换后的元数据名称
        /// </summary>
        /// <param name="srcObjectName"></param>
        /// <returns></returns>
        protected virtual string GetDestObjectName(string srcObjectName)
        {
            // Returns an empty string for a source with no recorded name; subclasses may override
            // this to choose their own default.
            if (_nameHash.ContainsKey(srcObjectName))
            {
                return _nameHash[srcObjectName];
            }
            return "";
        }
    }
}
