using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SqlWorkloadCollector
{
    /// <summary>
    /// Counts for one collection, compared with the collection before it. A null count makes the
    /// matching percentage null rather than 0.
    /// </summary>
    internal class SqlQueryStatDeltaSummary
    {


        // For a plan handle / statement start & end offset combination
        public int? PreviousCount { get; set; }   // count in previous collection.  NULL if this is the first time the plan was seen.
        public int? CurrentCount { get; set; }    // count in current collection.  NULL if deleted from sys.dm_exec_query_stats.
        public int? NewCount { get; set; }        // count in current collection but not in previous collection.
        public int? ResetCount { get; set; }      // count in the previous collection but not in any following collection.
        public long? ExistingCount { get; set; }   // count in both the collection and any previous collections.
        public int? DeleteCount { get; set; }     // count in previous collection but not present now.

        // These two represent plans we see in the current collection but didn't store in our database because they
        // exceed statement or batch text length limits.  They can be grouped by how many collections later they
        // were found in sys.dm_exec_query_stats.  Notice that if we see them again more than once, they would
        // still count as consecutive collections if other SQL handles were never seen in sys.dm_exec_query_stats
        // between skipped appearances of this SQL handle.
        public Dictionary<int, int> SkippedAndFoundAgainBreakdown { get; set; }   // collections later found again along with occurrence counts
        public int? SkippedAndDiscardedCount { get; set; }   // Number of plans we only saw once (current, but not recorded) which then disappeared.

        public SqlQueryStatDeltaSummary()
        {
            SkippedAndFoundAgainBreakdown = new Dictionary<int, int>();
        }

        /// <summary>
        /// This is the sum of occurrence counts over all gap sizes, so {1: 4, 3: 2} gives 6. The
        /// empty breakdown set by the constructor gives 0; only a breakdown set to null gives null.
        /// </summary>
        public int? SkippedAndFoundAgainCount
        {
            get
            {
                if (SkippedAndFoundAgainBreakdown == null)
                    return null;
                else
                    return SkippedAndFoundAgainBreakdown.Values.Sum();
            }
        }

        /// <summary>
        /// New plans are measured against CurrentCount; the three below use PreviousCount. The
        /// ratio is truncated, then clamped to 0..100: 3 new of 8 current gives 37.5, shown as 37,
        /// and 12 of 8 gives 100. It is null when a count is missing or CurrentCount is 0, so it
        /// never divides by zero.
        /// </summary>
        public int? NewPercentage { get { return CurrentCount != null && CurrentCount != 0 && NewCount != null ? Math.Min(100, Math.Max(0, (int)(NewCount.Value / (double)CurrentCount.Value * 100.0))) : (int?)null; } }
        public int? ResetPercentage { get { return PreviousCount != null && PreviousCount != 0 && ResetCount != null ? Math.Min(100, Math.Max(0, (int)(ResetCount.Value / (double)PreviousCount.Value * 100.0))) : (int?)null; } }
        public int? ExistingPercentage { get { return PreviousCount != null && PreviousCount != 0 && ExistingCount != null ? Math.Min(100, Math.Max(0, (int)(ExistingCount.Value / (double)PreviousCount.Value * 100.0))) : (int?)null; } }
        public int? DeletePercentage { get { return PreviousCount != null && PreviousCount != 0 && DeleteCount != null ? Math.Min(100, Math.Max(0, (int)(DeleteCount.Value / (double)PreviousCount.Value * 100.0))) : (int?)null; } }

        /// <summary>
        /// Missing counts print "(null)", but missing percentages print nothing after the "=".
        /// </summary>
        public override string ToString()
        {
            StringBuilder oSb = new StringBuilder();

            oSb.AppendLine("Current plan count = " + (CurrentCount != null ? CurrentCount.ToString() : "(null)"));
            oSb.AppendLine("Previous plan count = " + (PreviousCount != null ? PreviousCount.ToString() : "(null)"));
            oSb.AppendLine("");
            oSb.AppendLine("New plans = " + (NewCount != null ? NewCount.ToString() : "(null)"));
            oSb.AppendLine("Reset plans = " + (ResetCount != null ? ResetCount.ToString() : "(null)"));
            oSb.AppendLine("Existing plans = " + (ExistingCount != null ? ExistingCount.ToString() : "(null)"));
            oSb.AppendLine("Deleted plans = " + (DeleteCount != null ? DeleteCount.ToString() : "(null)"));

            oSb.AppendLine("Skipped plans found again = " + (SkippedAndFoundAgainCount != null ? SkippedAndFoundAgainCount.ToString() : "(null)"));
            oSb.AppendLine("Skipped plans discarded = " + (SkippedAndDiscardedCount != null ? SkippedAndDiscardedCount.ToString() : "(null)"));

            oSb.AppendLine("");

            oSb.AppendLine("New plan % = " + (NewPercentage != null ? NewPercentage.ToString() : ""));
            oSb.AppendLine("Reset plan % = " + (ResetPercentage != null ? ResetPercentage.ToString() : ""));
            oSb.AppendLine("Existing plan % = " + (ExistingPercentage != null ? ExistingPercentage.ToString() : ""));
            oSb.AppendLine("Delete plan % = " + (DeletePercentage != null ? DeletePercentage.ToString() : ""));


            // The per-gap section appears only when at least one skipped plan was found again.
            // Keys are sorted ascending so the report does not depend on insertion order.
            if (SkippedAndFoundAgainCount != null && SkippedAndFoundAgainBreakdown != null && SkippedAndFoundAgainCount > 0)
            {
                oSb.AppendLine("");
                oSb.AppendLine("Skipped plans found again:");
                foreach (int iSkippedCollection in SkippedAndFoundAgainBreakdown.Keys.OrderBy(i => i).ToList())
                {
                    // The singular is used only for a gap of one: "Skipped 1 collection = 4",
                    // "Skipped 3 collections = 2".
                    oSb.AppendLine("  Skipped " + iSkippedCollection + " collection" + (iSkippedCollection == 1 ? "" : "s") + " = " + SkippedAndFoundAgainBreakdown[iSkippedCollection]);
                }
            }

            return oSb.ToString();
        }
    }

    // We store long repeating sets of characters once, and just assign a token address in its place.
    internal class StringDictionary
    {
        /// <summary>
        /// Index 0 always reads back as the empty string without a lookup, and Add never returns 0
        /// because numbering starts at 1. Any other index that Add did not hand out throws
        /// ApplicationException instead of returning null.
        /// </summary>
        public string this[int iIndex]
        {
            get
            {
                if (iIndex == 0)
                {
                    return string.Empty;
                }
                else
                {
                    string s;
                    if (!msStrings.TryGetValue(iIndex, out s))
                    {
                        throw new ApplicationException("StringDictionary: Index " + iIndex.ToString() + " does not exist in dictionary.");
                    }

                    return s;
                }
            }
        }

        // Find index for string
        public int? Find(string sString)
        {
            int iIndex;
            // This only looks up a string. Unlike Add, it neither stores the string nor counts a
            // reuse. An unknown string gives null, and a null string throws because Dictionary
            // keys cannot be null.
            if (miIndexes.TryGetValue(sString, out iIndex))
            {
                return iIndex;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// A string already stored returns its existing index and counts as one reuse. New strings
        /// get the next number in first-seen order, so adding "a", "b", "a" yields 1, 2, 1 with a
        /// reuse count of 1.
        /// </summary>
        public int Add(string sString)
        {
            int iIndex;
            if (miIndexes.TryGetValue(sString, out iIndex))
            {
                miReuseCount++;
                return iIndex;
            }
            else
            {
                iIndex = miNextIndex;
                miNextIndex++;

                // Both maps are updated together so each index has exactly one string and each
                // string one index. If only one map changed, the indexer and Find would disagree.
                msStrings.Add(iIndex, sString);

                miIndexes.Add(sString, iIndex);

                return iIndex;
            }
        }

        public override string ToString()
        {
            // Each distinct string is counted once, so this is the stored size, not the length of
            // all text passed to Add.
            int iTotalLength = msStrings.Values.Select(s => s.Length).Sum();

            return "StringDictionary: String Count = " + msStrings.Count.ToString() + ", Reuse Count = " + miReuseCount.ToString() + ", Total Characters = " + iTotalLength.ToString();
        }

        private Dictionary<int, string> msStrings = new Dictionary<int, string>();
        private Dictionary<string, int> miIndexes = new Dictionary<string, int>();
        private int miNextIndex = 1;
        private int miReuseCount = 0;
    }

    // We could store query handles and plan handles directly as
    // byte arrays, but they are blocks of bytes and
    // don't have the same ==, !=, and .Equals(other) semantics 
    // that we want for them.  This gives us equality semantics
    // and some additional methods that make for more
    // readable code.
    internal class SqlHandle : IComparable<SqlHandle>
    {
        /// <summary>
        /// The array is kept by reference, not copied. If its bytes change after this handle is
        /// used as a dictionary key, the hash and equality change and the entry is lost. CreateCopy
        /// gives an independent handle.
        /// </summary>
        public SqlHandle(byte[] bSqlHandle)
        {
            mbSqlHandle = bSqlHandle;
        }

        public byte[] Handle
        {
            get
            {
                return mbSqlHandle;
            }
        }

        #region Comparison and Hash

        public int CompareTo(SqlHandle other)
        {
            if (other == null)
                return 1;

            return Utilities.Compare(mbSqlHandle, other.Handle);
        }

        public override bool Equals(object obj)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, obj))
                return true;

            // If it's null or not comparable, it is not equal.
            if (obj == null)
                return false;

            SqlHandle l = obj as SqlHandle;
            if (l == null)
                return false;

            // Check values
            return Utilities.IsEqual(mbSqlHandle, l.Handle);
        }

        public bool Equals(SqlHandle other)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, other))
                return true;

            // If it's null or not comparable, it is not equal.
            if (other == null)
                return false;

            // Check values
            return Utilities.IsEqual(mbSqlHandle, other.Handle);
        }

        /// <summary>
        /// This must agree with Equals: arrays that Utilities.IsEqual treats as equal have to hash
        /// alike. A null array hashes to 0.
        /// </summary>
        public override int GetHashCode()
        {
            int h = 0;

            if (mbSqlHandle != null)
                h ^= Utilities.GetHashCode(mbSqlHandle);

            return h;
        }

        /// <summary>
        /// Nulls are tested with ReferenceEquals and object casts, because comparing with == here
        /// would call this operator again and recurse.
        /// </summary>
        public static bool operator ==(SqlHandle a, SqlHandle b)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(a, b))
                return true;

            // If either one is null, it is false (we already know they're not both null, because not referencing same object).
            if ((object)a == null || (object)b == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(a.Handle, b.Handle);
        }

        public static bool operator !=(SqlHandle a, SqlHandle b)
        {
            return !(a == b);
        }
        #endregion

        public SqlHandle CreateCopy()
        {
            // Clone copies the bytes, so the copy stays equal even if this array changes later. A
            // handle holding a null array throws here.
            return new SqlHandle((byte[])mbSqlHandle.Clone());
        }

        private byte[] mbSqlHandle;
    }

    /// <summary>
    /// One statement within a batch, identified by the SQL handle plus its start and end offsets.
    /// Statements of the same batch differ only by offsets.
    /// </summary>
    internal class SqlQueryIdentifier : IComparable<SqlQueryIdentifier>
    {
        public SqlQueryIdentifier(byte[] bSqlHandle, int iStatementStartOffset, int iStatementEndOffset)
        {
            mbSqlHandle = bSqlHandle;
            miStatementStartOffset = iStatementStartOffset;
            miStatementEndOffset = iStatementEndOffset;
        }

        public byte[] SqlHandle
        {
            get
            {
                return mbSqlHandle;
            }
        }

        public int StatementStartOffset
        {
            get
            {
                return miStatementStartOffset;
            }
        }

        public int StatementEndOffset
        {
            get
            {
                return miStatementEndOffset;
            }
        }

        #region Comparison and Hash

        /// <summary>
        /// Orders by handle bytes, then start offset, then end offset; these are the same fields
        /// Equals compares.
        /// </summary>
        public int CompareTo(SqlQueryIdentifier other)
        {
            if (other == null)
                return 1;

            int iComparison = Utilities.Compare(mbSqlHandle, other.SqlHandle);
            if (iComparison != 0)
                return iComparison;

            iComparison = miStatementStartOffset.CompareTo(other.StatementStartOffset);
            if (iComparison != 0)
                return iComparison;

            iComparison = miStatementEndOffset.CompareTo(other.StatementEndOffset);
            return iComparison;
        }

        public override bool Equals(object obj)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, obj))
                return true;

            // If it's null or not comparable, it is not equal.
            if (obj == null)
                return false;

            SqlQueryIdentifier l = obj as SqlQueryIdentifier;
            if (l == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(mbSqlHandle, l.SqlHandle) && miStatementStartOffset == l.StatementStartOffset && miStatementEndOffset == l.StatementEndOffset;
        }

        public bool Equals(SqlQueryIdentifier other)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, other))
                return true;

            // If it's null or not comparable, it is not equal.
            if (other == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(mbSqlHandle, other.SqlHandle) && miStatementStartOffset == other.StatementStartOffset && miStatementEndOffset == other.StatementEndOffset;
        }

        public override int GetHashCode()
        {
            int h = 0;

            if (mbSqlHandle != null)
                h ^= Utilities.GetHashCode(mbSqlHandle);
            // With XOR, swapped offsets hash alike, so (0, 40) and (40, 0) collide. Equals still
            // tells them apart.
            h ^= miStatementStartOffset.GetHashCode();
            h ^= miStatementEndOffset.GetHashCode();

            return h;
        }

        public static bool operator ==(SqlQueryIdentifier a, SqlQueryIdentifier b)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(a, b))
                return true;

            // If either one is null, it is false (we already know they're not both null, because not referencing same object).
            if ((object)a == null || (object)b == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(a.SqlHandle, b.SqlHandle) && a.StatementStartOffset == b.StatementStartOffset && a.StatementEndOffset == b.StatementEndOffset;
        }

        public static bool operator !=(SqlQueryIdentifier a, SqlQueryIdentifier b)
        {
            return !(a == b);
        }
        #endregion

        public SqlQueryIdentifier CreateCopy()
        {
            return new SqlQueryIdentifier((byte[])mbSqlHandle.Clone(), miStatementStartOffset, miStatementEndOffset);
        }

        private byte[] mbSqlHandle;
        private int miStatementStartOffset;
        private int miStatementEndOffset;
    }

    /// <summary>
    /// The same plan handle with a different generation number is a different key.
    /// </summary>
    internal class SqlPlanIdentifier : IComparable<SqlPlanIdentifier>
    {
        public SqlPlanIdentifier(byte[] bPlanHandle, long iPlanGenerationNum)
        {
            mbPlanHandle = bPlanHandle;
            miPlanGenerationNum = iPlanGenerationNum;
        }

        public byte[] PlanHandle
        {
            get
            {
                return mbPlanHandle;
            }
        }

        public long PlanGenerationNum
        {
            get
            {
                return miPlanGenerationNum;
            }
        }

        #region Comparison and Hash

        public int CompareTo(SqlPlanIdentifier other)
        {
            if (other == null)
                return 1;

            int iComparison = Utilities.Compare(mbPlanHandle, other.PlanHandle);
            if (iComparison != 0)
                return iComparison;

            iComparison = miPlanGenerationNum.CompareTo(other.PlanGenerationNum);
            return iComparison;
        }

        public override bool Equals(object obj)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, obj))
                return true;

            // If it's null or not comparable, it is not equal.
            if (obj == null)
                return false;

            SqlPlanIdentifier l = obj as SqlPlanIdentifier;
            if (l == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(mbPlanHandle, l.PlanHandle) && miPlanGenerationNum == l.PlanGenerationNum;
        }

        public bool Equals(SqlPlanIdentifier other)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, other))
                return true;

            // If it's null or not comparable, it is not equal.
            if (other == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(mbPlanHandle, other.PlanHandle) && miPlanGenerationNum == other.PlanGenerationNum;
        }

        public override int GetHashCode()
        {
            int h = 0;

            if (mbPlanHandle != null)
                h ^= Utilities.GetHashCode(mbPlanHandle);
            h ^= miPlanGenerationNum.GetHashCode();

            return h;
        }

        public static bool operator ==(SqlPlanIdentifier a, SqlPlanIdentifier b)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(a, b))
                return true;

            // If either one is null, it is false (we already know they're not both null, because not referencing same object).
            if ((object)a == null || (object)b == null)
                return false;

            // Otherwise, compare values.
            return Utilities.IsEqual(a.PlanHandle, b.PlanHandle) && a.PlanGenerationNum == b.PlanGenerationNum;
        }

        public static bool operator !=(SqlPlanIdentifier a, SqlPlanIdentifier b)
        {
            return !(a == b);
        }
        #endregion

        public SqlPlanIdentifier CreateCopy()
        {
            return new SqlPlanIdentifier((byte[])mbPlanHandle.Clone(), miPlanGenerationNum);
        }

        private byte[] mbPlanHandle;

        private long miPlanGenerationNum;
    }

    /// <summary>
    /// Holds references to both parts and has no CreateCopy, so instances share the parts' arrays.
    /// </summary>
    internal class SqlQueryPlanIdentifier : IComparable<SqlQueryPlanIdentifier>
    {
        public SqlQueryPlanIdentifier(SqlQueryIdentifier oQueryId, SqlPlanIdentifier oPlanId)
        {
            moQueryId = oQueryId;
            moPlanId = oPlanId;
        }

        public SqlQueryIdentifier QueryId
        {
            get { return moQueryId; }
        }

        public SqlPlanIdentifier PlanId
        {
            get { return moPlanId; }
        }

        #region Comparison and Hash

        public int CompareTo(SqlQueryPlanIdentifier other)
        {
            if (other == null)
                return 1;

            // This throws if either instance holds a null QueryId or PlanId, although Equals and
            // GetHashCode accept nulls.
            int iComparison = moQueryId.CompareTo(other.QueryId);
            if (iComparison != 0)
                return iComparison;

            iComparison = moPlanId.CompareTo(other.PlanId);
            return iComparison;
        }

        /// <summary>
        /// The parts are compared with their own == operators, which compare values. Two instances
        /// built from separate but equal arrays are therefore equal, and two null parts also count
        /// as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, obj))
                return true;

            // If it's null or not comparable, it is not equal.
            if (obj == null)
                return false;

            SqlQueryPlanIdentifier l = obj as SqlQueryPlanIdentifier;
            if (l == null)
                return false;

            // Otherwise, compare values.
            return moQueryId == l.QueryId && moPlanId == l.PlanId;
        }

        public bool Equals(SqlQueryPlanIdentifier other)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(this, other))
                return true;

            // If it's null or not comparable, it is not equal.
            if (other == null)
                return false;

            // Otherwise, compare values.
            return moQueryId == other.QueryId && moPlanId == other.PlanId;
        }

        public override int GetHashCode()
        {
            int h = 0;

            if (this.moQueryId != null)
                h ^= moQueryId.GetHashCode();

            if (moPlanId != null)
                h ^= moPlanId.GetHashCode();

            return h;
        }

        public static bool operator ==(SqlQueryPlanIdentifier a, SqlQueryPlanIdentifier b)
        {
            // See if they are the same object reference (covers statics that way)
            if (ReferenceEquals(a, b))
                return true;

            // If either one is null, it is false (we already know they're not both null, because not referencing same object).
            if ((object)a == null || (object)b == null)
                return false;

            // Otherwise, compare values.
            return a.QueryId == b.QueryId && a.PlanId == b.PlanId;
        }

        public static bool operator !=(SqlQueryPlanIdentifier a, SqlQueryPlanIdentifier b)
        {
            return !(a == b);
        }
        #endregion

        private SqlQueryIdentifier moQueryId;
        private SqlPlanIdentifier moPlanId;
    }

    // Common metric values captured per query-plan identifier during each collection.
    internal class SqlQueryBaseMetric
    {
        public SqlQueryBaseMetric(DateTime dtStartTime, DateTime dtEndTime)
        {
            StartTime = dtStartTime;
            EndTime = dtEndTime;
        }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }
        

        public long? ExecutionCount { get; set; }

        public long? WorkerTime { get; set; }

        public long? PhysicalReads { get; set; }

        public long? LogicalReads { get; set; }

        public long? LogicalWrites { get; set; }

        public long? ClrTime { get; set; }

        public long? ElapsedTime { get; set; }

        public long? Rows { get; set; }

        /// <summary>
        /// This is negative if EndTime is before StartTime; nothing checks the order.
        /// </summary>
        public TimeSpan Duration
        {
            get
            {
                return EndTime.Subtract(StartTime);
            }
        }

        /// <summary>
        /// Copies the current values for each metric of the other to this.
        /// </summary>
        /// <param name="oOther"></param>
        public void SetValuesTo(SqlQueryBaseMetric oOther)
        {
            // Only the metrics are copied; StartTime and EndTime keep their values. oOther must
            // not be null, unlike in AddValuesFrom.
            this.ExecutionCount = oOther.ExecutionCount;
            this.WorkerTime = oOther.WorkerTime;
            this.PhysicalReads = oOther.PhysicalReads;
            this.LogicalReads = oOther.LogicalReads;
            this.LogicalWrites = oOther.LogicalWrites;
            this.ClrTime = oOther.ClrTime;
            this.ElapsedTime = oOther.ElapsedTime;
            this.Rows = oOther.Rows;
        }

        /// <summary>
        /// Adds the sum of the current values for each metric of the other to this.
        /// </summary>
        /// <param name="oOther"></param>
        public void AddValuesFrom(SqlQueryBaseMetric oOther)
        {
            if (oOther == null)
                return;

            // A missing value on either side counts as 0, so after this call every metric is
            // non-null: null + 5 gives 5, and null + null gives 0.
            this.ExecutionCount = Add(this.ExecutionCount, oOther.ExecutionCount);
            this.WorkerTime = Add(this.WorkerTime, oOther.WorkerTime);
            this.PhysicalReads = Add(this.PhysicalReads, oOther.PhysicalReads);
            this.LogicalReads = Add(this.LogicalReads, oOther.LogicalReads);
            this.LogicalWrites = Add(this.LogicalWrites, oOther.LogicalWrites);
            this.ClrTime = Add(this.ClrTime, oOther.ClrTime);
            this.ElapsedTime = Add(this.ElapsedTime, oOther.ElapsedTime);
            this.Rows = Add(this.Rows, oOther.Rows);
        }

        private long Add(long? l1, long? l2)
        {
            return (l1 != null ? l1.Value : 0) + (l2 != null ? l2.Value : 0);
        }

        public void Multiply(double dMultiplier)
        {
            // The double product is truncated toward zero when cast back: 7 executions times 0.5
            // gives 3. Null metrics stay null.
            ExecutionCount = ExecutionCount != null ? (long?)(ExecutionCount.Value * dMultiplier) : (long?)null;
            WorkerTime = WorkerTime != null ? (long?)(WorkerTime.Value * dMultiplier) : (long?)null;
            PhysicalReads = PhysicalReads != null ? (long?)(PhysicalReads.Value * dMultiplier) : (long?)null;
            LogicalReads = LogicalReads != null ? (long?)(LogicalReads.Value * dMultiplier) : (long?)null;
            LogicalWrites = LogicalWrites != null ? (long?)(LogicalWrites.Value * dMultiplier) : (long?)null;
            ClrTime = ClrTime != null ? (long?)(ClrTime.Value * dMultiplier) : (long?)null;
            ElapsedTime = ElapsedTime != null ? (long?)(ElapsedTime.Value * dMultiplier) : (long?)null;
            Rows = Rows != null ? (long?)(Rows.Value * dMultiplier) : (long?)null;
        }

        public void SetValuesEqualToDifferenceBetween(SqlQueryBaseMetric oLarger, SqlQueryBaseMetric oSmaller)
        {
            // A null oLarger leaves this object unchanged. A null oSmaller copies oLarger as if
            // the earlier reading were zero.
            if (oLarger == null)
                return;
            else if (oSmaller == null)
            {
                SetValuesTo(oLarger);
                return;
            }
            long l;

            // For each metric, a missing earlier value counts as 0 and a missing later value gives
            // null: 10 minus null is 10, and null minus 4 is null. Nothing clamps at zero, so the
            // later cumulative reading has to be passed as oLarger.
            l = (oSmaller.ExecutionCount != null ? oSmaller.ExecutionCount.Value : 0L);
            this.ExecutionCount = oLarger.ExecutionCount != null ? oLarger.ExecutionCount - l : null;

            l = (oSmaller.WorkerTime != null ? oSmaller.WorkerTime.Value : 0L);
            this.WorkerTime = oLarger.WorkerTime != null ? oLarger.WorkerTime - l : null;

            l = (oSmaller.PhysicalReads != null ? oSmaller.PhysicalReads.Value : 0L);
            this.PhysicalReads = oLarger.PhysicalReads != null ? oLarger.PhysicalReads - l : null;

            l = (oSmaller.LogicalReads != null ? oSmaller.LogicalReads.Value : 0L);
            this.LogicalReads = oLarger.LogicalReads != null ? oLarger.LogicalReads - l : null;

            l = (oSmaller.LogicalWrites != null ? oSmaller.LogicalWrites.Value : 0L);
            this.LogicalWrites = oLarger.LogicalWrites != null ? oLarger.LogicalWrites - l : null;

            l = (oSmaller.ClrTime != null ? oSmaller.ClrTime.Value : 0L);
            this.ClrTime = oLarger.ClrTime != null ? oLarger.ClrTime - l : null;

            l = (oSmaller.ElapsedTime != null ? oSmaller.ElapsedTime.Value : 0L);
            this.ElapsedTime = oLarger.ElapsedTime != null ? oLarger.ElapsedTime - l : null;

            l = (oSmaller.Rows != null ? oSmaller.Rows.Value : 0L);
            this.Rows = oLarger.Rows != null ? oLarger.Rows - l : null;
        }

        public SqlQueryBaseMetric CreateCopy()
        {
            // The times are copied as well as the metrics.
            return new SqlQueryBaseMetric(this.StartTime, this.EndTime)
            {
                ExecutionCount = this.ExecutionCount,
                WorkerTime = this.WorkerTime,
                PhysicalReads = this.PhysicalReads,
                LogicalReads = this.LogicalReads,
                LogicalWrites = this.LogicalWrites,
                ClrTime = this.ClrTime,
                ElapsedTime = this.ElapsedTime,
                Rows = this.Rows
            };
        }

    }

    //Minimum and maximum primary metric values for the database
    internal class SqlQueryServerLimitValues
    {
        public long LastWorkerTime { get; set; }

        public long MinWorkerTime { get; set; }

        public long MaxWorkerTime { get; set; }

        public long LastPhysicalReads { get; set; }

        public long MinPhysicalReads { get; set; }

        public long MaxPhysicalReads { get; set; }

        public long LastLogicalReads { get; set; }

        public long MinLogicalReads { get; set; }

        public long MaxLogicalReads { get; set; }

        public long LastLogicalWrites { get; set; }

        public long MinLogicalWrites { get; set; }

        public long MaxLogicalWrites { get; set; }

        public long LastClrTime { get; set; }

        public long MinClrTime { get; set; }

        public long MaxClrTime { get; set; }

        public long LastElapsedTime { get; set; }

        public long MinElapsedTime { get; set; }

        public long MaxElapsedTime { get; set; }

        public long LastRows { get; set; }

        public long MinRows { get; set; }

        public long MaxRows { get; set; }

        /// <summary>
        /// Every field is copied one by one. A property added to the class must be added here too,
        /// or the copy leaves it at 0.
        /// </summary>
        public SqlQueryServerLimitValues CreateCopy()
        {
            return new SqlQueryServerLimitValues()
            {
                LastWorkerTime = this.LastWorkerTime,
                MinWorkerTime = this.MinWorkerTime,
                MaxWorkerTime = this.MaxWorkerTime,
                LastPhysicalReads = this.LastPhysicalReads,
                MinPhysicalReads = this.MinPhysicalReads,
                MaxPhysicalReads = this.MaxPhysicalReads,
                LastLogicalWrites = this.LastLogicalWrites,
                MinLogicalWrites = this.MinLogicalWrites,
                MaxLogicalWrites = this.MaxLogicalWrites,
                LastLogicalReads = this.LastLogicalReads,
                MinLogicalReads = this.MinLogicalReads,
                MaxLogicalReads = this.MaxLogicalReads,
                LastClrTime = this.LastClrTime,
                MinClrTime = this.MinClrTime,
                MaxClrTime = this.MaxClrTime,
                LastElapsedTime = this.LastElapsedTime,
                MinElapsedTime = this.MinElapsedTime,
                MaxElapsedTime = this.MaxElapsedTime,
                LastRows = this.LastRows,
                MinRows = this.MinRows,
                MaxRows = this.MaxRows
            };
        }
    }

}
