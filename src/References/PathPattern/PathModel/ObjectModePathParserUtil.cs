/*
 * Resolves slash-separated property path patterns against an object graph by reflection, and
 * compares concrete object paths with such patterns. Parse walks a pattern one segment at a time
 * and replaces every unit reached so far with the units the next segment leads to. CreatePathUnit
 * handles each segment according to whether the property value is an extension-data list, a
 * metadata list, a plain IList or a single value. A bracket after a segment name picks one element
 * by name, key or index; an empty bracket, or none, keeps the whole list. IsMatch and
 * IsPrefixMatch compare paths segment by segment using the same bracket convention, and
 * IsPrefixMatch also returns the unmatched tail of the pattern so it can be passed back to Parse.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALRELIO.Studio.Metadata.References.PathPattern.PathModel {
    public class ObjectModePathParserUtil {
        /// <summary>
        /// Succeeds when each segment of objectPath matches the pattern segment at the same
        /// position, and returns the leftover pattern segments, joined with MetadataPath.Combine,
        /// in suffixPattern. For example, "/Columns[Id]" against "/Columns[]/DataType" matches
        /// because the empty bracket accepts any key, and it leaves DataType as the suffix. On
        /// failure, suffixPattern holds the whole pattern.
        /// </summary>
        public static bool IsPrefixMatch(string objectPath, string pathPattern, out string suffixPattern) {
            if (String.Equals(objectPath,pathPattern,StringComparison.OrdinalIgnoreCase)) {
                suffixPattern = "";
                return true;
            }

            suffixPattern = pathPattern;
            string[] paths = objectPath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string[] patterns = pathPattern.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            if (paths.Length>patterns.Length) {
                return false;
            }

            for (int i = 0; i < paths.Length; i++) {
                if (!Match(paths[i], patterns[i])) {
                    return false;
                }
            }

            suffixPattern = "";
            for (int i = paths.Length; i < patterns.Length; i++) {
                suffixPattern = VALRELIO.Runtime.Metadata.Model.MetadataPath.Combine(suffixPattern, patterns[i]);
            }
            
            return true;
        }

	    /// <summary>
	    /// Unlike IsPrefixMatch, this needs the same number of segments on both sides. Segments
	    /// that differ still match when both have a '[', their names before it are equal ignoring
	    /// case, and the pattern key (between its first '[' and first ']') is empty or equal to the
	    /// path key. So pattern "/Columns[]/Name" matches "/Columns[Id]/Name", but "/Columns[Id]"
	    /// and "/Columns" never match.
	    /// </summary>
	    public static bool IsMatch(String pathPattern, string objectPath) {
            if (String.Equals(pathPattern,objectPath,StringComparison.OrdinalIgnoreCase)) {
                return true;
            }

            if (String.IsNullOrEmpty(objectPath) || String.IsNullOrEmpty(pathPattern)) {
                return false;
            }

            // Empty segments are kept, so "a//b" has three segments, and its empty middle segment
            // matches only an empty pattern segment.
            var paths = objectPath.Trim(new char[] { '/' }).Split(new char[] { '/' });
			var patterns = pathPattern.Trim(new char[] { '/' }).Split(new char[] { '/' });
            if (paths.Length != patterns.Length) {
                return false;
            }

            for (int i = 0; i < paths.Length; i++) {
                var path = paths[i];
                var pattern = patterns[i];

                if (String.Equals(path, pattern, StringComparison.OrdinalIgnoreCase)) {
                    continue;
                }

                var pathNameIndex = path.IndexOf('[');
                if (pathNameIndex == -1) return false;

                var patternNameIndex = pattern.IndexOf('[');
                if (patternNameIndex == -1) return false;

                if (!String.Equals(path.Remove(pathNameIndex), pattern.Remove(patternNameIndex), StringComparison.OrdinalIgnoreCase)) return false;

                var lastBracketIndex = pattern.IndexOf(']');
                // A pattern segment with no ']', or with ']' before '[', gives a negative
                // difference here and fails.
                if (lastBracketIndex - patternNameIndex < 0) return false;

                var patternKey = pattern.Substring(patternNameIndex, lastBracketIndex - patternNameIndex).Trim(new char[] { '[', ']' });
                if (!String.IsNullOrEmpty(patternKey)) {
                    var pathBracketIndex = path.IndexOf(']');
                    if (pathBracketIndex < pathNameIndex) return false;
                    var pathKey = path.Substring(pathNameIndex, pathBracketIndex - pathNameIndex).Trim(new char[] { '[', ']' });
                    // Keys are compared with ordinal, case-sensitive inequality, unlike the names,
                    // which are compared ignoring case.
                    if (patternKey != pathKey) return false;
                }
            }

            return true;
	    }

        /// <summary>
        /// Compares one path segment with one pattern segment. Apart from plain equality ignoring
        /// case, both need a '[' at the same index, equal names before it ignoring case, and a ']'
        /// somewhere. Each key runs from '[' to the end with quotes, brackets and spaces trimmed,
        /// and keys are compared ignoring case, so Items["A"] matches Items[a]. An empty pattern
        /// key matches any key.
        /// </summary>
        static bool Match(string pathUnit, string patternUnit) {
            if (String.Equals(pathUnit, patternUnit, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            
            var pathNameIndex = pathUnit.IndexOf('[');            
            var patternNameIndex = patternUnit.IndexOf('[');
            if (pathNameIndex != patternNameIndex || pathNameIndex==-1) {
                return false;
            }

            if (!String.Equals(pathUnit.Remove(pathNameIndex), patternUnit.Remove(patternNameIndex), StringComparison.OrdinalIgnoreCase)) {
                return false;
            }

            var lastBracketIndex = pathUnit.LastIndexOf(']');
            var patternLastBracketIndex = patternUnit.LastIndexOf(']');
            if (lastBracketIndex==-1 || patternLastBracketIndex==-1) {
                return false;
            }

            var pathKey = pathUnit.Substring(pathNameIndex).Trim(new char[]{'"','[',']',' '});
            var patternKey = patternUnit.Substring(pathNameIndex).Trim(new char[] { '"', '[', ']', ' ' });
            if (String.IsNullOrEmpty(patternKey)) {
                return true;
            }

            if (String.Equals(pathKey, patternKey, StringComparison.OrdinalIgnoreCase)) {
                return true;
            }
            
            return false;
        }
        
		/// <summary>
		/// Returns every unit the pattern reaches from parent, or from metadata when parent is
		/// null. With no parent, a leading slash roots the walk in a new unit that wraps metadata
		/// with an empty member name; without the slash, the first segment is read directly from
		/// metadata and has no parent unit. Units whose member is missing or whose key finds no
		/// element drop out. An empty pattern returns the parent alone (the new root for "/"), or
		/// an empty array when there is no parent.
		/// </summary>
		public static PathUnitBase []Parse(PathUnitBase parent,object metadata, string objectPathPattern) {
            objectPathPattern = objectPathPattern.Trim();
            if (parent == null && objectPathPattern.StartsWith("/")) {
                parent = new NormalObjectPathUnit(null, metadata, String.Empty);
            }

            var list = new List<string>();
            var relPaths = objectPathPattern.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            Array.ForEach(relPaths, relSeg => list.Add(relSeg));

            var result = new List<PathUnitBase>();
            if (parent == null) {
                if (list.Count > 0) {
                    result.AddRange(CreatePathUnit(parent, metadata, list[0]));
                    list.RemoveAt(0);
                }
            } else {
                result.Add(parent);
            }

            while (list.Count > 0) {
                var lastResult = result.ToArray();
                result.Clear();
                foreach (var last in lastResult) {
                    var items = CreatePathUnit(last, last.Model,  list[0]);
                    result.AddRange(items);
                }

                list.RemoveAt(0);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Resolves one segment against one unit. If the unit is marked IsCollection, or there is
        /// no unit and the object is enumerable, each element is wrapped in its own unit with an
        /// empty member name and the segment is resolved on every element. Otherwise the segment is
        /// resolved on the unit itself. The reflection lookup uses only the text before '[', while
        /// the full segment is passed on for key selection; null results are dropped.
        /// </summary>
        static PathUnitBase[] CreatePathUnit(PathUnitBase parent, object parentObject, string propertyNamePattern) {
            IList<PathUnitBase> parents=new List<PathUnitBase>();
            if ((parent!=null && parent.IsCollection) ||(parent==null && parentObject is System.Collections.IEnumerable)) {
                var ps = (System.Collections.IEnumerable)parentObject;
                foreach (var item in ps) {
                    parents.Add(new NormalObjectPathUnit(parent, item, String.Empty));    
                }
            }else if (parent!=null) {
                parents.Add(parent);
            }

            string propName = propertyNamePattern;
            var leftArrayIndex = propertyNamePattern.IndexOf('[');
            if (leftArrayIndex >= 0) {
                propName = propertyNamePattern.Substring(0, leftArrayIndex);
            }
            
            IList<PathUnitBase> items=new List<PathUnitBase>();
            if (parents.Count == 0 && parent == null) {
                var lastUnit = CreatePathUnit(null, parentObject, propertyNamePattern, propName, leftArrayIndex);
                if (lastUnit != null) {
                    items.Add(lastUnit);
                }
            }else {
                foreach (var subParent in parents) {
                    var lastUnit = CreatePathUnit(subParent, subParent.Model, propertyNamePattern, propName, leftArrayIndex);
                    if (lastUnit != null) {
                        items.Add(lastUnit);
                    }
                }
            }

            return items.ToArray();
        }

        /// <summary>
        /// Reads the member named relPropName, first by its exact name and then ignoring case, and
        /// wraps its value in a unit. The type checks run in this order, so a value implementing
        /// several of these interfaces takes the first branch that matches. A non-list value is
        /// wrapped only when the segment has no bracket, even if that value is null. A bracketed
        /// segment on a non-list value, a missing member or a null model gives null.
        /// </summary>
        static PathUnitBase CreatePathUnit(PathUnitBase parent, object parentModel, string propertyNamePattern, string relPropName, int leftArrayIndex) {
            PathUnitBase lastUnit=null;
            if (parentModel != null && ReflectHelper.HasProperty(parentModel, relPropName)) {
                var prop = ReflectHelper.GetPropertyValue(parentModel, relPropName);
                if (prop is VALRELIO.Runtime.Metadata.Model.IExtendDataList) {
                    lastUnit = CreatePathUnit(propertyNamePattern, parent, (VALRELIO.Runtime.Metadata.Model.IExtendDataList)prop);
                }else if (prop is VALRELIO.Runtime.Metadata.Model.IMetadataList) {
                    lastUnit = CreatePathUnit(propertyNamePattern, parent, (VALRELIO.Runtime.Metadata.Model.IMetadataList)prop);
                } else if (prop is System.Collections.IList) {
                    lastUnit = CreatePathUnit(propertyNamePattern, parent, (System.Collections.IList)prop);
                }else if (leftArrayIndex == -1) {
                    lastUnit = new NormalObjectPathUnit(parent, prop, propertyNamePattern);
                }
            }
            return lastUnit;
        }

        /// <summary>
        /// Without a key (including an empty bracket), the list unit itself is returned. With a
        /// key, the first element whose Name equals the key ignoring case is returned as a unit
        /// under the list unit, so Columns["Id"] and Columns[id] select the same element. If no
        /// element matches, the result is null.
        /// </summary>
        static PathUnitBase CreatePathUnit(string propertyName, PathUnitBase item, VALRELIO.Runtime.Metadata.Model.IMetadataList list) {
            var metadataListName = propertyName;
            var leftArrayIndex = propertyName.IndexOf('[');
            var rightArrayIndex = propertyName.IndexOf(']');
            string elementKey = null;
            if (leftArrayIndex != -1) {
                metadataListName = propertyName.Remove(leftArrayIndex);                
                elementKey = propertyName.Substring(leftArrayIndex).Trim(new char[] { ' ', '[', ']', '"' });
            }
            var listPathUnit = new MetadataListPathUnit(item, list, metadataListName);
            if (!String.IsNullOrEmpty(elementKey)) {
                foreach (VALRELIO.Runtime.Metadata.Model.IMetadataObject metadata in list) {
                    if (String.Equals(metadata.Name, elementKey, StringComparison.OrdinalIgnoreCase)) {
                        return new NormalObjectPathUnit(listPathUnit, metadata, String.Empty);                            
                    }
                }

                return null;
            }
            return listPathUnit;
        }

        /// <summary>
        /// The key is read as a zero-based index with Convert.ToInt32, so a non-numeric key throws
        /// FormatException. For a three-element list, Items[2] returns the last element, while
        /// Items[3] or Items[-1] returns null.
        /// </summary>
        static PathUnitBase CreatePathUnit(string propertyName, PathUnitBase parent, System.Collections.IList listModel) {
            var metadataListName = propertyName;
            var leftArrayIndex = propertyName.IndexOf('[');
            string elementKey = null;
            if (leftArrayIndex != -1) {
                metadataListName = propertyName.Remove(leftArrayIndex);
                elementKey = propertyName.Substring(leftArrayIndex).Trim(new char[] { ' ', '[', ']', '"' });
            }
            var listPathUnit = new NokeyListPathUnit(parent, listModel, metadataListName);
            if (!String.IsNullOrEmpty(elementKey)) {
                int index = System.Convert.ToInt32(elementKey);
                if (index > -1 && index<listModel.Count) {
                    return new NormalObjectPathUnit(listPathUnit, listModel[index], String.Empty);
                }else {
                    return null;
                }
            }
            return listPathUnit;
        }

        /// <summary>
        /// Works like the metadata-list overload, but selects the first item whose Key equals the
        /// bracket key ignoring case, and returns null when no item does.
        /// </summary>
        static PathUnitBase CreatePathUnit(string propertyName, PathUnitBase parentUnit, VALRELIO.Runtime.Metadata.Model.IExtendDataList extList) {
            var extDataListName = propertyName;
            var leftArrayIndex = propertyName.IndexOf('[');            
            string elementKey = null;
            if (leftArrayIndex != -1) {
                extDataListName = propertyName.Remove(leftArrayIndex);                
                elementKey = propertyName.Substring(leftArrayIndex).Trim(new char[] { ' ', '[', ']', '"' });
            }
            PathUnitBase extData = new ExtDataPathUnit(parentUnit, extList, extDataListName);
            if (!String.IsNullOrEmpty(elementKey)) {
                foreach(VALRELIO.Runtime.Metadata.Model.IExtendDataItem item in extList) {
                    if (String.Equals(item.Key, elementKey, StringComparison.OrdinalIgnoreCase)) {
                        return new NormalObjectPathUnit(extData, item, String.Empty);
                    }
                }

                return null;
            }
            return extData;
        }
	}
}
