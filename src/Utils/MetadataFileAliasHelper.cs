/*
 * Reads a metadata item's multilingual alias, description or type without fetching the object
 * where possible, and parses alias and description straight out of a metadata XML stream. The
 * container-based lookups check that the item exists, then check the container's cache, then ask
 * the storage if it implements IMetadataAliasRepository. The stream readers rewind the stream,
 * find a direct child of the root element by name, and turn each child of that element into one
 * culture-keyed value of a MultilingualField.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using VALRELIO.Runtime.Metadata.Engine.Containers;
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.Utils
{
    /// <summary>
    /// 元数据文件别名、描述的helper类.
    /// </summary>
    public class MetadataFileAliasHelper
    {
        /// <summary>
        /// 从缓存、持久介质、元数据容器中取出元数据别名或描述；
        /// 取的过程为：如果元数据容器中有此元数据，则先从缓存中取此元数据，并返回别名、描述；如果缓存中没有此元数据，则继续从元数据持久介质中取；
        /// 如果持久介质实现了IMetadataAliasRepository，则从此介质中取，否则返回空；
        /// </summary>
        internal static IMultilingualField GetAliasOrDescription(IEditableMetadataContainer container, IEditableMetadataStorage storage, string metadataFullName, bool alias= true)
        {
            // Existence in the container gates everything: a name the container lacks yields null
            // even if the storage could answer for it.
            if (!container.HasObject(metadataFullName))
            {
                return null;
            }

            // A cached object is read directly; GetObject is called only in this branch, so an
            // uncached object is never fetched here.
            if (container.HasObjectInCache(metadataFullName))
            {
                if (alias)
                {
                    return container.GetObject(metadataFullName).Alias;
                }
                return container.GetObject(metadataFullName).Description;
            }


            // A storage without alias support gives null rather than the object being loaded to
            // read its alias.
            var extRepository = storage as IMetadataAliasRepository;
            if (extRepository != null)
            {
                if (alias)
                {
                    return extRepository.GetMetadataAlias(metadataFullName);
                }
                return extRepository.GetMetadataDescription(metadataFullName);
            }
            return null;
        }

        /// <summary>
        /// Uses the same existence, cache, then storage order as GetAliasOrDescription, and returns
        /// the object's root type.
        /// </summary>
        internal static RootObjectType? GetMetadataType(IEditableMetadataContainer container, IEditableMetadataStorage storage, string metadataFullName)
        {
            if (!container.HasObject(metadataFullName))
            {
                return null;
            }

            if (container.HasObjectInCache(metadataFullName))
            {
                return container.GetObject(metadataFullName).ObjectType;
            }

            var extRepository = storage as IMetadataAliasRepository;
            if (extRepository !=null)
            {
                return extRepository.GetMetadataType(metadataFullName);
            }
            return null;
        }

        /// <summary>
        /// 从元数据文件中获取元数据的别名.
        /// </summary>
        /// <param name="rootMetadataStream">元数据文件输入流,文件编码为utf-8.</param>
        /// <param name="closeStream">读取完之后是否要关闭流.建议第一次读取不要关闭，否则后续流会关闭,后续都不能读取.</param>
        /// <returns>元数据的别名,IMultilingualField类型的，一个多语言的描述.</returns>
        /// <exception cref="ArgumentNullException">当rootMetadataStream为空时抛出异常.</exception>
        public static IMultilingualField ReadAlias(Stream rootMetadataStream, bool closeStream = true)
        {
            if (rootMetadataStream == null)
            {
                throw new ArgumentNullException("当读取元数据别名信息时，元数据文件流(metadataStream)不能为空.");
            }
            try
            {
                return ReadMultiLangFieldByNameOnOneDepth(rootMetadataStream, "alias");
            }
            finally
            {
                // Runs even when parsing throws, so with closeStream true the stream is always
                // closed; pass false to read the description from the same stream afterwards.
                if (closeStream)
                {
                    rootMetadataStream.Close();
                }
            }
        }

        /// <summary>
        /// 从元数据文件中获取元数据的描述.
        /// </summary>
        /// <param name="rootMetadataStream">元数据文件输入流,文件编码为utf-8.</param>
        /// <param name="closeStream">读取完之后是否要关闭流.建议第一次读取不要关闭，否则后续流会关闭,后续都不能读取.</param>
        /// <returns>元数据的描述,IMultilingualField类型的，一个多语言的描述.</returns>
        /// <exception cref="ArgumentNullException">当rootMetadataStream为空时抛出异常.</exception>
        public static IMultilingualField ReadDescription(Stream rootMetadataStream, bool closeStream = true)
        {
            if (rootMetadataStream == null)
            {
                throw new ArgumentNullException("当读取元数据描述信息时，元数据文件流(metadataStream)不能为空.");
            }
            try
            {
                return ReadMultiLangFieldByNameOnOneDepth(rootMetadataStream, "description");
            }
            finally
            {
                if (closeStream)
                {
                    rootMetadataStream.Close();
                }
            }
        }

        /// <summary>
        /// 查找指定的元素，只处理一级定义的元素
        /// </summary>
        private static IMultilingualField ReadMultiLangFieldByNameOnOneDepth(Stream rootMetadataStream, string elementName)
        {
            // Rewinding lets ReadAlias and ReadDescription read the same open stream one after the
            // other; setting Position needs a seekable stream.
            if (rootMetadataStream.Position != 0)
            {
                rootMetadataStream.Position = 0;
            }

            var reader = new XmlTextReader(new StreamReader(rootMetadataStream, Encoding.UTF8));
            // With a null resolver, external DTDs and entities are not fetched while parsing.
            reader.XmlResolver = null;
            // Positions the reader on the root element, so the first Read enters the root's
            // children.
            reader.MoveToContent();
            reader.Read();

            while (!reader.EOF)
            {
                reader.MoveToContent();
                if (string.Equals(reader.Name, elementName))
                {
                    XmlReader subReader = reader.ReadSubtree();
                    return ConvertToMultiLangField(subReader, elementName);
                }
                // Skips a non-matching element together with its whole subtree, so an element of
                // the same name nested deeper is not matched.
                reader.Skip();
            }
            // When no child of the root matches, the result is null rather than an empty field.
            return null;
        }

        private static IMultilingualField ConvertToMultiLangField(XmlReader subReader, string elementName)
        {
            // For <alias><zh-CN>订单</zh-CN><en-US>Order</en-US></alias> this yields two values,
            // keyed by the zh-CN and en-US cultures.
            var multiLangField = new MultilingualField();
            subReader.MoveToContent();
            while (subReader.Read())
            {
                subReader.MoveToContent();
                var name = subReader.Name;
                // The wrapper's start and end tags both carry elementName and are passed over.
                if (string.Equals(name, elementName))
                {
                    continue;
                }
                var text = subReader.ReadString();
                if (text != null)
                {
                    // Each child element's name is taken as a culture name, and its text becomes
                    // the value for that culture.
                    var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo(name);
                    if (cultureInfo != null)
                    {
                        multiLangField.SetValue(cultureInfo, text);
                    }
                }
            }
            return multiLangField;
        }
    }
}
