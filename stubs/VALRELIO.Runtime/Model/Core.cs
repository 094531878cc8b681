/*
 * Stand-in for the runtime metadata framework's model core (VALRELIO.Runtime.Metadata.Model and
 * .Listener), which can't be had here: object types, multilingual fields, extend data, owner-aware
 * lists that key their items by name, and the change notification that the studio library listens
 * to. Written from the library's callers, with only the members they use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Listener;

namespace VALRELIO
{
    /// <summary>Column database types of a table model.</summary>
    public enum DbType { String, DECIMAL, BOOLEAN, DATETIME, VARCHAR, NVARCHAR, NCHAR, LONGVARCHAR, LONGNVARCHAR, VARBINARY }
}

namespace VALRELIO.Runtime.Metadata.Model
{
    public enum RootObjectType { Entity, Table, Relation, Query, Page, DataTableMetadata }

    public enum BasicDataType { String, Int32, Int64, Decimal, Boolean, DateTime, Binary, Geography, Object, Metadata, EnumType, MetadataType, OtherType }

    public static class _BasicTypeCode
    {
        public static bool IsSimpleType(BasicDataType type)
        {
            return type <= BasicDataType.Geography;
        }
    }

    /// <summary>Object paths such as /Properties["Code"]/Name.</summary>
    public static class MetadataPath
    {
        public static string Combine(string path, string member)
        {
            if (string.IsNullOrEmpty(path)) return member;
            if (string.IsNullOrEmpty(member)) return path;
            return path.TrimEnd('/') + "/" + member.TrimStart('/');
        }
    }

    public interface IOwnerAware
    {
        IOwnerAware Owner { get; set; }
        string MemberName { get; set; }
        string ObjectPath { get; }
    }

    public interface IMetadataEngineAware
    {
        IMetadataEngine Engine { get; set; }
    }

    public interface IMultilingualField
    {
        void Assign(IMultilingualField source);
        string GetValue(CultureInfo culture);
    }

    /// <summary>One text a culture, e.g. zh-CN and en-US.</summary>
    public class MultilingualField : IMultilingualField
    {
        internal readonly Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public void SetValue(CultureInfo culture, string value)
        {
            Values[culture.Name] = value;
        }

        public string GetValue(CultureInfo culture)
        {
            string value;
            return Values.TryGetValue(culture.Name, out value) ? value : null;
        }

        public void Assign(IMultilingualField source)
        {
            Values.Clear();
            var field = source as MultilingualField;
            if (field == null) return;
            foreach (var pair in field.Values) Values[pair.Key] = pair.Value;
        }
    }

    public interface IExtendDataItem
    {
        string Key { get; }
    }

    public interface IExtendDataList : IEnumerable
    {
        int Count { get; }
        string GetValue(string key);
        void SetValue(string key, string value);
        bool HasExtendData(string key, string value);
        void Assign(IExtendDataList source);
    }

    public class ExtendDataItem : IExtendDataItem
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class ExtendDataList : IExtendDataList
    {
        internal readonly List<ExtendDataItem> Items = new List<ExtendDataItem>();

        public int Count { get { return Items.Count; } }

        public string GetValue(string key)
        {
            var item = Find(key);
            return item == null ? null : item.Value;
        }

        public void SetValue(string key, string value)
        {
            var item = Find(key);
            if (item == null) Items.Add(new ExtendDataItem { Key = key, Value = value });
            else item.Value = value;
        }

        public bool HasExtendData(string key, string value)
        {
            var item = Find(key);
            return item != null && item.Value == value;
        }

        private ExtendDataItem Find(string key)
        {
            return Items.FirstOrDefault(i => string.Equals(i.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public void Assign(IExtendDataList source)
        {
            Items.Clear();
            var list = source as ExtendDataList;
            if (list == null) return;
            foreach (var item in list.Items) SetValue(item.Key, item.Value);
        }

        public IEnumerator GetEnumerator()
        {
            return Items.GetEnumerator();
        }
    }

    public interface IMetadataList : IEnumerable
    {
    }

    /// <summary>A list that owns its items: re-keys a renamed item and gives an item's object path.</summary>
    internal interface IItemList
    {
        bool ChangeItemKey(object item, object newKey);
        string ItemPath(object item);
    }

    public interface IMetadataObject
    {
        string Name { get; set; }
        IMultilingualField Alias { get; set; }
        IMultilingualField Description { get; set; }
        IExtendDataList ExtData { get; }
        bool IsUserDefine { get; set; }
    }

    public interface IRootMetadataObject : IMetadataObject
    {
        string Namespace { get; set; }
        string FullName { get; }
        string ObjectPath { get; }
        string SysVersion { get; set; }
        RootObjectType ObjectType { get; }
    }

    /// <summary>A list whose items it owns, keyed by GetKeyForItem.</summary>
    public abstract class NotifierList<TKey, TValue> : Collection<TValue>, IOwnerAware, IItemList
    {
        private readonly Dictionary<TKey, TValue> _dictionary;
        [NonSerialized]
        private IOwnerAware _owner;
        [NonSerialized]
        private string _memberName;

        protected NotifierList(IOwnerAware owner, string memberName) : this(owner, memberName, null)
        {
        }

        protected NotifierList(IOwnerAware owner, string memberName, IEqualityComparer<TKey> comparer)
        {
            _owner = owner;
            _memberName = memberName;
            _dictionary = new Dictionary<TKey, TValue>(comparer ?? EqualityComparer<TKey>.Default);
        }

        protected abstract TKey GetKeyForItem(TValue item);

        protected IDictionary<TKey, TValue> Dictionary { get { return _dictionary; } }

        public IOwnerAware Owner { get { return _owner; } set { _owner = value; } }

        public string MemberName { get { return _memberName; } set { _memberName = value; } }

        public string ObjectPath { get { return MetadataPath.Combine(_owner == null ? "/" : _owner.ObjectPath, _memberName); } }

        public bool ContainsKey(TKey key)
        {
            return key != null && _dictionary.ContainsKey(key);
        }

        public bool Contains(TKey key)
        {
            return ContainsKey(key);
        }

        public TValue this[TKey key]
        {
            get { return _dictionary[key]; }
        }

        public bool Remove(TKey key)
        {
            TValue item;
            return key != null && _dictionary.TryGetValue(key, out item) && Remove(item);
        }

        /// <summary>Re-keys an item of this list; false when another item holds the new key.</summary>
        public bool ChangeItemKey(object item, object newKey)
        {
            if (!(item is TValue) || !Items.Contains((TValue)item)) return true;
            var key = (TKey)newKey;
            TValue other;
            if (key != null && _dictionary.TryGetValue(key, out other) && !ReferenceEquals(other, item)) return false;
            var oldKey = GetKeyForItem((TValue)item);
            if (oldKey != null && _dictionary.TryGetValue(oldKey, out other) && ReferenceEquals(other, item)) _dictionary.Remove(oldKey);
            if (key != null) _dictionary[key] = (TValue)item;
            return true;
        }

        string IItemList.ItemPath(object item)
        {
            var key = item is TValue ? GetKeyForItem((TValue)item) : default(TKey);
            return ObjectPath + "[\"" + key + "\"]";
        }

        protected override void InsertItem(int index, TValue item)
        {
            base.InsertItem(index, item);
            AddKey(item);
        }

        protected override void SetItem(int index, TValue item)
        {
            RemoveKey(Items[index]);
            base.SetItem(index, item);
            AddKey(item);
        }

        protected override void RemoveItem(int index)
        {
            RemoveKey(Items[index]);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            _dictionary.Clear();
            base.ClearItems();
        }

        private void AddKey(TValue item)
        {
            var key = GetKeyForItem(item);
            if (key != null && !_dictionary.ContainsKey(key)) _dictionary.Add(key, item);
            var child = item as IOwnerAware;
            if (child != null) child.Owner = this;
        }

        private void RemoveKey(TValue item)
        {
            var key = GetKeyForItem(item);
            TValue other;
            if (key != null && _dictionary.TryGetValue(key, out other) && ReferenceEquals(other, item)) _dictionary.Remove(key);
        }
    }

    /// <summary>The model's lists of named elements; names are compared ignoring case.</summary>
    public class MetadataList<T> : NotifierList<string, T>, IMetadataList
    {
        public MetadataList(IOwnerAware owner, string memberName) : base(owner, memberName, StringComparer.OrdinalIgnoreCase)
        {
        }

        protected override string GetKeyForItem(T item)
        {
            var metadata = item as IMetadataObject;
            return metadata == null ? null : metadata.Name;
        }
    }

    /// <summary>A list of elements without a key, addressed by index.</summary>
    public class NoKeyNotifierList<T> : Collection<T>, IOwnerAware, IItemList
    {
        public NoKeyNotifierList(IOwnerAware owner, string memberName)
        {
            Owner = owner;
            MemberName = memberName;
        }

        public IOwnerAware Owner { get; set; }

        public string MemberName { get; set; }

        public string ObjectPath { get { return MetadataPath.Combine(Owner == null ? "/" : Owner.ObjectPath, MemberName); } }

        bool IItemList.ChangeItemKey(object item, object newKey)
        {
            return true;
        }

        string IItemList.ItemPath(object item)
        {
            return ObjectPath + "[" + IndexOf((T)item) + "]";
        }

        protected override void InsertItem(int index, T item)
        {
            base.InsertItem(index, item);
            var child = item as IOwnerAware;
            if (child != null) child.Owner = this;
        }
    }

    /// <summary>Base of every model object: a name, alias, description and extend data.</summary>
    public abstract class AbstractMetadataObject : ValueChangeNotifier, IMetadataObject
    {
        private string name;
        private IMultilingualField alias = new MultilingualField();
        private IMultilingualField description = new MultilingualField();
        private ExtendDataList extData = new ExtendDataList();
        private bool isUserDefine;

        public string Name
        {
            get { return name; }
            set
            {
                var list = owner as IItemList;
                if (list != null && !list.ChangeItemKey(this, value)) return;
                SetValue(ref name, value, "Name");
            }
        }

        public IMultilingualField Alias { get { return alias; } set { alias = value; } }

        public IMultilingualField Description { get { return description; } set { description = value; } }

        public IExtendDataList ExtData { get { return extData; } }

        public bool IsUserDefine { get { return isUserDefine; } set { SetValue(ref isUserDefine, value, "IsUserDefine"); } }

        protected void SetValue<T>(ref T field, T value, string propertyName)
        {
            var oldValue = field;
            field = value;
            if (NotifyEnabled && !Equals(oldValue, value)) OnPropertyChanged(propertyName, oldValue, value);
        }

        /// <summary>An item of the engine that this object, or its root, was loaded by; null without one.</summary>
        protected T GetObject<T>(string fullName) where T : class
        {
            var aware = this as IMetadataEngineAware ?? Utils.MetadataUtils.GetParent<IMetadataEngineAware>(this);
            return aware == null || aware.Engine == null || string.IsNullOrEmpty(fullName) ? null : aware.Engine.TryGetObject<T>(fullName);
        }

        /// <summary>Makes a child object part of this one, so that it finds its root and engine.</summary>
        protected T Adopt<T>(T child, string memberName) where T : class
        {
            var aware = child as IOwnerAware;
            if (aware != null)
            {
                aware.Owner = this;
                aware.MemberName = memberName;
            }
            return child;
        }
    }

    /// <summary>Base of the root items: entities, tables, relations, queries and pages.</summary>
    public abstract class AbstractRootMetadataObject : AbstractMetadataObject, IRootMetadataObject, IMetadataEngineAware
    {
        private string @namespace;
        private string sysVersion;
        [NonSerialized]
        private IMetadataEngine engine;

        public string Namespace { get { return @namespace; } set { SetValue(ref @namespace, value, "Namespace"); } }

        public string FullName { get { return string.IsNullOrEmpty(Namespace) ? Name : Namespace + "." + Name; } }

        public string SysVersion { get { return sysVersion; } set { sysVersion = value; } }

        public abstract RootObjectType ObjectType { get; }

        public IMetadataEngine Engine { get { return engine; } set { engine = value; } }
    }

    public class VALRELIOMetadataException : Exception
    {
        public VALRELIOMetadataException(string message) : base(message)
        {
        }

        public VALRELIOMetadataException(Exception inner, string code, params object[] args)
            : base(code + (args.Length > 0 ? ": " + string.Join(", ", args) : ""), inner)
        {
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model.Entity
{
    /// <summary>The type of a property: a basic type, or an item's full name for Object and Metadata.</summary>
    public class DataType : ValueChangeNotifier
    {
        private BasicDataType basicType;
        private string fullTypeName;

        protected DataType()
        {
        }

        public BasicDataType BasicType { get { return basicType; } set { basicType = value; } }

        public string FullTypeName
        {
            get { return fullTypeName; }
            set
            {
                var oldValue = fullTypeName;
                fullTypeName = value;
                if (NotifyEnabled && oldValue != value) OnPropertyChanged("FullTypeName", oldValue, value);
            }
        }

        public object Clone()
        {
            var clone = (DataType)MemberwiseClone();
            clone.ResetOwnership();
            return clone;
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Model
{
    public class DataType : Entity.DataType
    {
        private DataType()
        {
        }

        public DataType(BasicDataType basicType) : this(basicType, null)
        {
        }

        public DataType(BasicDataType basicType, string fullTypeName)
        {
            BasicType = basicType;
            FullTypeName = fullTypeName;
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Listener
{
    using VALRELIO.Runtime.Metadata.Model;

    public class PropertyChangedArgs : EventArgs
    {
        public PropertyChangedArgs(string propertyName, object oldValue)
        {
            PropertyName = propertyName;
            OldValue = oldValue;
        }

        public string PropertyName { get; private set; }
        public object OldValue { get; private set; }
    }

    public delegate void MetadataPropertyChangedHandler(object sender, PropertyChangedArgs args);

    public interface IValueChangeNotifier
    {
        event MetadataPropertyChangedHandler MetadataPropertyChanged;
        bool NotifyEnabled { get; }
    }

    /// <summary>An object that belongs to an owner and raises the changes of its values.</summary>
    public class ValueChangeNotifier : IValueChangeNotifier, IOwnerAware
    {
        [NonSerialized]
        protected IOwnerAware owner;
        [NonSerialized]
        private string memberName;
        [NonSerialized]
        private MetadataPropertyChangedHandler metadataPropertyChanged;

        public event MetadataPropertyChangedHandler MetadataPropertyChanged
        {
            add { metadataPropertyChanged += value; }
            remove { metadataPropertyChanged -= value; }
        }

        public virtual bool NotifyEnabled
        {
            get
            {
                var parent = owner as IValueChangeNotifier;
                return parent == null || parent.NotifyEnabled;
            }
        }

        public IOwnerAware Owner { get { return owner; } set { owner = value; } }

        public string MemberName { get { return memberName; } set { memberName = value; } }

        public string ObjectPath
        {
            get
            {
                if (owner == null) return "/";
                var list = owner as IItemList;
                if (list != null) return list.ItemPath(this);
                return MetadataPath.Combine(owner.ObjectPath, memberName);
            }
        }

        protected void OnPropertyChanged(string propertyName, object oldValue, object newValue)
        {
            var handler = metadataPropertyChanged;
            if (handler != null) handler(this, new PropertyChangedArgs(propertyName, oldValue));
        }

        internal void ResetOwnership()
        {
            owner = null;
            memberName = null;
            metadataPropertyChanged = null;
        }
    }
}

namespace VALRELIO.Runtime.Metadata.Utils
{
    using VALRELIO.Runtime.Metadata.Model;

    public static class MetadataUtils
    {
        /// <summary>The nearest owner of the given object, walking up, that is a T.</summary>
        public static T GetParent<T>(object obj) where T : class
        {
            var aware = obj as IOwnerAware;
            var current = aware == null ? null : aware.Owner;
            while (current != null)
            {
                var parent = current as T;
                if (parent != null) return parent;
                current = current.Owner;
            }
            return null;
        }
    }
}
