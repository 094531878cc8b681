/*
 * For data table metadata, adds a reference to the table itself. When that table's own full name
 * changes, it also emits a change that sets DbTableName to the last segment of the new name. Other
 * renames return only the base changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Studio.Metadata.References.Process.Change;
using System.Diagnostics;

namespace VALRELIO.Studio.Metadata.References.Process.Impl
{
    class TableReferenceProcess : DefaultReferenceProcess
    {
        private const string Prop_DbTableName = "DbTableName";

        protected override Model.IReference[] DoBuildReference(IRootMetadataObject metadata)
        {
            Model.IReference[] existRefs = base.DoBuildReference(metadata);

            var newRefs = new List<Model.IReference>();
            newRefs.AddRange(existRefs);

            // The table refers to itself, so a rename of the table shows up in its own reference
            // search.
            if (metadata.ObjectType == RootObjectType.DataTableMetadata)
            {
                Model.IReference tableReference = new Model.Reference(metadata.FullName);
                if (!newRefs.Contains(tableReference))
                {
                    newRefs.Add(tableReference);
                }
            }
            return newRefs.ToArray();
        }

        protected override IList<IMetadataChange> InnerCreateChanges(IRootMetadataObject metadata, RootMetadataWrapper reference, string refObjectPath, object oldValue, object newValue, bool justOne)
        {
            var changes = base.InnerCreateChanges(metadata, reference, refObjectPath, oldValue, newValue, justOne);
            // All three must hold: the new value is non-null, the changed path is the full name
            // path, and the renamed object is this metadata.
            if (newValue != null && string.Equals(refObjectPath, FullNamePath, StringComparison.OrdinalIgnoreCase) && string.Equals(metadata.FullName, reference.MetadataName, StringComparison.OrdinalIgnoreCase))
            {
                string newFn = newValue as string, oldFn = oldValue as string;
                // The table name is the part after the last dot. Sales.Order gives index 5 and
                // yields Order; a name with no dot gives index -1, so the whole string is kept.
                string newTableName = newFn.Substring(newFn.LastIndexOf('.') + 1),
                    oldTableName = oldFn.Substring(oldFn.LastIndexOf('.') + 1);
                // This comparison is ordinal. Moving a table to another namespace without changing
                // its last segment, such as A.Order to B.Order, produces no DbTableName change.
                if (!string.Equals(oldTableName, newTableName))
                {
                    string dbTableNamePath = MetadataPath.Combine(metadata.ObjectPath, Prop_DbTableName);
                    IMetadataChange tableChange = new ReflectPropertyChange(new MetadataChangeDescription(metadata, dbTableNamePath, oldTableName, newTableName),
                        metadata, Prop_DbTableName, newTableName);

                    changes.Add(tableChange);
                }
            }

            return changes;
        }
    }
}
