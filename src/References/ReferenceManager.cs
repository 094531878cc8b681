/*
 * Finds the metadata objects that refer to a given name, using reference nodes cached in a storage
 * object plus any registered influence managers. It also refreshes references across itself and
 * the managers it knows about. Two keyed registries hold other managers: reference managers take
 * part only in CheckAllReferences, while influence managers are both refreshed and searched.
 * Registering under an existing key replaces the earlier manager, and removing a key that is not
 * present does nothing.
 */
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References.Model;
using VALRELIO.Studio.Metadata.References.Storage;

namespace VALRELIO.Studio.Metadata.References
{
    internal class ReferenceManager : IReferenceManager
    {
        private IMetadataDesigntimeEngine _engine;
        private IRefNodeStorage _refStorage;

        private Dictionary<string, IReferenceManager> _influenceManagers = new Dictionary<string, IReferenceManager>();
        private Dictionary<string, IReferenceManager> _referenceManagers = new Dictionary<string, IReferenceManager>();

        public ReferenceManager(IMetadataDesigntimeEngine engine, IRefNodeStorage refStorage)
        {
            _engine = engine;
            _refStorage = refStorage;
        }

        public IMetadataDesigntimeEngine Engine { get { return _engine; } }

        public void CheckAllReferences(bool force = false)
        {
            List<IReferenceManager> refManagers = new List<IReferenceManager>();
            refManagers.Add(this);
            refManagers.AddRange(_referenceManagers.Values);
            refManagers.AddRange(_influenceManagers.Values);

            foreach (IReferenceManager refManager in refManagers)
            {
                // Any ReferenceManager, this one included, has its storage checked directly
                // instead of through CheckAllReferences. That way the walk does not descend into
                // that manager's own registries.
                if (refManager is ReferenceManager)
                {
                    ((ReferenceManager)refManager)._refStorage.CheckAllReferences(force);
                }
                else
                {
                    refManager.CheckAllReferences(force);
                }
            }
        }

        public RootMetadataWrapper[] SearchInflucences(string metadataName)
        {
            List<RootMetadataWrapper> influences = new List<RootMetadataWrapper>();

            //search references from data cached in storage
            var refNodes = _refStorage.RefNodes;
            IReference reference;
            foreach (var refNode in refNodes)
            {
                reference = refNode.GetReference(metadataName);
                if (reference != null)
                {
                    // The wrapper gets the engine resolved from the matching reference, which may
                    // differ from this manager's engine, together with the referring node's name
                    // and type.
                    influences.Add(new RootMetadataWrapper(reference.Engine, refNode.MetadataName, refNode.ObjectType));
                }
            }

            //search references in influcence managers
            foreach (var refManager in _influenceManagers.Values)
            {
                // Results from influence managers are appended without removing duplicates, so a
                // referrer found along several paths appears more than once.
                influences.AddRange(refManager.SearchInflucences(metadataName));
            }

            return influences.ToArray();
        }

        public void AddInflucence(string key, IReferenceManager refManager)
        {
            // The indexer assignment replaces any manager already registered under this key.
            _influenceManagers[key] = refManager;
        }

        public void RemoveInflucence(string key)
        {
            _influenceManagers.Remove(key);
        }

        public void AddRefereceManager(string key, IReferenceManager refManager)
        {
            _referenceManagers[key] = refManager;
        }

        public void RemoveRefereceManager(string key)
        {
            _referenceManagers.Remove(key);
        }
    }
}
