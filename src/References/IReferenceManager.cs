/*
 * Tracks references between metadata objects for one design-time engine. It checks all references,
 * optionally forced, and searches which objects a named metadata object influences. It links other
 * reference managers by string key in two keyed sets: influences and referenced managers.
 */
using VALRELIO.Runtime.Metadata.Engine.Storages;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.Engine;
using VALRELIO.Studio.Metadata.References.Command;
using VALRELIO.Studio.Metadata.References.Model;
using VALRELIO.Studio.Metadata.References.Process;
using System;

namespace VALRELIO.Studio.Metadata.References
{
    public interface IReferenceManager
    {
        void CheckAllReferences(bool force = false);

        RootMetadataWrapper[] SearchInflucences(String metadataName);
        void AddInflucence(string key, IReferenceManager refManager);
        void RemoveInflucence(string key);
        void AddRefereceManager(string key, IReferenceManager refManager);
        void RemoveRefereceManager(string key);
        IMetadataDesigntimeEngine Engine { get; }
     
    }
}
