/*
 * Stand-in for the runtime metadata framework's XML serializer (VALRELIO.Runtime.Metadata.Engine.
 * Serialization and .Converters), which can't be had here. One small reflection-based serializer:
 * the root element is named by [XStreamAlias] or the class name, each field is one indented child
 * element named as the field, list items are elements named by their alias or class name, and a
 * value whose class differs from its field's type carries a class attribute. Converters write
 * multilingual fields (one child a culture), extend data and lists; lists are filled in place, so
 * that their items get their owner. Metadata files and the reference index's .ref files use it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml;
using VALRELIO.Runtime.Metadata.Converters;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Runtime.Metadata.Engine.Serialization
{
    [AttributeUsage(AttributeTargets.Class)]
    public class XStreamAliasAttribute : Attribute
    {
        public XStreamAliasAttribute(string alias)
        {
            Alias = alias;
        }

        public string Alias { get; private set; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class XStreamOmitFieldAttribute : Attribute
    {
    }

    public class XStreamContext
    {
        internal readonly List<IXStreamConverter> Converters = new List<IXStreamConverter>();

        public Encoding Encoding { get; set; }
        public bool Indent { get; set; }

        public void AddConverter(IXStreamConverter converter)
        {
            Converters.Add(converter);
        }
    }

    public class InternalXStream
    {
        private readonly Dictionary<string, Type> _types = new Dictionary<string, Type>();
        private readonly Dictionary<Type, string> _aliases = new Dictionary<Type, string>();
        private readonly List<Type> _ignoreAttributes = new List<Type>();

        public InternalXStream()
        {
            Context = new XStreamContext { Encoding = Encoding.UTF8 };
            foreach (var type in typeof(InternalXStream).Assembly.GetTypes().Where(t => !t.IsGenericTypeDefinition))
            {
                // Of two classes of one name, such as the two DataTypes, the derived one is read.
                Type other;
                if (!_types.TryGetValue(type.Name, out other) || type.IsSubclassOf(other)) _types[type.Name] = type;
            }
        }

        public XStreamContext Context { get; private set; }

        public void Alias(string alias, Type type)
        {
            _types[alias] = type;
            _types[type.Name] = type;
            _aliases[type] = alias;
        }

        public void AddIgnoreAttribute(Type attributeType)
        {
            _ignoreAttributes.Add(attributeType);
        }

        public void ToWriter(TextWriter writer, object obj)
        {
            var doc = new XmlDocument();
            var root = doc.CreateElement(ElementName(obj.GetType()));
            doc.AppendChild(root);
            WriteFields(obj, root);
            var settings = new XmlWriterSettings { Indent = Context.Indent, Encoding = Context.Encoding };
            using (var xmlWriter = XmlWriter.Create(writer, settings))
            {
                doc.Save(xmlWriter);
            }
        }

        public object FromXml(string xml)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.LoadXml(xml);
            return ReadObject(doc.DocumentElement, ResolveType(doc.DocumentElement.Name), null);
        }

        /// <summary>Reads a root element into a new object of the given type.</summary>
        internal object FromElement(XmlElement element, Type type)
        {
            return ReadObject(element, type, null);
        }

        public string ElementName(Type type)
        {
            string alias;
            if (_aliases.TryGetValue(type, out alias)) return alias;
            var attribute = (XStreamAliasAttribute)Attribute.GetCustomAttribute(type, typeof(XStreamAliasAttribute), false);
            if (attribute != null) return attribute.Alias;
            return type.IsGenericType ? type.Name.Remove(type.Name.IndexOf('`')) : type.Name;
        }

        public Type ResolveType(string name)
        {
            Type type;
            if (name == "string") return typeof(string);
            if (!_types.TryGetValue(name, out type)) throw new NotSupportedException("Unknown element type: " + name);
            return type;
        }

        /// <summary>Writes one child element a field of the object.</summary>
        public void WriteFields(object obj, XmlElement element)
        {
            foreach (var field in Fields(obj.GetType()))
            {
                var value = field.GetValue(obj);
                if (value == null) continue;
                var child = element.OwnerDocument.CreateElement(field.Name);
                WriteValue(value, field.FieldType, child);
                element.AppendChild(child);
            }
        }

        /// <summary>Writes a value as the content of the element given.</summary>
        public void WriteValue(object value, Type declaredType, XmlElement element)
        {
            var converter = FindConverter(value.GetType());
            if (converter != null)
            {
                converter.ToXml(value, element, this);
            }
            else if (IsSimple(value.GetType()))
            {
                element.InnerText = Convert.ToString(value, CultureInfo.InvariantCulture);
            }
            else
            {
                if (value.GetType() != declaredType) element.SetAttribute("class", ElementName(value.GetType()));
                WriteFields(value, element);
            }
        }

        /// <summary>Reads the content of the element as a value of the type, into the existing object if there is one.</summary>
        public object ReadValue(XmlElement element, Type type, object existing)
        {
            var className = element.GetAttribute("class");
            if (className.Length > 0) type = ResolveType(className);
            var converter = FindConverter(existing != null ? existing.GetType() : type);
            if (converter != null) return converter.FromXml(element, type, existing, this);
            if (type.IsEnum) return Enum.Parse(type, element.InnerText.Trim());
            if (IsSimple(type)) return Convert.ChangeType(element.InnerText, type, CultureInfo.InvariantCulture);
            return ReadObject(element, type, existing);
        }

        private object ReadObject(XmlElement element, Type type, object existing)
        {
            var obj = existing ?? Activator.CreateInstance(type, true);
            var fields = Fields(obj.GetType()).ToList();
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                var field = fields.FirstOrDefault(f => f.Name == child.Name)
                            ?? fields.FirstOrDefault(f => string.Equals(f.Name, child.Name, StringComparison.OrdinalIgnoreCase));
                if (field == null) continue;
                var value = ReadValue(child, field.FieldType, field.GetValue(obj));
                field.SetValue(obj, value);
                var childAware = value as IOwnerAware;
                if (childAware != null && obj is IOwnerAware && childAware.Owner == null)
                {
                    childAware.Owner = (IOwnerAware)obj;
                    childAware.MemberName = char.ToUpperInvariant(field.Name[0]) + field.Name.Substring(1);
                }
            }
            return obj;
        }

        private IXStreamConverter FindConverter(Type type)
        {
            return Context.Converters.FirstOrDefault(c => c.CanConvert(type));
        }

        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        /// <summary>The instance fields of the type and its bases, base first, less those not serialized.</summary>
        private IEnumerable<FieldInfo> Fields(Type type)
        {
            var result = new List<FieldInfo>();
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var own = t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(f => !f.IsNotSerialized && !typeof(Delegate).IsAssignableFrom(f.FieldType)
                                && !_ignoreAttributes.Any(a => f.IsDefined(a, false)));
                result.InsertRange(0, own);
            }
            return result;
        }
    }

    /// <summary>Reads metadata files into model objects.</summary>
    public class MetadataSerializer
    {
        private static readonly MetadataSerializer _instance = new MetadataSerializer();
        private readonly InternalXStream _xstream = new InternalXStream();

        private MetadataSerializer()
        {
            _xstream.AddIgnoreAttribute(typeof(XStreamOmitFieldAttribute));
            _xstream.Context.AddConverter(new MultilingualFieldConverter());
            _xstream.Context.AddConverter(new ExtendDataListConverter());
            _xstream.Context.AddConverter(new NotifierListConverter(typeof(MetadataList<>)));
            _xstream.Context.AddConverter(new NotifierListConverter(typeof(NoKeyNotifierList<>)));
            _xstream.Context.AddConverter(new XmlBooleanConverter());
        }

        public static MetadataSerializer Instance { get { return _instance; } }

        /// <summary>
        /// Reads one item of the given type. An item whose file names no namespace or name takes them
        /// from the full name; the item carries the engine given, and the pair the file it was read from.
        /// </summary>
        public MetadataPair Deserialize(Stream stream, string fullName, RootObjectType objectType, IMetadataEngine engine)
        {
            var doc = new XmlDocument { XmlResolver = null };
            doc.Load(stream);
            var metadata = (AbstractRootMetadataObject)_xstream.FromElement(doc.DocumentElement, RootObjectTypeHelper.GetModelType(objectType));
            int dot = fullName.LastIndexOf('.');
            if (metadata.Name == null) metadata.Name = fullName.Substring(dot + 1);
            if (metadata.Namespace == null && dot > 0) metadata.Namespace = fullName.Remove(dot);
            metadata.Engine = engine;
            var fileStream = stream as FileStream;
            return new MetadataPair(metadata) { StorageURL = fileStream == null ? null : fileStream.Name };
        }
    }

    /// <summary>File names such as Order.metadata.entity: the part after .metadata. is the item's type.</summary>
    public static class RootObjectTypeHelper
    {
        private const string Marker = ".metadata.";

        public static bool IsMetadataFile(string fileName)
        {
            RootObjectType type;
            int index = fileName.LastIndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            return index > 0 && Enum.TryParse(fileName.Substring(index + Marker.Length), true, out type);
        }

        public static RootObjectType GetRootObjectType(string fileName)
        {
            int index = fileName.LastIndexOf(Marker, StringComparison.OrdinalIgnoreCase);
            return (RootObjectType)Enum.Parse(typeof(RootObjectType), fileName.Substring(index + Marker.Length), true);
        }

        internal static Type GetModelType(RootObjectType objectType)
        {
            switch (objectType)
            {
                case RootObjectType.Entity: return typeof(Model.Entity.PersistentEntityInfo);
                case RootObjectType.Relation: return typeof(Model.Entity.RelationInfo);
                case RootObjectType.Table: return typeof(Model.Table.DataTableInfo);
                case RootObjectType.Query: return typeof(Model.Query.QueryEntityInfo);
                case RootObjectType.Page: return typeof(Model.UI.PageInfo);
                default: throw new NotSupportedException("No model for " + objectType);
            }
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Converters
{
    using VALRELIO.Runtime.Metadata.Engine.Serialization;

    public interface IXStreamConverter
    {
        bool CanConvert(Type type);
        void ToXml(object value, XmlElement element, InternalXStream xstream);
        object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream);
    }

    /// <summary>Converters of the runtime's types that this stand-in doesn't hold: they convert nothing.</summary>
    public class ConverterOfAbsentType : IXStreamConverter
    {
        public bool CanConvert(Type type) { return false; }
        public void ToXml(object value, XmlElement element, InternalXStream xstream) { throw new NotSupportedException(); }
        public object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream) { throw new NotSupportedException(); }
    }

    public class HeaderRowConverter : ConverterOfAbsentType
    {
    }

    public class ComponentPropertyConverter : ConverterOfAbsentType
    {
    }

    public class MetadataObjectConverter : ConverterOfAbsentType
    {
    }

    public class MultilingualDictionaryConverter : ConverterOfAbsentType
    {
    }

    /// <summary>&lt;alias&gt;&lt;zh-CN&gt;订单&lt;/zh-CN&gt;&lt;en-US&gt;Order&lt;/en-US&gt;&lt;/alias&gt;</summary>
    public class MultilingualFieldConverter : IXStreamConverter
    {
        public bool CanConvert(Type type)
        {
            return typeof(IMultilingualField).IsAssignableFrom(type);
        }

        public void ToXml(object value, XmlElement element, InternalXStream xstream)
        {
            foreach (var pair in ((MultilingualField)value).Values)
            {
                element.AppendChild(element.OwnerDocument.CreateElement(pair.Key)).InnerText = pair.Value;
            }
        }

        public object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream)
        {
            var field = existing as MultilingualField ?? new MultilingualField();
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                field.SetValue(CultureInfo.GetCultureInfo(child.Name), child.InnerText);
            }
            return field;
        }
    }

    /// <summary>&lt;extData&gt;&lt;item key="Creator"&gt;AutoGenerate&lt;/item&gt;&lt;/extData&gt;</summary>
    public class ExtendDataListConverter : IXStreamConverter
    {
        public bool CanConvert(Type type)
        {
            return typeof(IExtendDataList).IsAssignableFrom(type);
        }

        public void ToXml(object value, XmlElement element, InternalXStream xstream)
        {
            foreach (var item in ((ExtendDataList)value).Items)
            {
                var child = (XmlElement)element.AppendChild(element.OwnerDocument.CreateElement("item"));
                child.SetAttribute("key", item.Key);
                child.InnerText = item.Value ?? "";
            }
        }

        public object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream)
        {
            var list = existing as ExtendDataList ?? new ExtendDataList();
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                list.SetValue(child.GetAttribute("key"), child.InnerText);
            }
            return list;
        }
    }

    /// <summary>Lists of one generic type: items as elements named by their alias or class, filled in place.</summary>
    public class NotifierListConverter : IXStreamConverter
    {
        private readonly Type _listType;

        public NotifierListConverter(Type listType)
        {
            _listType = listType;
        }

        public bool CanConvert(Type type)
        {
            for (var t = type; t != null; t = t.BaseType)
            {
                if (t.IsGenericType && t.GetGenericTypeDefinition() == _listType) return true;
            }
            return false;
        }

        public void ToXml(object value, XmlElement element, InternalXStream xstream)
        {
            foreach (var item in (IEnumerable)value)
            {
                var child = element.OwnerDocument.CreateElement(item is string ? "string" : xstream.ElementName(item.GetType()));
                xstream.WriteValue(item, item.GetType(), child);
                element.AppendChild(child);
            }
        }

        public object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream)
        {
            var list = (IList)existing;
            list.Clear();
            foreach (var child in element.ChildNodes.OfType<XmlElement>())
            {
                var itemType = xstream.ResolveType(child.Name);
                list.Add(xstream.ReadValue(child, itemType, null));
            }
            return list;
        }
    }

    public class XmlBooleanConverter : IXStreamConverter
    {
        public bool CanConvert(Type type)
        {
            return type == typeof(bool);
        }

        public void ToXml(object value, XmlElement element, InternalXStream xstream)
        {
            element.InnerText = XmlConvert.ToString((bool)value);
        }

        public object FromXml(XmlElement element, Type type, object existing, InternalXStream xstream)
        {
            return XmlConvert.ToBoolean(element.InnerText.Trim());
        }
    }
}
