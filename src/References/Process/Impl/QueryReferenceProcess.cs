/*
 * Extends default reference handling for query metadata. The main entity name and each join's
 * entity name, including nested sub-joins, become references. When a referenced object's full name
 * changes, each EntityName equal to it, ignoring case, is rewritten to the new value. With justOne
 * set, the search stops at the first change. Metadata that is not a query gets the base results
 * unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Model.Query;
using VALRELIO.Studio.Metadata.References.Process.Change;

namespace VALRELIO.Studio.Metadata.References.Process.Impl
{
    class QueryReferenceProcess : DefaultReferenceProcess
    {
        protected override Model.IReference[] DoBuildReference(IRootMetadataObject metadata)
        {
            Model.IReference[] existRefs = base.DoBuildReference(metadata);

            IQueryEntityInfo queryInfo = metadata as IQueryEntityInfo;

            if (queryInfo == null) return existRefs;

            List<Model.IReference> newRefs = new List<Model.IReference>();
            newRefs.AddRange(existRefs);

            string entityName = queryInfo.EntityName;
            AddToReference(entityName, newRefs);
            // Joins are walked recursively, so names inside sub-joins at any depth are included.
            AddJoinEntityNameToReference(newRefs, queryInfo.Joins.ToArray());

            return newRefs.ToArray();
        }

        protected override IList<IMetadataChange> InnerCreateChanges(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue, bool justOne)
        {
            var changes = base.InnerCreateChanges(metadata, reference, refObjectPath, oldValue, newValue, justOne);
            var queryInfo = metadata as IQueryEntityInfo;
            // A base change already satisfies justOne, so the query's own entity names are not
            // examined.
            if (queryInfo == null || (justOne && changes.Count > 0))
            {
                return changes;
            }

            var allChanges = new List<IMetadataChange>();
            allChanges.AddRange(changes);

            if (string.Equals(FullNamePath, refObjectPath, StringComparison.OrdinalIgnoreCase))
            {
                // Only queries that point at the renamed object are changed; a rename of the query
                // itself adds nothing here.
                if (!string.Equals(metadata.FullName, reference.MetadataName, StringComparison.OrdinalIgnoreCase))
                {
                    // The main entity is addressed at the query root path /EntityName and
                    // described with the caller's oldValue.
                    var desc = new MetadataChangeDescription(queryInfo, "/EntityName", oldValue, newValue);

                    if (AddChange(desc, queryInfo, queryInfo.EntityName, reference.MetadataName, newValue, allChanges) && justOne)
                    {
                        return allChanges;
                    }

                    // The return value is ignored because nothing follows. With justOne set, a
                    // true result only cuts the join walk short.
                    AddJoins(queryInfo, reference.MetadataName, newValue, justOne, allChanges, queryInfo.Joins.ToArray());
                }

            }

            return allChanges;
        }
        /// <summary>
        /// Depth-first: each join is checked before its sub-joins. True comes back only after a
        /// change was added under justOne, and it unwinds every level of recursion.
        /// </summary>
        private bool AddJoins(IQueryEntityInfo query, string refFullName, object newValue, bool justOne, List<IMetadataChange> allChanges, IJoinInfo[] joins)
        {
            foreach (var join in joins)
            {
                // Join changes are described with refFullName as the old value, and each is
                // addressed by the join's own object path.
                var desc = new MetadataChangeDescription(query, MetadataPath.Combine(join.ObjectPath, "EntityName"), refFullName, newValue);
                if (AddChange(desc, join, join.EntityName, refFullName, newValue, allChanges) && justOne)
                {
                    return true;
                }
                if (AddJoins(query, refFullName, newValue, justOne, allChanges, join.SubJoins.ToArray()))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// When the current name equals the referenced name, ignoring case, it records a change
        /// that sets EntityName on obj to newValue and returns true.
        /// </summary>
        private bool AddChange(MetadataChangeDescription metadataDesc, object obj, string thisFullName, string refFullName, object newValue, IList<IMetadataChange> allChanges)
        {
            if (string.Equals(thisFullName, refFullName, StringComparison.OrdinalIgnoreCase))
            {
                ReflectPropertyChange change = new ReflectPropertyChange(metadataDesc, obj, "EntityName", newValue);
                allChanges.Add(change);
                return true;
            }
            return false;
        }

        private void AddJoinEntityNameToReference(List<Model.IReference> list, IJoinInfo[] joins)
        {
            if (joins == null) return;

            foreach (var join in joins)
            {
                AddToReference(join.EntityName, list);
                AddJoinEntityNameToReference(list, join.SubJoins.ToArray());
            }
        }

        private void AddToReference(string fullName, IList<Model.IReference> references)
        {
            // Empty or null names are skipped, and name-based Reference equality keeps each entity
            // name in the list only once.
            if (!string.IsNullOrEmpty(fullName))
            {
                Model.Reference newRef = new Model.Reference(fullName);
                if (!references.Contains(newRef))
                {
                    references.Add(newRef);
                }
            }
        }
    }
}
