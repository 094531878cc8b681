/*
 * Keeps one process-wide list of converters, filled once by the static constructor, and hands out
 * the first one whose CanConvert accepts the requested source and target root types.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.Model.Converter
{
    /// <summary>
    /// 模型转换器工厂
    /// </summary>
    public class ModelConverterFactory
    {
        //存储有已经注册的的转换器
        static List<IModelConverter> _converters = null;

        /// <summary>
        /// 加载定义的转换器
        /// </summary>
        static ModelConverterFactory()
        {
            _converters = new List<IModelConverter>();
            _converters.Add(new EntityToTableConverter());
            _converters.Add(new TableToEntityConverter());          
        }

        /// <summary>
        /// 获取一个可以把某个类转换为另外一个类的转换器
        /// </summary>
        /// <param name="from">转换的源元素类型，如 实体</param>
        /// <param name="to">转换的目标元素类型，如数据表</param>
        /// <returns></returns>
        public static IModelConverter GetConverter(RootObjectType from, RootObjectType to)
        {
            // Every caller gets the same registered instances, and the scan stops at the first
            // match, so registration order decides which converter wins if two accept the same
            // pair.
            foreach (IModelConverter converter in _converters)
            {
                if (converter.CanConvert(from , to))
                {
                    return converter;
                }
            }

            throw new Exception(string.Format("未定义从[{0}]到[{1}]的转换器",from.ToString() ,to.ToString()));
        }
    }
}
