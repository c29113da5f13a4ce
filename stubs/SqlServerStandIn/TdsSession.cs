// Part of the SQL Server stand-in (see Program.cs): one client connection, spoken in TDS 7.4 without TLS,
// with its own PostgreSQL connection (so that #temp tables live as long as the client's connection).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Npgsql;

namespace SqlServerStandIn
{
    internal class TdsSession
    {
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10, DoneAttention = 0x20;
        private static readonly byte[] mbCollation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };   // SQL_Latin1_General_CP1_CI_AS
        private static readonly DateTime mdtDateTimeBase = new DateTime(1900, 1, 1);

        private readonly Stream moStream;
        private readonly NpgsqlConnection moPg;
        private readonly MemoryStream moOut = new MemoryStream();
        private readonly BinaryWriter moWriter;
        private int miPacketSize = 4096;
        private string msLoginDatabase = "master";
        private short miDatabaseId = 1;
        private string msDatabase = "master";
        private string msBulkTable;

        public TdsSession(Stream oStream, NpgsqlConnection oPg)
        {
            moStream = oStream;
            moPg = oPg;
            moWriter = new BinaryWriter(moOut, Encoding.Unicode);
        }

        public void Serve()
        {
            byte[] bHeader = new byte[8];
            while (true)
            {
                // A message is one or more packets, the last with the end-of-message bit.
                MemoryStream oMessage = new MemoryStream();
                byte bType = 0, bStatus = 0;
                do
                {
                    try { moStream.ReadExactly(bHeader, 0, 8); }
                    catch (EndOfStreamException) { return; }
                    if (oMessage.Length == 0) { bType = bHeader[0]; bStatus = bHeader[1]; }
                    byte[] bData = new byte[((bHeader[2] << 8) | bHeader[3]) - 8];
                    moStream.ReadExactly(bData, 0, bData.Length);
                    oMessage.Write(bData, 0, bData.Length);
                } while ((bHeader[1] & 0x01) == 0);
                byte[] bPayload = oMessage.ToArray();

                if ((bStatus & 0x18) != 0)
                {
                    // A connection taken again from the client's pool: as sp_reset_connection, back to the login's database, without #temp tables.
                    UseDatabase(msLoginDatabase, false);
                    using (NpgsqlCommand oCommand = new NpgsqlCommand("DISCARD TEMP", moPg)) oCommand.ExecuteNonQuery();
                }

                bool bGoOn = true;
                try
                {
                    bGoOn = Dispatch(bType, bPayload);
                }
                catch (Exception ex) when (!(ex is IOException))
                {
                    WriteError(50000, ex.Message);
                    WriteDone(DoneError, 0);
                }
                Flush();
                if (!bGoOn) return;
            }
        }

        // Returns false when the session ends after this answer.
        private bool Dispatch(byte bType, byte[] bPayload)
        {
            switch (bType)
            {
                case 0x12: moWriter.Write(new byte[] { 0, 0, 16, 0, 6, 1, 0, 22, 0, 1, 4, 0, 23, 0, 1, 0xFF, 11, 0, 0x08, 0x34, 0, 0, 2, 0 }); break;   // PRELOGIN: version 11.0, encryption not supported, no MARS
                case 0x10: return Login(bPayload);
                case 0x01: SqlBatch(Encoding.Unicode.GetString(bPayload, BitConverter.ToInt32(bPayload, 0), bPayload.Length - BitConverter.ToInt32(bPayload, 0))); break;
                case 0x03: Rpc(bPayload); break;
                case 0x07: BulkLoad(bPayload); break;
                // An attention is answered at once: each request has already run to its end before
                // the next message is read, so nothing is cancelled, where SQL Server stops the
                // running request.
                case 0x06: WriteDone(DoneAttention, 0); break;
                default: throw new InvalidOperationException("Unsupported TDS message type " + bType + ".");
            }
            return true;
        }

        private void Flush()
        {
            byte[] bData = moOut.ToArray();
            moOut.SetLength(0);
            int iOffset = 0;
            byte bPacketId = 1;
            do
            {
                int iChunk = Math.Min(miPacketSize - 8, bData.Length - iOffset);
                bool bLast = iOffset + iChunk >= bData.Length;
                moStream.Write(new byte[] { 0x04, (byte)(bLast ? 1 : 0), (byte)((iChunk + 8) >> 8), (byte)(iChunk + 8), 0, 51, bPacketId++, 0 }, 0, 8);
                moStream.Write(bData, iOffset, iChunk);
                iOffset += iChunk;
            } while (iOffset < bData.Length);
            moStream.Flush();
        }

        private bool Login(byte[] bLogin)
        {
            int iPacketSize = BitConverter.ToInt32(bLogin, 8);
            miPacketSize = iPacketSize >= 512 && iPacketSize <= 32767 ? iPacketSize : 4096;
            int iDatabaseLength = BitConverter.ToUInt16(bLogin, 70);
            string sDatabase = iDatabaseLength > 0 ? Encoding.Unicode.GetString(bLogin, BitConverter.ToUInt16(bLogin, 68), iDatabaseLength * 2) : "master";

            // Any user is accepted: no sign-in is checked.
            if (!UseDatabase(sDatabase, false))
            {
                WriteError(4060, "Cannot open database \"" + sDatabase + "\" requested by the login. The login failed.");
                WriteDone(DoneError, 0);
                return false;
            }
            msLoginDatabase = msDatabase;
            WriteEnvChange(1, msDatabase, "master");
            WriteToken(0xE3, w => { w.Write((byte)7); w.Write((byte)5); w.Write(mbCollation); w.Write((byte)0); });
            WriteEnvChange(4, miPacketSize.ToString(CultureInfo.InvariantCulture), "4096");
            WriteToken(0xAD, w => { w.Write((byte)1); w.Write(new byte[] { 0x74, 0, 0, 4 }); WriteBVarChar(w, "SqlServerStandIn"); w.Write(new byte[] { 11, 0, 0x08, 0x34 }); });
            WriteDone(0, 0);
            return true;
        }

        private bool UseDatabase(string sName, bool bNotify)
        {
            using (NpgsqlCommand oCommand = new NpgsqlCommand("SELECT database_id, name FROM sys.databases WHERE lower(name) = lower(@name)", moPg))
            {
                oCommand.Parameters.AddWithValue("name", sName);
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                {
                    if (!oReader.Read()) return false;
                    string sOld = msDatabase;
                    miDatabaseId = (short)oReader.GetInt32(0);
                    msDatabase = oReader.GetString(1);
                    if (bNotify) WriteEnvChange(1, msDatabase, sOld);
                    return true;
                }
            }
        }

        private void SqlBatch(string sText)
        {
            // SqlBulkCopy: first the destination's metadata, then "insert bulk", then a bulk-load message.
            Match oMatch = Regex.Match(sText, @"^select @@trancount; SET FMTONLY ON select \* from (.+?) SET FMTONLY OFF", RegexOptions.Singleline);
            if (oMatch.Success)
            {
                BulkCopyMetadata(oMatch.Groups[1].Value);
                return;
            }
            oMatch = Regex.Match(sText, @"^insert bulk (.+?) \(\[", RegexOptions.Singleline);
            if (oMatch.Success)
            {
                msBulkTable = oMatch.Groups[1].Value;
                WriteDone(0, 0);
                return;
            }
            RunBatch(sText, sText, null);
        }

        private void Rpc(byte[] bPayload)
        {
            BinaryReader oReader = new BinaryReader(new MemoryStream(bPayload), Encoding.Unicode);
            oReader.BaseStream.Position = BitConverter.ToInt32(bPayload, 0);
            ushort iNameLength = oReader.ReadUInt16();
            string sProcedure = iNameLength == 0xFFFF ? (oReader.ReadUInt16() == 10 ? "sp_executesql" : "?") : Encoding.Unicode.GetString(oReader.ReadBytes(iNameLength * 2));
            oReader.ReadUInt16();

            List<KeyValuePair<string, object>> oParameters = new List<KeyValuePair<string, object>>();
            while (oReader.BaseStream.Position < bPayload.Length)
            {
                string sName = ReadBVarChar(oReader);
                oReader.ReadByte();
                oParameters.Add(new KeyValuePair<string, object>(sName.TrimStart('@'), ReadValue(oReader, ReadTypeInfo(oReader))));
            }

            // Only sp_executesql, given by name or by procedure id 10, leads to a run. Any other
            // procedure gets error 2812 here, where SQL Server would run it if it exists.
            if (!string.Equals(sProcedure, "sp_executesql", StringComparison.OrdinalIgnoreCase) || oParameters.Count == 0)
            {
                WriteError(2812, "Could not find stored procedure '" + sProcedure + "'.");
                WriteDone(DoneError, 0);
                return;
            }
            string sStatements = (string)oParameters[0].Value;
            string sDeclarations = oParameters.Count > 1 ? (string)oParameters[1].Value : null;
            RunBatch(sStatements, sDeclarations == null ? sStatements : "(" + sDeclarations + ")" + sStatements, oParameters.Skip(2).ToList());
        }

        // Runs each statement of a batch on PostgreSQL, writes its results, and records it in the plan cache.
        // sHandleText is the text the plan cache shows: the statements, after the declarations for sp_executesql.
        // Returns null, or the error that stopped the batch.
        public string RunBatch(string sStatements, string sHandleText, List<KeyValuePair<string, object>> oParameters)
        {
            int iPrefix = sHandleText.Length - sStatements.Length;
            List<TSqlStatement> oList = TSqlTranslator.Translate(sStatements);
            foreach (TSqlStatement oStatement in oList)
            {
                ushort iMore = oStatement.IsLast ? (ushort)0 : DoneMore;
                try
                {
                    Stopwatch oWatch = Stopwatch.StartNew();
                    long lRows = Execute(oStatement, oParameters, out bool bCount);
                    long lMicroseconds = oWatch.Elapsed.Ticks / 10;

                    string sText = sStatements.Substring(oStatement.StartIndex, oStatement.EndIndex - oStatement.StartIndex);
                    // The @us value fills both the worker time and the elapsed time arguments, so
                    // CPU time equals wall-clock time here, including the time spent buffering
                    // result rows.
                    using (NpgsqlCommand oCommand = new NpgsqlCommand("SELECT sys.record_execution(@s, @p, @db, @t, @start, @end, @us, @us, @rows, @qh, @qph)", moPg))
                    {
                        oCommand.Parameters.AddWithValue("s", Hash("sql:" + sHandleText, 20));
                        oCommand.Parameters.AddWithValue("p", Hash("plan:" + miDatabaseId + ":" + sHandleText, 20));
                        oCommand.Parameters.AddWithValue("db", miDatabaseId);
                        oCommand.Parameters.AddWithValue("t", sHandleText);
                        oCommand.Parameters.AddWithValue("start", 2 * (iPrefix + oStatement.StartIndex));
                        oCommand.Parameters.AddWithValue("end", oStatement.IsLast ? -1 : 2 * (iPrefix + oStatement.EndIndex));
                        oCommand.Parameters.AddWithValue("us", lMicroseconds);
                        oCommand.Parameters.AddWithValue("rows", Math.Max(0L, lRows));
                        oCommand.Parameters.AddWithValue("qh", Hash("query:" + sText, 8));
                        oCommand.Parameters.AddWithValue("qph", Hash("queryplan:" + oStatement.PostgresSql, 8));
                        oCommand.ExecuteNonQuery();
                    }
                    WriteDone((ushort)(iMore | (bCount ? DoneCount : 0)), lRows);
                }
                catch (Exception ex) when (ex is NpgsqlException || ex is InvalidOperationException || ex is ArgumentException)
                {
                    string sMessage = ex is PostgresException oPgEx ? oPgEx.MessageText : ex.Message;
                    // Every PostgreSQL or translation failure goes to the client as error 50000
                    // with PostgreSQL's message text, where SQL Server sends the number of the
                    // error it raised.
                    WriteError(50000, sMessage);
                    WriteDone(DoneError, 0);
                    return sMessage;
                }
            }
            if (oList.Count == 0) WriteDone(0, 0);
            return null;
        }

        private long Execute(TSqlStatement oStatement, List<KeyValuePair<string, object>> oParameters, out bool bCount)
        {
            bCount = false;
            // SET statements are accepted and ignored, where SQL Server applies the option to the
            // session.
            if (oStatement.FirstWord == "SET")
            {
                return 0;
            }
            if (oStatement.FirstWord == "USE")
            {
                string sName = GetDatabaseName(oStatement);
                if (!UseDatabase(sName, true)) throw new InvalidOperationException("Database '" + sName + "' does not exist. Make sure that the name is entered correctly.");
                return 0;
            }
            string sSql = oStatement.PostgresSql;
            if (oStatement.FirstWord == "CREATE" && oStatement.SecondWord == "DATABASE")
            {
                // CREATE DATABASE only adds a row to sys.databases with the next id. All databases
                // share the same PostgreSQL tables, whereas each SQL Server database has objects
                // of its own.
                sSql = "INSERT INTO sys.databases SELECT max(database_id) + 1, @name FROM sys.databases";
                oParameters = new List<KeyValuePair<string, object>> { new KeyValuePair<string, object>("name", GetDatabaseName(oStatement)) };
            }

            using (NpgsqlCommand oCommand = new NpgsqlCommand(sSql, moPg))
            {
                foreach (KeyValuePair<string, object> oParameter in oParameters ?? new List<KeyValuePair<string, object>>())
                {
                    if (Regex.IsMatch(sSql, "@" + oParameter.Key + @"\b", RegexOptions.IgnoreCase))
                        oCommand.Parameters.AddWithValue(oParameter.Key, oParameter.Value ?? DBNull.Value);
                }
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                {
                    if (oReader.FieldCount == 0)
                    {
                        bCount = oReader.RecordsAffected >= 0;
                        return oReader.RecordsAffected;
                    }
                    Type[] oTypes = Enumerable.Range(0, oReader.FieldCount).Select(oReader.GetFieldType).ToArray();
                    WriteColumns(Enumerable.Range(0, oReader.FieldCount).Select(i => TSqlTranslator.ClientName(oStatement, oReader.GetName(i))).ToArray(), oTypes);
                    long lRows = 0;
                    object[] oValues = new object[oReader.FieldCount];
                    while (oReader.Read())
                    {
                        oReader.GetValues(oValues);
                        WriteRow(oTypes, oValues);
                        lRows++;
                    }
                    bCount = true;
                    return lRows;
                }
            }
        }

        // The name that ends USE x and CREATE DATABASE x.
        private static string GetDatabaseName(TSqlStatement oStatement)
        {
            return TSqlTranslator.ClientName(oStatement, Regex.Match(oStatement.PostgresSql, @"(\w+)""?\s*$").Groups[1].Value);
        }

        private void BulkCopyMetadata(string sTable)
        {
            // @@trancount is answered with a fixed 0, whatever transaction the PostgreSQL
            // connection is in.
            WriteColumns(new[] { "" }, new[] { typeof(int) });
            WriteRow(new[] { typeof(int) }, new object[] { 0 });
            WriteDone(DoneMore | DoneCount, 1);

            string[] sNames;
            try
            {
                TSqlStatement oTable = TSqlTranslator.Translate(sTable)[0];
                using (NpgsqlCommand oCommand = new NpgsqlCommand("SELECT * FROM " + oTable.PostgresSql + " LIMIT 0", moPg))
                using (NpgsqlDataReader oReader = oCommand.ExecuteReader())
                {
                    sNames = Enumerable.Range(0, oReader.FieldCount).Select(i => TSqlTranslator.ClientName(oTable, oReader.GetName(i))).ToArray();
                    WriteColumns(sNames, Enumerable.Range(0, oReader.FieldCount).Select(oReader.GetFieldType).ToArray());
                    WriteDone(DoneMore, 0);
                }
            }
            catch (PostgresException ex)
            {
                WriteError(208, ex.MessageText);
                WriteDone(DoneError, 0);
                return;
            }

            Type[] oTypes = { typeof(int), typeof(string), typeof(byte[]), typeof(string) };
            WriteColumns(new[] { "colid", "name", "tds_collation", "collation" }, oTypes);
            for (int i = 0; i < sNames.Length; i++)
            {
                WriteRow(oTypes, new object[] { i + 1, sNames[i], null, null });
            }
            WriteDone(DoneCount, sNames.Length);
        }

        private void BulkLoad(byte[] bPayload)
        {
            BinaryReader oReader = new BinaryReader(new MemoryStream(bPayload), Encoding.Unicode);
            oReader.ReadByte();
            int iColumns = oReader.ReadUInt16();
            int[][] oTypeInfos = new int[iColumns][];
            string[] sNames = new string[iColumns];
            for (int i = 0; i < iColumns; i++)
            {
                oReader.ReadUInt32();
                oReader.ReadUInt16();
                oTypeInfos[i] = ReadTypeInfo(oReader);
                sNames[i] = ReadBVarChar(oReader);
            }

            string sSql = "INSERT INTO " + TSqlTranslator.Translate(msBulkTable)[0].PostgresSql + " (" + string.Join(", ", sNames.Select(s => "\"" + s.ToLowerInvariant() + "\""))
                + ") VALUES (" + string.Join(", ", Enumerable.Range(0, iColumns).Select(i => "@p" + i)) + ")";
            long lRows = 0;
            try
            {
                while (oReader.ReadByte() == 0xD1)
                {
                    using (NpgsqlCommand oCommand = new NpgsqlCommand(sSql, moPg))
                    {
                        for (int i = 0; i < iColumns; i++)
                        {
                            oCommand.Parameters.AddWithValue("p" + i, ReadValue(oReader, oTypeInfos[i]) ?? DBNull.Value);
                        }
                        lRows += oCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (PostgresException ex)
            {
                WriteError(4815, ex.MessageText);
                WriteDone(DoneError, 0);
                return;
            }
            WriteDone(DoneCount, lRows);
        }

        // TYPE_INFO as { TDS type, maximum length }, for the types that the collector and SqlBulkCopy send.
        private static int[] ReadTypeInfo(BinaryReader oReader)
        {
            byte bType = oReader.ReadByte();
            switch (bType)
            {
                case 0x26:   // INTN
                case 0x68:   // BITN
                case 0x6F:   // DATETIMN
                    return new int[] { bType, oReader.ReadByte() };
                case 0xA5:   // BIGVARBINARY
                    return new int[] { bType, oReader.ReadUInt16() };
                case 0xE7:   // NVARCHAR
                    int iLength = oReader.ReadUInt16();
                    oReader.ReadBytes(5);
                    return new int[] { bType, iLength };
                default:
                    throw new InvalidOperationException("TDS type 0x" + bType.ToString("X2") + " is not supported by the stand-in.");
            }
        }

        private static object ReadValue(BinaryReader oReader, int[] oTypeInfo)
        {
            if (oTypeInfo[0] == 0xA5 || oTypeInfo[0] == 0xE7)
            {
                byte[] bValue;
                if (oTypeInfo[1] == 0xFFFF)
                {
                    if (oReader.ReadUInt64() == ulong.MaxValue) return null;
                    MemoryStream oValue = new MemoryStream();
                    for (uint iChunk = oReader.ReadUInt32(); iChunk > 0; iChunk = oReader.ReadUInt32()) oValue.Write(oReader.ReadBytes((int)iChunk));
                    bValue = oValue.ToArray();
                }
                else
                {
                    ushort iLength = oReader.ReadUInt16();
                    if (iLength == 0xFFFF) return null;
                    bValue = oReader.ReadBytes(iLength);
                }
                return oTypeInfo[0] == 0xE7 ? Encoding.Unicode.GetString(bValue) : (object)bValue;
            }

            byte bLength = oReader.ReadByte();
            if (bLength == 0) return null;
            if (oTypeInfo[0] == 0x68) return oReader.ReadByte() != 0;
            if (oTypeInfo[0] == 0x6F) return mdtDateTimeBase.AddDays(oReader.ReadInt32()).AddTicks((long)Math.Round(oReader.ReadUInt32() * 10000000.0 / 300.0));
            switch (bLength)
            {
                case 1: return (short)oReader.ReadByte();
                case 2: return oReader.ReadInt16();
                case 4: return oReader.ReadInt32();
                default: return oReader.ReadInt64();
            }
        }

        private void WriteColumns(string[] sNames, Type[] oTypes)
        {
            moWriter.Write((byte)0x81);
            moWriter.Write((ushort)sNames.Length);
            for (int i = 0; i < sNames.Length; i++)
            {
                moWriter.Write(0u);
                moWriter.Write((ushort)1);   // nullable
                Type oType = oTypes[i];
                // Only integer, bool, DateTime and byte[] columns keep a matching TDS type. Any
                // other column, decimals and floats among them, goes out as nvarchar(max) text in
                // invariant culture, and every column is marked nullable. SQL Server sends each
                // column with its own type and nullability.
                if (oType == typeof(short) || oType == typeof(int) || oType == typeof(long)) { moWriter.Write((byte)0x26); moWriter.Write((byte)IntegerSize(oType)); }
                else if (oType == typeof(bool)) { moWriter.Write((byte)0x68); moWriter.Write((byte)1); }
                else if (oType == typeof(DateTime)) { moWriter.Write((byte)0x6F); moWriter.Write((byte)8); }
                else if (oType == typeof(byte[])) { moWriter.Write((byte)0xA5); moWriter.Write((ushort)0xFFFF); }
                else { moWriter.Write((byte)0xE7); moWriter.Write((ushort)0xFFFF); moWriter.Write(mbCollation); }
                WriteBVarChar(moWriter, sNames[i]);
            }
        }

        private static int IntegerSize(Type oType)
        {
            return oType == typeof(short) ? 2 : oType == typeof(int) ? 4 : 8;
        }

        private void WriteRow(Type[] oTypes, object[] oValues)
        {
            moWriter.Write((byte)0xD1);
            for (int i = 0; i < oTypes.Length; i++)
            {
                object oValue = oValues[i] is DBNull ? null : oValues[i];
                Type oType = oTypes[i];
                if (oType == typeof(short) || oType == typeof(int) || oType == typeof(long) || oType == typeof(bool) || oType == typeof(DateTime))
                {
                    if (oValue == null) { moWriter.Write((byte)0); continue; }
                    if (oType == typeof(bool)) { moWriter.Write((byte)1); moWriter.Write((bool)oValue ? (byte)1 : (byte)0); continue; }
                    if (oType == typeof(DateTime))
                    {
                        long lUnits = (long)Math.Round((((DateTime)oValue) - mdtDateTimeBase).Ticks * 300.0 / 10000000.0);
                        moWriter.Write((byte)8);
                        moWriter.Write((int)(lUnits / 25920000));
                        moWriter.Write((uint)(lUnits % 25920000));
                        continue;
                    }
                    moWriter.Write((byte)IntegerSize(oType));
                    if (oType == typeof(short)) moWriter.Write((short)oValue);
                    else if (oType == typeof(int)) moWriter.Write((int)oValue);
                    else moWriter.Write((long)oValue);
                    continue;
                }

                // varbinary(max) and nvarchar(max) as PLP: total length, one chunk, terminator
                if (oValue == null) { moWriter.Write(ulong.MaxValue); continue; }
                byte[] bValue = oType == typeof(byte[]) ? (byte[])oValue : Encoding.Unicode.GetBytes(Convert.ToString(oValue, CultureInfo.InvariantCulture));
                moWriter.Write((ulong)bValue.Length);
                if (bValue.Length > 0) { moWriter.Write((uint)bValue.Length); moWriter.Write(bValue); }
                moWriter.Write(0u);
            }
        }

        private void WriteDone(ushort iStatus, long lRows)
        {
            moWriter.Write((byte)0xFD);
            moWriter.Write(iStatus);
            moWriter.Write((ushort)0);
            moWriter.Write(lRows);
        }

        private void WriteError(int iNumber, string sMessage)
        {
            // The state and line number are always 1 and the severity is always 16, where SQL
            // Server reports those of the actual error.
            WriteToken(0xAA, w =>
            {
                w.Write(iNumber);
                w.Write((byte)1);
                w.Write((byte)16);
                w.Write((ushort)sMessage.Length);
                w.Write(Encoding.Unicode.GetBytes(sMessage));
                WriteBVarChar(w, "SqlServerStandIn");
                WriteBVarChar(w, "");
                w.Write(1);
            });
        }

        private void WriteEnvChange(byte bType, string sNew, string sOld)
        {
            WriteToken(0xE3, w => { w.Write(bType); WriteBVarChar(w, sNew); WriteBVarChar(w, sOld); });
        }

        private void WriteToken(byte bToken, Action<BinaryWriter> fBody)
        {
            MemoryStream oBody = new MemoryStream();
            fBody(new BinaryWriter(oBody, Encoding.Unicode));
            moWriter.Write(bToken);
            moWriter.Write((ushort)oBody.Length);
            moWriter.Write(oBody.ToArray());
        }

        private static void WriteBVarChar(BinaryWriter oWriter, string s)
        {
            oWriter.Write((byte)s.Length);
            oWriter.Write(Encoding.Unicode.GetBytes(s));
        }

        private static string ReadBVarChar(BinaryReader oReader)
        {
            return Encoding.Unicode.GetString(oReader.ReadBytes(oReader.ReadByte() * 2));
        }

        private static byte[] Hash(string s, int iLength)
        {
            return SHA1.HashData(Encoding.Unicode.GetBytes(s)).Take(iLength).ToArray();
        }
    }
}
