/*
 * Finds which other metadata a root metadata object refers to, and builds the edits needed when a
 * referenced object changes. Both tasks start from the patterns PathPatternManager returns for the
 * object's type. Each pattern key is resolved with ObjectModePathParserUtil.Parse, and every unit
 * whose model is a non-empty string is read as the name of a referenced metadata. A change at
 * /FullName is treated as a rename and rewrites matching names; a change at any other path is
 * traced through the pattern's property rules to the values taken from the referenced object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.References.Model;
using VALRELIO.Studio.Metadata.References.PathPattern;
using VALRELIO.Studio.Metadata.References.PathPattern.PathModel;
using VALRELIO.Studio.Metadata.References.Process.Change;

namespace VALRELIO.Studio.Metadata.References.Process.Impl {
    public class DefaultReferenceProcess : IReferenceProcess {
        protected static readonly IReference[] EmptyReferences = new IReference[0];

        /// <summary>
        /// The changed path that marks a rename; it is compared ignoring case.
        /// </summary>
        protected const string FullNamePath = "/FullName";

        public IReference[] BuildReferences(IRootMetadataObject metadata) {
            return DoBuildReference(metadata);
        }

        /// <summary>
        /// Searches for changes in single-result mode and only reports whether any exist; the
        /// changes it builds are discarded without being executed.
        /// </summary>
        public virtual bool HasInfluence(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue) {
            var changes = InnerCreateChanges(metadata, reference, refObjectPath, oldValue, newValue, true);
            return changes != null && changes.Count > 0;
        }

        public IMetadataChange CreateChange(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue) {
            return DoCreateChange(metadata, reference, refObjectPath, oldValue, newValue);
        }

        protected virtual IReference[] DoBuildReference(IRootMetadataObject metadata) {
            var references = new HashSet<IReference>();
            var pattern = PathPatternManager.GetRefPatterns(metadata.ObjectType);
            if (pattern == null) return EmptyReferences;
            var pathPatterns = pattern.RefMetadatas.Keys.ToArray();
            foreach (var pathPattern in pathPatterns) {
                var pathForRefMetadatas = ObjectModePathParserUtil.Parse(null, metadata, pathPattern);
                foreach (var unit in pathForRefMetadatas) {
                    var refMetadataName = unit.Model as string;
                    if (String.IsNullOrEmpty(refMetadataName)) continue;

                    // Under a DataType whose basic type is Metadata, the text from '#' onward is
                    // dropped, so "A.B#c" is recorded as a reference to "A.B".
                    if (unit.Parent != null && (unit.Parent.Model is DataType) && ((DataType)unit.Parent.Model).BasicType== BasicDataType.Metadata) {
                        if (refMetadataName.IndexOf('#') != -1) {
                            refMetadataName = refMetadataName.Remove(refMetadataName.IndexOf('#'));
                        }
                    }

                    var reference = new Reference(refMetadataName);
                    // Duplicates are detected through Reference equality, so a name reached by
                    // several patterns is listed once.
                    if (references.Contains(reference)) continue;
                    references.Add(reference);
                }
            }

            return references.ToArray();
        }

        /// <summary>
        /// If the object type has no patterns, this returns an empty composite, and executing it
        /// does nothing.
        /// </summary>
        protected virtual IMetadataChange DoCreateChange(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue) {
            var result = InnerCreateChanges(metadata, reference, refObjectPath, oldValue, newValue, false);
            return new CompsiteChange(result.ToArray());
        }

        /// <summary>
        /// Visits each pattern key together with its RefMetadataPattern and picks the rename path
        /// or the property path based on refObjectPath. With justOne set, it returns after the
        /// first pattern that yields a change.
        /// </summary>
        protected virtual IList<IMetadataChange> InnerCreateChanges(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue, bool justOne) {
            var relation = PathPatternManager.GetRefPatterns(metadata.ObjectType);
			var changes = new List<IMetadataChange>();
            if (relation == null) return changes;
            foreach (var sPath in relation.RefMetadatas) {
                var refObjPath = sPath.Key;
                var refMetadataPattern = sPath.Value;

                var pathForRefMetadatas = ObjectModePathParserUtil.Parse(null, metadata, refObjPath);
                IList<IMetadataChange> tempChanges = null;
                if (String.Equals(refObjectPath, FullNamePath, StringComparison.OrdinalIgnoreCase)) {
                    tempChanges = CreateChangeForFullName(metadata, reference.MetadataName, oldValue as string, newValue as string, pathForRefMetadatas, justOne);
                }else {
                    tempChanges = CreateChangeForProperty(metadata, reference, refMetadataPattern, refObjectPath, oldValue, newValue, pathForRefMetadatas, justOne);                
                }

                changes.AddRange(tempChanges);

                if (justOne && changes.Count > 0) {
                    return changes;
                }                
            }

            return changes;
        }

        /// <summary>
        /// For each resolved unit that names the referenced metadata, and each property rule whose
        /// RefPropPattern matches the changed path, it climbs from the unit through its parents
        /// until an ancestor's ObjectPath is a prefix match for SrcPropPattern. The rest of the
        /// pattern is then parsed from that ancestor, and each value found that equals oldValue
        /// gets a change to newValue. Only the nearest matching ancestor is used, and refObjs stops
        /// the climb if a path repeats.
        /// </summary>
        IList<IMetadataChange> CreateChangeForProperty(IRootMetadataObject metadata, RootMetadataWrapper reference, RefMetadataPattern refMetadataPattern, string refObjectPath, object oldValue, object newValue, PathUnitBase[] pathForRefMetadatas, bool justOne) {
            IList<IMetadataChange> changes = new List<IMetadataChange>();
            IList<string> refObjs = new List<string>();
            foreach (var sameReferenceObjectPath in pathForRefMetadatas) {
                /*找到每一个相同的引用对象*/
                var sameReferenceObject = sameReferenceObjectPath;
                if (!String.Equals(sameReferenceObject.Model as string, reference.MetadataName, StringComparison.OrdinalIgnoreCase)) continue;

                /*找到每一个引用的属性信息*/
                foreach (var refPropPattern in refMetadataPattern.RefProperties) {
                    if (!ObjectModePathParserUtil.IsMatch(refPropPattern.RefPropPattern, refObjectPath)) continue;

                    /*找到Set位置，应用变动*/
                    refObjs.Clear();
                    sameReferenceObject = sameReferenceObjectPath;
                    var srcObjPath = refPropPattern.SrcPropPattern;
                    var refPath = sameReferenceObject.ObjectPath;
                    while (sameReferenceObject != null && !refObjs.Contains(refPath)) {
                        refObjs.Add(refPath);

                        /*检测是否包含源属性*/
                        string suffix;
                        // If a unit's ObjectPath is /A[x]/B, its parent's is /A[x], and
                        // SrcPropPattern is /A[]/C, the unit itself fails because B does not match
                        // C, while the parent matches and leaves C to be parsed from there.
                        if (ObjectModePathParserUtil.IsPrefixMatch(refPath, srcObjPath, out suffix)) {
                            /*找到匹配的属性值*/
                            var matchPathInfos = ObjectModePathParserUtil.Parse(sameReferenceObject, sameReferenceObject.Model, suffix);
                            foreach (var matchPathInfo in matchPathInfos) {
                                if (!Object.Equals(matchPathInfo.Model, oldValue)) continue;
                                // The description records the source pattern, not the resolved
                                // path. The change writes the member that produced the matched
                                // value, on that unit's parent model.
                                changes.Add(new ReflectPropertyChange(new MetadataChangeDescription(metadata, srcObjPath, oldValue, newValue), matchPathInfo.Parent.Model, matchPathInfo.MemberName, newValue));

                                if (justOne) {
                                    return changes;
                                }
                            }
                            break;
                        }

                        sameReferenceObject = sameReferenceObject.Parent;
                        refPath = sameReferenceObject != null ? sameReferenceObject.ObjectPath : null;
                    }
                }
            }
            return changes;
        }

        /// <summary>
        /// Rewrites every reference string equal to the old full name, ignoring case, to the new
        /// full name. A '#' suffix under a Metadata DataType is kept: with old name A.B and new
        /// name X.Y, "A.B#c" becomes "X.Y#c". When the metadata being scanned is the renamed object
        /// itself, its own /FullName value is skipped.
        /// </summary>
        IList<IMetadataChange> CreateChangeForFullName(IRootMetadataObject metadata, string referenceFullName, string oldRefMetadataFullName, string newRefMetadataFullName, PathUnitBase[] pathForRefMetadatas, bool justOne) {
            IList<IMetadataChange> changes = new List<IMetadataChange>();
            foreach (var pathForRefMetadata in pathForRefMetadatas) {
                var refMetadataName = pathForRefMetadata.Model as string;
                if (String.IsNullOrEmpty(refMetadataName)) continue;

                bool hasSuffix = false;
                if (!String.IsNullOrEmpty(refMetadataName) && pathForRefMetadata.Parent != null && (pathForRefMetadata.Parent.Model is DataType) && ((DataType)pathForRefMetadata.Parent.Model).BasicType == BasicDataType.Metadata) {
                    var suffixIndex = refMetadataName.IndexOf('#');
                    if (suffixIndex != -1) {
                        refMetadataName = refMetadataName.Remove(suffixIndex);
                        hasSuffix = true;
                    }
                }

                if (!String.Equals(refMetadataName, oldRefMetadataFullName, StringComparison.OrdinalIgnoreCase)) continue;
                if (String.Equals(metadata.FullName, referenceFullName, StringComparison.OrdinalIgnoreCase) && String.Equals(pathForRefMetadata.ObjectPath, FullNamePath, StringComparison.OrdinalIgnoreCase)) continue;
                var newValue = newRefMetadataFullName;
                if (hasSuffix) {
                    newValue = newRefMetadataFullName + ((string)pathForRefMetadata.Model).Substring(refMetadataName.Length);
                }
                changes.Add(new ReflectPropertyChange(new MetadataChangeDescription(metadata, pathForRefMetadata.ObjectPath, oldRefMetadataFullName, newValue), pathForRefMetadata.Parent.Model, pathForRefMetadata.MemberName, newValue));
                if (justOne) {
                    return changes;
                }
            }
            return changes;
        }
    }
}
