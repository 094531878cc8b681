/*
 * Acts as a do-nothing reference manager: it checks nothing, registers nothing and finds no
 * influences. A refactor command built on it therefore produces an empty composite change, and the
 * manager only exposes the engine it was given.
 */
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References.Process;

namespace VALRELIO.Studio.Metadata.References
{
    class NullReferenceManager : IReferenceManager
    {
        private IMetadataDesigntimeEngine _engine;

        private Dictionary<string, IReferenceManager> _innerManagers = new Dictionary<string, IReferenceManager>();

        public NullReferenceManager(IMetadataDesigntimeEngine engine)
        {
            _engine = engine;
        }

        public void CheckAllReferences(bool force = false)
        {
        }


        /// <summary>
        /// Registration is ignored, so the inner manager table stays empty: GetInnerManager returns
        /// null for every key, and InflucenceManagers returns an empty array.
        /// </summary>
        public void AddInflucence(string key, IReferenceManager refManager)
        {
            
        }

        public void RemoveInflucence(string key)
        {
            if (_innerManagers.ContainsKey(key))
            {
                _innerManagers.Remove(key);
            }
        }

        public IReferenceManager GetInnerManager(string key)
        {
            IReferenceManager innerManager;
            _innerManagers.TryGetValue(key, out innerManager);
            return innerManager;
        }

        public IReferenceManager[] InflucenceManagers
        {
            get { return _innerManagers.Values.ToArray(); }
        }

        public void AddRefereceManager(string key, IReferenceManager refManager)
        {
        }

        public void RemoveRefereceManager(string key)
        {
        }

        public IMetadataDesigntimeEngine Engine
        {
            get { return _engine; }
        }

        /// <summary>
        /// 获取元数据影响的所有元数据，主要用于找到页面上的表达式
        /// </summary>
        /// <param name="metadataName"></param>
        /// <returns></returns>
        public RootMetadataWrapper[] SearchInflucences(string metadataName)
        {
            // Returns a new empty array on every call, whatever the name, so callers can iterate
            // the result without a null check.
            return new RootMetadataWrapper[0];
        }
    }
}
