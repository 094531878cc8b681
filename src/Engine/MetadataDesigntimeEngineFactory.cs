/*
 * Factory whose three methods each return a new MetadataDesigntimeEngine, one per constructor, so
 * callers see only IMetadataDesigntimeEngine; nothing is cached, so every call yields an
 * independent engine with its own id.
 */
using System.Collections.Concurrent;
using VALRELIO.Runtime.Metadata.Engine.Storages;

namespace VALRELIO.Studio.Metadata.Engine
{
    public class MetadataDesigntimeEngineFactory
    {
        public static IMetadataDesigntimeEngine GetEngine(string rootPath, IEditableMetadataStorage metadataStorage)
        {            
            return new MetadataDesigntimeEngine(rootPath, metadataStorage);
        }

        public static IMetadataDesigntimeEngine GetEngine(string rootPath, string rootNamespace)
        {            
            return new MetadataDesigntimeEngine(rootPath, rootNamespace);
        }

        public static IMetadataDesigntimeEngine GetEngine()
        {
            return new MetadataDesigntimeEngine();
        }
    }
}
