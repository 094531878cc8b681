/*
 * Represents one reference, by full name, from a metadata object to another. Equality and hash
 * code depend only on that name, so list Contains checks elsewhere treat two references with the
 * same name as duplicates. A rename is first offered to the owning keyed list, when there is one,
 * so the list can accept or refuse the new key. Engine resolves to the engine that holds the
 * referenced object.
 */
using VALRELIO.Runtime.Metadata.Listener;
using VALRELIO.Runtime.Metadata.Utils;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Engine;
using VALRELIO.Runtime.Metadata.Engine.Serialization;
using VALRELIO.Studio.Metadata.Engine;

namespace VALRELIO.Studio.Metadata.References.Model
{
    [XStreamAlias("r")]
    public class Reference : ValueChangeNotifier, IReference
    {
        private string refName;

        public Reference()
        {
        }

        public Reference(string refMetadataName)
        {
            refName = refMetadataName;
        }

        public string RefMetadataName
        {
            get
            {
                return refName;
            }

            set
            {
                if (NotifyEnabled)
                {
                    string oldValue = refName;
                    // If the owner is a keyed list, it must accept the key change first. When
                    // ChangeItemKey returns false, the rename is dropped and no notification is
                    // raised.
                    IKeyedList kl = owner as IKeyedList;
                    if (kl != null)
                    {
                        if (!kl.ChangeItemKey(this, value))
                            return;
                    }
                    refName = value;
                    OnPropertyChanged("MetadataName", oldValue, value);
                }
                else
                    refName = value;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The exact type check means an instance of a subclass never equals a Reference, even
            // when the names match.
            if (obj.GetType() != this.GetType()) return false;
            return refName == ((Reference)obj).refName;
        }

        public override int GetHashCode()
        {
            // A null name hashes to 0, which agrees with Equals treating two null names as equal.
            if (refName == null)
                return 0;
            return refName.GetHashCode();
        }

        public IMetadataDesigntimeEngine Engine
        {
            get
            {
                IMetadataEngineAware parentEngineAware = MetadataUtils.GetParent<IMetadataEngineAware>(this);
                if (parentEngineAware == null) return null;
                IMetadataEngine engine = parentEngineAware.Engine;
                if (engine == null) return null;
                // If the parent's engine does not hold the referenced name, that engine itself is
                // returned, cast to design-time. Otherwise the referenced object's own engine is
                // returned, or null when that object is not engine-aware.
                if (!engine.HasObject(this.refName)) return engine as IMetadataDesigntimeEngine;
                IRootMetadataObject metadata = engine.TryGetObject(this.refName);
                if (metadata is IMetadataEngineAware)
                    return ((IMetadataEngineAware)metadata).Engine as IMetadataDesigntimeEngine;
                else return null;
            }
        }
    }
}
