/*
 * Maps a root object type to the reference process that handles references inside objects of that
 * type. Page, Query and Table get dedicated processes, registered once in the static constructor.
 * Any other type receives the shared default process, and all callers share these same instances.
 */
using System.Collections.Generic;
using VALRELIO.Studio.Metadata.References.Process;
using VALRELIO.Studio.Metadata.References.Process.Impl;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References.Manager
{
    public class ReferenceFactory
    {
        private static IDictionary<RootObjectType, IReferenceProcess> _referenceProcess = new Dictionary<RootObjectType, IReferenceProcess>();

        private static IReferenceProcess _defaultProcess = new DefaultReferenceProcess();


        static ReferenceFactory()
        {
            _referenceProcess.Add(RootObjectType.Page, new PageReferenceProcess());
            _referenceProcess.Add(RootObjectType.Query, new QueryReferenceProcess());
            _referenceProcess.Add(RootObjectType.Table, new TableReferenceProcess());
        }

        public static IReferenceProcess GetReferenceProcess(RootObjectType rootType)
        {
            IReferenceProcess process;

            if (!_referenceProcess.TryGetValue(rootType , out process))
            {
                return _defaultProcess;
            }

            return process;
        }
    }
}
