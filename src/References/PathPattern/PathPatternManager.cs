/*
 * Builds, once per process in the static constructor, a lookup from each source object type to its
 * reference path patterns, read from an embedded XML resource whose name ends with
 * PathPatternMapping.xml. The XML nests object elements (attribute type), refMetadata elements
 * (attribute pathPattern) and refProperty elements (attributes srcPattern and refPattern). A
 * repeated type, or a repeated pathPattern under one type, merges into the same entry. Loading
 * errors are swallowed, which leaves whatever was added before the failure. GetRefPatterns returns
 * null for any type that has no entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using VALRELIO.Runtime.Metadata.Model;
namespace VALRELIO.Studio.Metadata.References.PathPattern
{
    /// <summary>
    /// 路径表达式管理器
    /// </summary>
    public class PathPatternManager
    {
        private static readonly IDictionary<RootObjectType, MetadataObjectRelation> _refMetadataRelations;
        static PathPatternManager()
        {
            _refMetadataRelations = new Dictionary<RootObjectType, MetadataObjectRelation>();
            // Any exception is swallowed so that loading can never fail the type initializer. The
            // dictionary may then be empty or only partly filled.
            try
            {
                LoadPathPattern();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the type has no mapping.
        /// </summary>
        public static MetadataObjectRelation GetRefPatterns(RootObjectType objectType)
        {
            if (!_refMetadataRelations.ContainsKey(objectType))
            {
                return null;
            }
            return _refMetadataRelations[objectType];
        }
        private static void LoadPathPattern()
        {
            var mappingDoc = LoadMappingDoc();
            // The root element is taken as the document's last child, which skips a leading XML
            // declaration or comment. If no resource was found, the document is empty and loading
            // stops here.
            var root = mappingDoc.LastChild;
            if (root == null) return;

            foreach (XmlNode objectNode in root.ChildNodes)
            {
                if (objectNode.Name != "object") continue;

                RootObjectType objectType;
                // A type value that does not parse as RootObjectType is skipped. A missing type
                // attribute throws, which ends loading for all remaining elements.
                if (!Enum.TryParse<RootObjectType>(objectNode.Attributes["type"].Value, out objectType))
                {
                    continue;
                }
                var refMetadataObject = GetMetadataObjectRelation(objectType);

                foreach (XmlNode refObjectNode in objectNode.ChildNodes)
                {
                    if (refObjectNode.Name != "refMetadata") continue;

                    var pathPattern = refObjectNode.Attributes["pathPattern"].Value;
                    // Refs sharing a pathPattern collect into one RefMetadataPattern, and their
                    // property pairs are appended in document order.
                    var refMetadata = GetRefMetadata(refMetadataObject, pathPattern);

                    foreach (XmlNode refPropNode in refObjectNode.ChildNodes)
                    {
                        if (refPropNode.Name != "refProperty") continue;

                        string srcPattern = refPropNode.Attributes["srcPattern"].Value;
                        string refPattern = refPropNode.Attributes["refPattern"].Value;

                        refMetadata.RefProperties.Add(new RefPropertyPattern(srcPattern, refPattern));
                    }
                }
            }
        }

        private static XmlDocument LoadMappingDoc()
        {
            XmlDocument mappingDoc = new XmlDocument();
            // Setting the resolver to null keeps external entities and DTDs from being resolved
            // while loading.
            mappingDoc.XmlResolver = null;
            Assembly asm = typeof(PathPatternManager).Assembly;
            var resNames = asm.GetManifestResourceNames();
            foreach (var resName in resNames)
            {
                // Only the first resource whose name ends with PathPatternMapping.xml is loaded;
                // the break ends the search.
                if (resName.EndsWith("PathPatternMapping.xml"))
                {
                    using (Stream xmlStream = asm.GetManifestResourceStream(resName))
                    {
                        StreamReader rdr = new StreamReader(xmlStream, Encoding.UTF8);
                        mappingDoc.Load(rdr);
                    }
                    break;
                }
            }
            return mappingDoc;
        }

        /// <summary>
        /// Get-or-create by path pattern, so several refMetadata elements with the same pattern
        /// share one entry.
        /// </summary>
        private static RefMetadataPattern GetRefMetadata(MetadataObjectRelation metadataRelation, string pathPattern)
        {
            RefMetadataPattern refMetadata;
            if (!metadataRelation.RefMetadatas.ContainsKey(pathPattern))
            {
                refMetadata = new RefMetadataPattern(pathPattern);
                metadataRelation.RefMetadatas.Add(pathPattern, refMetadata);
            }
            else
            {
                refMetadata = metadataRelation.RefMetadatas[pathPattern];
            }
            return refMetadata;
        }

        /// <summary>
        /// Get-or-create by source type, storing new entries in the shared static dictionary.
        /// </summary>
        private static MetadataObjectRelation GetMetadataObjectRelation(RootObjectType srcType)
        {
            MetadataObjectRelation metadataRelation;

            if (!_refMetadataRelations.ContainsKey(srcType))
            {
                metadataRelation = new MetadataObjectRelation(srcType);
                _refMetadataRelations.Add(srcType, metadataRelation);
            }
            else
            {
                metadataRelation = _refMetadataRelations[srcType];
            }
            return metadataRelation;
        }
    }
}
