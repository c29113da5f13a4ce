/*
 * Stateless static helpers used across the collector. They cover null-aware equality, ordering and
 * hashing for arrays and lists, and string truncating, splitting and joining. They also merge
 * string sequences lazily, store per-user registry integers and find a process's
 * performance-counter instance by id. For byte arrays, Compare returns 0 exactly when IsEqual is
 * true, and equal arrays always hash alike.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using Microsoft.Win32;
using System.Data;
using System.Data.Common;

namespace SqlWorkloadCollector
{
    internal class Utilities
    {
        /// <summary>
        /// Two nulls count as equal and one null as unequal; otherwise both lists must match
        /// element by element in order.
        /// </summary>
        internal static bool IsEqual(List<int> i1, List<int> i2)
        {
            if ((i1 == null) && (i2 == null)) return true;
            if (i1 == null) return false;
            if (i2 == null) return false;

            if (i1.Count != i2.Count) return false;

            for (int a = 0; a < i1.Count; a++)
            {
                if (i1[a] != i2[a]) return false;
            }

            return true;
        }

        internal static bool IsEqual(int[] i1, int[] i2)
        {
            if ((i1 == null) && (i2 == null)) return true;
            if (i1 == null) return false;
            if (i2 == null) return false;

            if (i1.Length != i2.Length) return false;

            for (int a = 0; a < i1.Length; a++)
            {
                if (i1[a] != i2[a]) return false;
            }

            return true;
        }

        internal static bool IsEqual(byte[] b1, byte[] b2)
        {
            if ((b1 == null) && (b2 == null)) return true;
            if (b1 == null) return false;
            if (b2 == null) return false;

            if (b1.Length != b2.Length) return false;

            for (int a = 0; a < b1.Length; a++)
            {
                if (b1[a] != b2[a]) return false;
            }

            return true;
        }

        /// <summary>
        /// Null sorts before any array, then the shorter array sorts first, then the first
        /// differing byte decides. For example, {1,9} against {2} gives 1, because length is
        /// checked before content.
        /// </summary>
        internal static int Compare(byte[] bThis, byte[] bOther)
        {
            if ((bThis == null) && (bOther == null)) return 0;
            if (bThis == null) return -1;
            if (bOther == null) return 1;
            if (bThis.Length < bOther.Length) return -1;
            if (bThis.Length > bOther.Length) return 1;

            for (int i = 0; i < bThis.Length; i++)
            {
                Int32 iComparison = bThis[i].CompareTo(bOther[i]);
                if (iComparison != 0) return iComparison;
            }

            return 0;
        }
        
        internal static int GetHashCode(byte[] b)
        {
            if (b == null) return 0;
            // XOR of each byte's hash, so order is ignored: {1,2} and {2,1} hash alike. Null and
            // empty arrays both give 0.
            int iXorHashCode = 0;
            for (int i = 0; i < b.Length; i++) iXorHashCode ^= b[i].GetHashCode();
            return iXorHashCode;
        }
        
        internal static string TruncStr(string s, int iMaximumLength = 50, bool bIncludeDotDotDot = true)
        {
            if (s == null) return null;
            // The suffix is added beyond the limit, so "abcdef" with limit 3 becomes "abc...", six
            // characters long.
            if (s.Length > iMaximumLength) return s.Substring(0, iMaximumLength) + (bIncludeDotDotDot ? "..." : "");
            return s;
        }
        
        internal static string[] GetLines(string s, bool bBlockWhiteSpaceLines)
        {
            if (s == null) return null;
            // CRLF and lone LF are both turned into CR before splitting, so mixed endings work.
            // Text a, CRLF, LF, b yields a, empty and b, or just a and b when whitespace-only
            // lines are blocked.
            if (bBlockWhiteSpaceLines) return s.Replace("\r\n", "\r").Replace("\n", "\r").Split('\r').Where(t => !string.IsNullOrWhiteSpace(t)).ToArray();
            return s.Replace("\r\n", "\r").Replace("\n", "\r").Split('\r');
        }
        
        internal static string GetCommaListForDisplay(IEnumerable<string> sStrings, bool bFilterOutWhiteSpaceStrings)
        {
            if (sStrings == null) return null;
            StringBuilder sbResult = new StringBuilder();            
            foreach (string sString in sStrings)
            {
                // A filtered-out entry also skips its separator, so x, space, y gives "x, y" when
                // filtering and "x,  , y" without it.
                if (bFilterOutWhiteSpaceStrings == false || string.IsNullOrWhiteSpace(sString) == false)
                {
                    if (sbResult.Length > 0) sbResult.Append(", ");
                    sbResult.Append(sString);
                }                
            }
            return sbResult.ToString();
        }

        internal static IEnumerable<string> GetEnumerableStrings(IEnumerable<string> s1, IEnumerable<string> s2, IEnumerable<string> s3)
        {
            // Concatenation is lazy and keeps the order s1, s2, s3, skipping null inputs. Null
            // comes back only when all three are null, and a lone non-null input is returned as
            // the same instance.
            if (s1 == null && s2 == null && s3 == null) return null;
            IEnumerable<string> eRetVal = null;
            if (s1 != null)
            {
                if (eRetVal == null) eRetVal = s1;
                else eRetVal = eRetVal.Concat(s1);
            }
            if (s2 != null)
            {
                if (eRetVal == null) eRetVal = s2;
                else eRetVal = eRetVal.Concat(s2);
            }
            if (s3 != null)
            {
                if (eRetVal == null) eRetVal = s3;
                else eRetVal = eRetVal.Concat(s3);
            }
            return eRetVal;
        }

        internal static IEnumerable<string> GetEnumerableStrings(IEnumerable<string> s1, IEnumerable<string> s2)
        {
            if (s1 == null && s2 == null) return null;
            if (s1 == null) return s2;
            if (s2 == null) return s1;
            return s1.Concat(s2);
        }
        
        internal static DateTime GetExpiryDate()
        {
            // Returns a fixed instant built from a constant tick count.
            return new DateTime(ticks: 637450560000000000);
        }
        
        internal static int? GetRegistryCurrentUserSubKeyValueInt32(string sSubKeyPath, string sValueName)
        {
            using RegistryKey rkSubKey = Registry.CurrentUser.OpenSubKey(sSubKeyPath);
            if (rkSubKey == null) return null;
            // Value names are matched without regard to case; the stored value must be a 32-bit
            // integer for the cast to succeed.
            if (rkSubKey.GetValueNames().Where(s => string.Compare(s, sValueName, ignoreCase: true) == 0).Select(s => 1).Sum() <= 0) return null;
            int iValue = (int) rkSubKey.GetValue(sValueName);
            rkSubKey.Close();
            return iValue;
        }
        
        internal static void SetRegistryCurrentUserSubKeyValueInt32(string sSubKeyPath, string sValueName, int iValue)
        {
            // Opens the key for writing, and creates it with its whole subtree writable if it does
            // not exist yet.
            RegistryKey rkSubKey = Registry.CurrentUser.OpenSubKey(sSubKeyPath, writable: true);
            if (rkSubKey == null)
            {
                rkSubKey = Registry.CurrentUser.CreateSubKey(sSubKeyPath, permissionCheck: RegistryKeyPermissionCheck.ReadWriteSubTree);
            }
            rkSubKey.SetValue(sValueName, iValue);
            rkSubKey.Close();
        }
        
        internal static string GetPerformanceCounterProcessInstanceName(int pid)
        {
            PerformanceCounterCategory pcc = new PerformanceCounterCategory("Process");
            // Instance names are not keyed by process id, so each instance's ID Process counter is
            // read until one matches. The first match wins, and null means no instance has that
            // id.
            foreach (string sInstanceName in pcc.GetInstanceNames())
            {
                using (PerformanceCounter pc = new PerformanceCounter(
                        categoryName: "Process",
                        counterName: "ID Process",
                        instanceName: sInstanceName,
                        readOnly: true))
                {
                    if ((int)pc.RawValue == pid) return sInstanceName;
                }
            }
            return null;
        }
    }
}
