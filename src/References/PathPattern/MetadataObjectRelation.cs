/*
 * Models reference patterns as data. For one root object type it holds a table of
 * referenced-metadata patterns keyed case-insensitively, and each pattern holds the pairs of
 * source and referenced property patterns that link them. These classes only hold and compare the
 * strings; nothing here matches a pattern against a path.
 */
using System;
using System.Collections.Generic;
using VALRELIO.Runtime.Metadata.Model;

namespace VALRELIO.Studio.Metadata.References.PathPattern
{
    public class MetadataObjectRelation
    {
        private RootObjectType _rootType;
        private IDictionary<string, RefMetadataPattern> _refMetadatas;

        public MetadataObjectRelation(RootObjectType objType)
        {
            RootType = objType;
            // Keys that differ only in letter case collide, so adding "A" and then "a" throws on
            // the second Add, and lookups ignore case.
            RefMetadatas = new Dictionary<string, RefMetadataPattern>(StringComparer.OrdinalIgnoreCase);
        }

        public RootObjectType RootType
        {
            get { return _rootType; }
            set { _rootType = value; }
        }

        public IDictionary<string, RefMetadataPattern> RefMetadatas
        {
            get { return _refMetadatas; }
            private set { _refMetadatas = value; }
        }
    }

    public class RefMetadataPattern
    {
        private string _refMetadataPattern;
        private IList<RefPropertyPattern> _refPropertyPatterns;

        public RefMetadataPattern(string refMetadataPattern)
        {
            RefPattern = refMetadataPattern;
            RefProperties = new List<RefPropertyPattern>();
        }

        public string RefPattern
        {
            get { return _refMetadataPattern; }
            private set { _refMetadataPattern = value; }
        }

        public IList<RefPropertyPattern> RefProperties
        {
            get { return _refPropertyPatterns; }
            private set { _refPropertyPatterns = value; }
        }

        public override string ToString()
        {
            // A null pattern prints as an empty string, so display code never receives null.
            return (this.RefPattern == null ? string.Empty : this.RefPattern);
        }
    }

    public class RefPropertyPattern
    {
        private string _srcPropPattern;
        private string _refPropPattern;

        public RefPropertyPattern()
        {
        }

        public RefPropertyPattern(string srcPropPattern, string destPropPattern)
        {
            SrcPropPattern = srcPropPattern;
            RefPropPattern = destPropPattern;
        }

        public string SrcPropPattern
        {
            get { return _srcPropPattern; }
            set { _srcPropPattern = value; }
        }

        public string RefPropPattern
        {
            get { return _refPropPattern; }
            set { _refPropPattern = value; }
        }

        /// <summary>
        /// Uses a 31-multiplier combined hash. With both strings null the result is 31 * (31 * 1 +
        /// 0) + 0 = 961; otherwise it is 961 + 31 * h(src) + h(ref), wrapping on overflow under
        /// C#'s default unchecked arithmetic.
        /// </summary>
        public override int GetHashCode()
        {
            int result = 1;

            result = 31 * result + ((SrcPropPattern == null) ? 0 : SrcPropPattern.GetHashCode());
            result = 31 * result + ((RefPropPattern == null) ? 0 : RefPropPattern.GetHashCode());

            return result;
        }

        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            // The exact runtime type is required, so a subclass instance never equals a base
            // instance even with equal strings. The strings compare ordinally and
            // case-sensitively, matching the hash.
            if (obj.GetType() != this.GetType()) return false;

            return ((RefPropertyPattern)obj).SrcPropPattern == this.SrcPropPattern &&
                ((RefPropertyPattern)obj).RefPropPattern == this.RefPropPattern;
        }

        public override string ToString()
        {
            // A null side prints as empty text; for example, a null source with target b gives "
            // <=> b".
            return this.SrcPropPattern + " <=> " + this.RefPropPattern;
        }
    }
}
