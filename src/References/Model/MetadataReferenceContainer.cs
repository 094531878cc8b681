/*
 * Holds the list of references that one root metadata object, identified by its name and object
 * type, has to other metadata, and is serialized under the alias refContainer. The name and type
 * setters raise change notifications only while NotifyEnabled is true, and NotifyEnabled follows
 * the owning notifier when one exists. GetReference scans the list for a reference by name. Engine
 * is found by walking up to the nearest engine-aware parent. The id field is left out of
 * serialization, so a loaded container has a null id until something sets it.
 */
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Listener;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.References.Model
{
    [XStreamAlias("refContainer")]
    public class MetadataReferenceContainer : ValueChangeNotifier, IMetadataReferenceContainer
    {
        private string metadataName;
        private VALRELIO.Runtime.Metadata.Model.RootObjectType objectType;
        private ReferenceList<IReference> refes;

        [XStreamOmitField]
        private string id;
        private long metadataTimestamp;

        public MetadataReferenceContainer()
        {
            // The list is created once here and never replaced. References returns this same
            // instance, so callers add and remove items on it directly.
            this.refes = new ReferenceList<IReference>(this, "references");
        }

        /// <summary>
        /// When the owner is a notifier, this value comes from the owner, so turning notifications
        /// off on a parent also silences this container. With no such owner, notifications are on.
        /// </summary>
        public override bool NotifyEnabled
        {
            get
            {
                if (this.Owner != null && this.Owner is IValueChangeNotifier)
                {
                    return ((IValueChangeNotifier)this.Owner).NotifyEnabled;
                }
                return true;
            }
        }

        public long MetadataTimeStamp
        {
            get
            {
                return this.metadataTimestamp;
            }
            set
            {
                this.metadataTimestamp = value;
            }
        }

        public string Id
        {
            get
            {
                return this.id;
            }
            set
            {
                this.id = value;
            }
        }

        public string MetadataName
        {
            get
            {
                return this.metadataName;
            }
            set
            {
                // The old value is captured before assignment so that OnPropertyChanged receives
                // both the old and the new value. With notifications off, the field is set without
                // any event.
                if (NotifyEnabled)
                {
                    string oldValue = this.metadataName;
                    this.metadataName = value;
                    OnPropertyChanged("MetadataName", oldValue, value);
                }
                else
                    this.metadataName = value;
            }
        }

        public VALRELIO.Runtime.Metadata.Model.RootObjectType ObjectType
        {
            get
            {
                return this.objectType;
            }
            set
            {
                if (NotifyEnabled)
                {
                    VALRELIO.Runtime.Metadata.Model.RootObjectType oldValue = this.objectType;
                    this.objectType = value;
                    OnPropertyChanged("ObjectType", oldValue, value);
                }
                else
                    this.objectType = value;
            }
        }

        public IList<IReference> References
        {
            get
            {
                return this.refes;
            }
        }

        /// <summary>
        /// Linear scan using ordinal, case-sensitive string equality. It returns the first match,
        /// or null when nothing matches or the list is empty.
        /// </summary>
        public IReference GetReference(string refMetadataFullName)
        {
            foreach (IReference reference in this.refes)
            {
                if (reference.RefMetadataName == refMetadataFullName)
                {
                    return reference;
                }
            }
            return null;
        }

        public void ClearReference()
        {
            this.refes.Clear();
        }

        public IMetadataDesigntimeEngine Engine
        {
            get
            {
                // Returns null when no engine-aware parent exists, or when that parent's engine is
                // not a design-time engine.
                VALRELIO.Runtime.Metadata.Model.IMetadataEngineAware parentEngineAware = VALRELIO.Runtime.Metadata.Utils.MetadataUtils.GetParent<VALRELIO.Runtime.Metadata.Model.IMetadataEngineAware>(this);
                if (parentEngineAware == null) return null;
                return parentEngineAware.Engine as IMetadataDesigntimeEngine;
            }
        }
    }
}
