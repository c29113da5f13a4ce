/*
 * Wraps a query hash byte array so that it can be sorted, compared for equality and used as a hash
 * key. Ordering, equality and hashing are all handed to Utilities.Compare, Utilities.IsEqual and
 * Utilities.GetHashCode on the stored array. The constructor keeps the caller's array by
 * reference, while CreateCopy gives the new instance a cloned array.
 */
using System;

namespace SqlWorkloadCollector
{
    internal class SqlQueryHash : IComparable<SqlQueryHash>
    {
        private byte[] mbQueryHash;

        public SqlQueryHash(byte[] bQueryHash)
        {
            // The array is stored by reference, so if the caller later changes its bytes, this
            // instance's equality and hash code change too.
            mbQueryHash = bQueryHash;
        }

        public byte[] Hash { get { return mbQueryHash; } }

        public int CompareTo(SqlQueryHash other)
        {
            // A null other sorts before any instance, so this instance compares as greater.
            if (other == null) return 1;

            return Utilities.Compare(mbQueryHash, other.Hash);
        }

        public override bool Equals(object obj)
        {
            //Check for null and compare run-time types.
            if (object.ReferenceEquals(this, obj))
                return true;

            if (obj == null)
                return false;

            SqlQueryHash oCompare = obj as SqlQueryHash;
            if (oCompare == null)
                return false;

            return Utilities.IsEqual(mbQueryHash, oCompare.Hash);
        }

        public bool Equals(SqlQueryHash other)
        {
			// Check if it's the same instance
			if (ReferenceEquals(this, other))
				return true;

            // Check for null
            if (other == null)
                return false;

			return Utilities.IsEqual(mbQueryHash, other.Hash);
		}

        public override int GetHashCode()
        {
            int iHashCode = 0;

            // A null hash gives a hash code of 0, and XOR with 0 leaves Utilities' value
            // unchanged.
            if (mbQueryHash != null)
                iHashCode = iHashCode ^ Utilities.GetHashCode(mbQueryHash);

            return iHashCode;
        }

        /// <summary>
        /// Both null checks cast to object, so they don't call this operator again and recurse.
        /// </summary>
        public static bool operator ==(SqlQueryHash a, SqlQueryHash b)
        {
            // same instances or both nulls
            if (object.ReferenceEquals(a, b))
                return true;

            // one is null, but not both
            if(((object)a == null) || ((object)b == null))
                return false;
            
            return Utilities.IsEqual(a.mbQueryHash, b.Hash);
        }

        public static bool operator !=(SqlQueryHash a, SqlQueryHash b)
        {
            return !(a == b);
        }

        public SqlQueryHash CreateCopy()
        {
            // Clone gives the copy its own byte array, so changes to one instance's bytes don't
            // reach the other; the hash must be non-null here.
            return new SqlQueryHash((byte[])mbQueryHash.Clone());
        }
    }
}
