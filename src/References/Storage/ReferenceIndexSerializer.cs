/*
 * Reads and writes reference containers as indented UTF-8 XML through one shared XStream instance.
 * The private constructor configures that instance once: it registers element aliases for
 * attribute-marked types from this assembly and the runtime model assembly, excludes fields
 * carrying the omit attribute, and adds the converters. Instance creates the serializer lazily on
 * first access. Serialize and Deserialize each map a single object to or from a whole file.
 */
using System;
using System.Reflection;
using System.Text;
using VALRELIO.Runtime.Metadata.Converters;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Runtime.Metadata.Model;
using System.IO;
using Common.Logging;
using VALRELIO.Studio.Metadata.References.Model;


namespace VALRELIO.Studio.Metadata.References.Storage
{
    internal class ReferenceIndexSerializer
    {
        #region 成员

        /// <summary>
        /// Configured once in the constructor and reused by every call through Instance.
        /// </summary>
        private InternalXStream _xstream;

        private static readonly ILog logger = LogManager.GetLogger<ReferenceIndexSerializer>();

        private static ReferenceIndexSerializer _instance = null;

        #endregion

        #region 方法

        private ReferenceIndexSerializer()
        {
            InternalXStream xs = new InternalXStream();

            Alias(xs, Assembly.GetExecutingAssembly());
            // Aliases from both assemblies go into the same instance, so the model types used
            // inside containers get their short element names too.
            Alias(xs, typeof(AbstractMetadataObject).Assembly);
            xs.Context.Encoding = Encoding.UTF8;
            xs.Context.Indent = true;

            //不序列化字段
            xs.AddIgnoreAttribute(typeof(XStreamOmitFieldAttribute));

            _xstream = xs;
            RegisterConverter();
        }

        private static void Alias(InternalXStream xs, Assembly asm)
        {
            Type aliasType = typeof(XStreamAliasAttribute);
            Array.ForEach(asm.GetTypes(), t =>
            {
                object[] attr = t.GetCustomAttributes(aliasType, false);
                // Only types with exactly one alias attribute declared on the type itself get an
                // alias, since inherit is false; other types keep the default naming.
                if (attr.Length == 1)
                {
                    XStreamAliasAttribute classAttr = (XStreamAliasAttribute)attr[0];
                    string alias = classAttr.Alias;
                    xs.Alias(alias, t);
                }
            });
        }

        private void RegisterConverter()
        {
            InternalXStream xs = _xstream;
            xs.Context.AddConverter(new HeaderRowConverter());

            xs.Context.AddConverter(new ComponentPropertyConverter());
            xs.Context.AddConverter(new MultilingualFieldConverter());
            xs.Context.AddConverter(new ExtendDataListConverter());

            xs.Context.AddConverter(new NotifierListConverter(typeof(MetadataList<>)));
            xs.Context.AddConverter(new NotifierListConverter(typeof(NoKeyNotifierList<>)));
            xs.Context.AddConverter(new NotifierListConverter(typeof(ReferenceList<>)));

            xs.Context.AddConverter(new XmlBooleanConverter());
            xs.Context.AddConverter(new MetadataObjectConverter());
            xs.Context.AddConverter(new MultilingualDictionaryConverter());
        }

        public static ReferenceIndexSerializer Instance
        {
            get
            {
                // Double-checked locking on the Type object: the inner check stops two threads
                // that both saw null from building two instances.
                if (_instance == null)
                {
                    lock (typeof(ReferenceIndexSerializer))
                    {
                        if (_instance == null)
                        {
                            _instance = new ReferenceIndexSerializer();
                        }
                    }
                }

                return _instance;
            }
        }

        /// <summary>
        /// 序列化元数据
        /// </summary>
        /// <param name="obj">等待被序列化的元数据对象</param>
        /// <param name="filePath">文件路径</param>
        public void Serialize(object obj, string filePath)
        {
            // FileMode.Create truncates an existing file, so no bytes from a longer old version
            // remain.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                StreamWriter streamWriter = new StreamWriter(fileStream, Encoding.UTF8);
                _xstream.ToWriter(streamWriter, obj);
                // The writer is never disposed, and disposing only the FileStream would lose
                // buffered text, so this flush is what puts the XML on disk.
                streamWriter.Flush();
            }
        }

        /// <summary>
        /// 反序列化元数据
        /// </summary>
        /// <param name="filePath">序列化后的文件路径</param>
        /// <returns>反序列化后的元数据对象</returns>
        public T Deserialize<T>(string filePath)
        {
            // Throws InvalidCastException when the file's root object is not a T.
            return (T)Deserialize(filePath);
        }

        public object Deserialize(string filePath)
        {
            // FileMode.Open throws when the file is missing; the whole file is read into a string
            // before parsing.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open))
            {
                StreamReader streamReader = new StreamReader(fileStream, Encoding.UTF8);
                string xml = streamReader.ReadToEnd();

                return _xstream.FromXml(xml);
            }
        }

        #endregion

    }
}
