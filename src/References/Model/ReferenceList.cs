/*
 * Keeps a notifying list of references keyed by the name of the metadata each reference points to,
 * serialized under the referenceList alias.
 */
using System.Collections.Generic;
using System.Linq;
using VALRELIO.Runtime.Metadata.Model;
using VALRELIO.Runtime.Metadata.Engine.Serialization;

namespace VALRELIO.Studio.Metadata.References.Model
{
    [XStreamAlias("referenceList")]
    public class ReferenceList<TValue> : NotifierList<string, TValue> ,IKeyedList where TValue : IReference
    {
        public ReferenceList(IOwnerAware owner, string memberName)
            : base(owner, memberName)
        {
        }

        #region IKeyedList 成员

        /// <summary>
        /// A null item yields a null key rather than throwing.
        /// </summary>
        protected override string GetKeyForItem(TValue item)
        {
            if (item != null)
            {
                return item.RefMetadataName;
            }

            return null;
        }

        #endregion

        /// <summary>
        /// Returns a new array on each call, so callers get a snapshot that later edits do not
        /// change.
        /// </summary>
        public string[] Keys
        {
            get { return Dictionary.Keys.ToArray(); }
        }

        bool IKeyedList.ChangeItemKey(object oldKey, object newKey)
        {
            return base.ChangeItemKey(oldKey, newKey);
        }
    }
}
