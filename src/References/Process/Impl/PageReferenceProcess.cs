/*
 * Extends the default reference handling for page metadata. It collects the full type names of
 * complex data types used in the page's data context, and it produces rewrites of those names when
 * a referenced object's full name changes. Both walks go through data items, their sub-items and
 * the data items of their fields. Each walk shares one visited set, so every item is handled once
 * even if the graph loops back. Enum type names carry a '#' suffix, which is removed for matching
 * and kept when rewriting. Metadata that is not a page gets the base results unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.UI;
using VALRELIO.Studio.Metadata.References.Process.Change;

namespace VALRELIO.Studio.Metadata.References.Process.Impl
{
    class PageReferenceProcess : DefaultReferenceProcess
    {
        protected override Model.IReference[] DoBuildReference(IRootMetadataObject metadata)
        {
            // The base references come first, and page-specific ones are appended after them.
            Model.IReference[] existRefs = base.DoBuildReference(metadata);

            IPageInfo pageInfo = metadata as IPageInfo;

            if (pageInfo == null) return existRefs;

            List<Model.IReference> newRefs = new List<Model.IReference>();
            newRefs.AddRange(existRefs);

            IDataItem[] dataItems = pageInfo.DataContext.ToArray();
            AddDataContextReference(newRefs, dataItems);

            return newRefs.ToArray();
        }

        protected override IList<IMetadataChange> InnerCreateChanges(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue, bool justOne)
        {
            var changes = base.InnerCreateChanges(metadata, reference, refObjectPath, oldValue, newValue, justOne);
            var pageInfo = metadata as IPageInfo;
            // With justOne set, any base change already answers the question, so the data context
            // is not scanned.
            if (pageInfo == null || (justOne && changes.Count > 0))
            {
                return changes;
            }

            var allChanges = new List<IMetadataChange>();
            allChanges.AddRange(changes);

            // Data types are rewritten only for renames of the full name path, only when both
            // values are strings, and only when the page is not itself the renamed object.
            if (string.Equals(FullNamePath, refObjectPath, StringComparison.OrdinalIgnoreCase))
            {
                if ((oldValue is string) && (newValue is string))
                    if (!string.Equals(metadata.FullName, reference.MetadataName, StringComparison.OrdinalIgnoreCase))
                    {
                        IDataItem[] dataItems = pageInfo.DataContext.ToArray();
                        AddDataContextChange(pageInfo, oldValue as string, newValue as string, dataItems, allChanges, justOne);
                    }
            }
            return allChanges;
        }

        /// <summary>
        /// Returns true as soon as a change is added while justOne is set, and that true is passed
        /// up through every recursion level to stop the whole walk. Otherwise it collects every
        /// match and returns false.
        /// </summary>
        private bool AddDataContextChange(IPageInfo pageInfo, string oldValue, string newValue, IDataItem[] items, IList<IMetadataChange> allChanges, bool justOne, HashSet<IDataItem> visited = null)
        {
            if (visited == null) visited = new HashSet<IDataItem>();
            foreach (IDataItem di in items)
            {
                // Already-visited items are skipped, which prevents endless recursion when items
                // refer back to each other.
                if (!visited.Add(di)) continue;
                if (AddChange(pageInfo, di.DataType, oldValue, newValue, allChanges) && justOne)
                {
                    return true;
                }
                //subItems
                if (di.Items != null && AddDataContextChange(pageInfo, oldValue, newValue, di.Items.ToArray(), allChanges, justOne, visited))
                {
                    return true;
                }

                IDataFieldInfo[] fields = di.Fields.ToArray();

                foreach (IDataFieldInfo field in fields)
                {
                    if (AddChange(pageInfo, field.DataType, oldValue, newValue, allChanges) && justOne)
                    {
                        return true;
                    }
                    IDataItem fieldItem = field.DataItem;
                    // A field's data item is followed only if it is not in the current batch,
                    // because the loop reaches batch items anyway. The visited set catches every
                    // other repeat.
                    if (fieldItem != null && !items.Contains(fieldItem) && AddDataContextChange(pageInfo, oldValue, newValue, new IDataItem[] { fieldItem }, allChanges, justOne, visited))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Matching ignores case. For an enum type named A.B#Color, with oldValue A.B and newValue
        /// A.C, the '#' sits at index 3. The comparison uses A.B, and the new value becomes
        /// A.C#Color.
        /// </summary>
        private bool AddChange(IPageInfo pageInfo, DataType dt, string oldValue, object newValue, IList<IMetadataChange> allChanges)
        {
            if (IsComplexType(dt))
            {
                string dtFullName = dt.FullTypeName;
                if (!string.IsNullOrEmpty(dtFullName))
                {
                    if (dt.BasicType == BasicDataType.EnumType)
                    {
                        int index = dtFullName.IndexOf('#');
                        if (index != -1)
                        {
                            dtFullName = dtFullName.Remove(index);
                            newValue = (newValue as string) + dt.FullTypeName.Substring(index);
                        }
                    }
                    if (string.Equals(dtFullName, oldValue, StringComparison.OrdinalIgnoreCase))
                    {
                        // The change sets the data type's FullTypeName, addressed under the data
                        // type's own object path, and is described against the page.
                        string dtPath = MetadataPath.Combine(dt.ObjectPath, "FullTypeName");
                        var desc = new MetadataChangeDescription(pageInfo, dtPath, oldValue, newValue);
                        var change = new ReflectPropertyChange(desc, dt, "FullTypeName", newValue);
                        allChanges.Add(change);
                        return true;
                    }

                }
            }
            return false;
        }

        /// <summary>
        /// Uses the same traversal as AddDataContextChange but has no early exit, so it gathers
        /// references from every reachable item and field.
        /// </summary>
        private void AddDataContextReference(List<Model.IReference> list, IDataItem[] items, HashSet<IDataItem> visited = null)
        {
            if (items == null) return;
            if (visited == null) visited = new HashSet<IDataItem>();
            foreach (IDataItem di in items)
            {
                if (!visited.Add(di)) continue;
                AddDataTypeToReference(di.DataType, list);
                //subItems
                if (di.Items != null)
                {
                    AddDataContextReference(list, di.Items.ToArray(), visited);
                }

                IDataFieldInfo[] fields = di.Fields.ToArray();

                foreach (IDataFieldInfo field in fields)
                {
                    AddDataTypeToReference(field.DataType, list);

                    IDataItem fieldItem = field.DataItem;
                    if (fieldItem != null && !items.Contains(fieldItem))
                    {
                        AddDataContextReference(list, new IDataItem[] { fieldItem }, visited);
                    }
                }
            }
        }


        private void AddDataTypeToReference(DataType dt, IList<Model.IReference> references)
        {
            if (IsComplexType(dt))
            {
                string dtFullName = dt.FullTypeName;
                if (!string.IsNullOrEmpty(dtFullName))
                {
                    if (dt.BasicType == BasicDataType.EnumType)
                    {
                        int index = dtFullName.IndexOf('#');
                        if (index != -1)
                        {
                            dtFullName = dtFullName.Remove(index);
                        }
                    }

                    // Reference equality goes by name, so Contains prevents duplicates. Because
                    // the enum suffix has been removed, the reference points at the object that
                    // owns the enum.
                    Model.Reference newRef = new Model.Reference(dtFullName);
                    if (!references.Contains(newRef))
                    {
                        references.Add(newRef);
                    }
                }
            }
        }


        /// <summary>
        /// Returns false for null. Returns true for any basic type that _BasicTypeCode.IsSimpleType
        /// rejects, and also for EnumType, MetadataType and OtherType. All remaining simple types
        /// return false.
        /// </summary>
        private static bool IsComplexType(DataType dt)
        {
            if (dt == null) return false;

            if (!_BasicTypeCode.IsSimpleType(dt.BasicType) || dt.BasicType == BasicDataType.EnumType || dt.BasicType == BasicDataType.MetadataType)
            {
                return true;
            }

            if (dt.BasicType == BasicDataType.OtherType)
            {
                return true;
            }

            return false;
        }
    }
}
