/*
 * Computes textual object paths for nodes in a metadata object graph. Each unit wraps a model
 * object, the member name by which its parent reaches it, and a link to that parent. A unit's
 * ObjectPath is not stored but asked of its parent, so the path is rebuilt from the root down on
 * every access. The root unit's path is "/", and each concrete subclass decides how its children
 * are addressed: by key, by name, by index or by member name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References.PathPattern.PathModel
{
    public abstract class PathUnitBase
    {
        private object _model;
        private string _memberName;

        private bool _isCollection;

        private PathUnitBase _parent;

        protected PathUnitBase(PathUnitBase parent, object model, string memberName)
        {
            this.Parent = parent;
            this.Model = model;
            this.MemberName = memberName;
            this.IsCollection = false;
        }

        public object Model
        {
            get { return _model; }
            private set { _model = value; }
        }

        public string MemberName
        {
            get { return _memberName; }
            private set { _memberName = value; }
        }

        public string ObjectPath
        {
            get
            {
                if (this.Parent != null)
                {
                    return this.Parent.CalcChildObjectPath(this);
                }
                else
                {
                    return "/";
                }
            }
        }

        public PathUnitBase Parent
        {
            get { return _parent; }
            private set { _parent = value; }
        }

        public virtual bool IsCollection
        {
            get { return _isCollection; }
            protected set { _isCollection = value; }
        }

        protected abstract string CalcChildObjectPath(PathUnitBase pathUnit);
    }

    class ExtDataPathUnit : PathUnitBase
    {
        public ExtDataPathUnit(PathUnitBase parent, IExtendDataList model, string memberName)
            : base(parent, model, memberName)
        {
            this.IsCollection = true;
        }

        protected override string CalcChildObjectPath(PathUnitBase pathUnit)
        {
            // Items are located in the list by Equals and addressed by their Key, so an item keyed
            // a under parent path P gives P["a"]. A model that is not an item, or one not found in
            // the list, throws.
            if (!(pathUnit.Model is IExtendDataItem))
            {
                throw new ArgumentException("PathUnit must be a IExtendDataItem.");
            }

            IExtendDataList itms = (IExtendDataList)this.Model;
            foreach (IExtendDataItem itm in (IEnumerable)itms)
            {
                if (object.Equals(itm, pathUnit.Model))
                {
                    return this.ObjectPath + "[\"" + itm.Key + "\"]";
                }
            }

            throw new ArgumentException("PathUnit must be a ExtDataPathUnit's child property. ");
        }
    }

    class MetadataListPathUnit : PathUnitBase
    {
        public MetadataListPathUnit(PathUnitBase parent, IMetadataList model, string propertyName)
            : base(parent, model, propertyName)
        {
            this.IsCollection = true;
        }

        protected override string CalcChildObjectPath(PathUnitBase pathUnit)
        {
           // Unlike the keyed list, this unit does not check membership: any metadata object is
           // addressed by its Name, so a child named Id under P yields P["Id"].
           IMetadataObject itm = pathUnit.Model as IMetadataObject;
           if (itm == null)
           {
                throw new ArgumentException("PathUnit must be a IMetadataObject.");
           }

			string name = itm.Name;
			return this.ObjectPath + "[\"" + name + "\"]";
        }
    }

    class NokeyListPathUnit : PathUnitBase
    {
        public NokeyListPathUnit(PathUnitBase parent, IList model ,string memberName)
            : base(parent, model , memberName)
        {
            this.IsCollection = true;
        }

        protected override string CalcChildObjectPath(PathUnitBase pathUnit)
        {
            IList itms = (IList)this.Model;

            // The first item equal to the child's model supplies the index, so with duplicates the
            // earlier position is used; a match at index 2, for example, yields P[2].
            for (int i = 0; i < itms.Count; i++)
            {
                object itm = itms[i];
                if (object.Equals(itm, pathUnit.Model))
                {
                    return this.ObjectPath + "[" + i + "]";
                }
            }

            throw new ArgumentException("PathUnit must be a NokeyListPathUnit's child property. ");
        }
    }

    class NormalObjectPathUnit : PathUnitBase
    {
        public NormalObjectPathUnit(PathUnitBase parent, object model, string memberName)
            : base(parent, model, memberName)
        {
        }

        protected override string CalcChildObjectPath(PathUnitBase pathUnit)
        {
            // Only plain object units use the child's member name, while list units ignore it, so
            // a collection's own member name enters the path through its parent's Combine call.
            string memberName = pathUnit.MemberName;

            return MetadataPath.Combine(this.ObjectPath, memberName);
        }
    }
}
