// Stand-in for SQL Server, for running and testing RalbeTor where SQL Server can't run: it speaks just
// enough of TDS 7.4 for System.Data.SqlClient and EF6, rewrites the T-SQL they send and runs it on SQLite.
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class SqlServer
    {
        private static readonly byte[] PreLogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 12, 0, 7, 0xD0, 0, 0, 2, 0, 0 };
        private readonly string connectionString;
        private readonly ConcurrentDictionary<string, (string[] Parameters, string Body, bool IsFunction)> routines = new(StringComparer.OrdinalIgnoreCase);

        public int Port { get; }

        /// <summary>
        /// No client's credentials are ever read: any connection is served, unlike SQL Server,
        /// which authenticates each login.
        /// </summary>
        public SqlServer(int port, string file)
        {
            connectionString = "Data Source=" + file;
            using (var sqlite = new SqliteConnection(connectionString))
            {
                sqlite.Open();
                new SqliteCommand("PRAGMA journal_mode=WAL", sqlite).ExecuteNonQuery();
            }
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(() =>
            {
                while (true)
                {
                    var client = listener.AcceptTcpClient();
                    new Thread(() => new Connection(this, client).Serve()) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private class Connection
        {
            private readonly SqlServer server;
            private readonly TcpClient client;
            private readonly SqliteConnection sqlite;
            private readonly MemoryStream output = new MemoryStream();
            private readonly BinaryWriter w;
            private SqliteTransaction transaction;
            private string bulkTable;

            public Connection(SqlServer server, TcpClient client)
            {
                this.server = server;
                this.client = client;
                sqlite = new SqliteConnection(server.connectionString);
                w = new BinaryWriter(output);
            }

            public void Serve()
            {
                using (client)
                using (sqlite)
                {
                    sqlite.Open();
                    var stream = client.GetStream();
                    try
                    {
                        while (true)
                        {
                            var message = new MemoryStream();
                            var header = new byte[8];
                            do
                            {
                                stream.ReadExactly(header);
                                var body = new byte[(header[2] << 8 | header[3]) - 8];
                                stream.ReadExactly(body);
                                message.Write(body);
                                if ((header[1] & 0x08) != 0)
                                {
                                    transaction?.Dispose();
                                    transaction = null;
                                }
                            } while ((header[1] & 1) == 0);
                            message.Position = 0;
                            Handle(header[0], new BinaryReader(message));
                            var data = output.ToArray();
                            output.SetLength(0);
                            for (int offset = 0; offset < data.Length; offset += 4088)
                            {
                                int n = Math.Min(4088, data.Length - offset);
                                stream.Write(new byte[] { 4, (byte)(offset + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                                stream.Write(data, offset, n);
                            }
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }

            private void Handle(byte type, BinaryReader r)
            {
                try
                {
                    switch (type)
                    {
                        case 0x12:
                            w.Write(PreLogin);
                            break;
                        case 0x10:
                            w.Write(new byte[] { 0xE3, 8, 0, 7, 5, 9, 4, 0xD0, 0, 0x34, 0, 0xAD, 48, 0, 1, 0x74, 0, 0, 4 });
                            WriteName("SQL Server stand-in");
                            w.Write(new byte[] { 0x12, 0, 7, 0xD0, 0xE3, 19, 0, 4 });
                            WriteName("8000");
                            WriteName("4096");
                            Done(0xFD, 0, 0, 0);
                            break;
                        case 0x0E:
                            r.BaseStream.Position = r.ReadInt32();
                            short request = r.ReadInt16();
                            if (request == 5)
                            {
                                transaction = sqlite.BeginTransaction();
                            }
                            else
                            {
                                if (request == 7)
                                {
                                    transaction?.Commit();
                                }
                                transaction?.Dispose();
                                transaction = null;
                            }
                            w.Write(new byte[] { 0xE3, 11, 0, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10) });
                            w.Write(request == 5 ? new byte[] { 8, 1, 0, 0, 0, 0, 0, 0, 0, 0 } : new byte[] { 0, 8, 1, 0, 0, 0, 0, 0, 0, 0 });
                            Done(0xFD, 0, 0, 0);
                            break;
                        case 0x07:
                            BulkLoad(r);
                            break;
                        case 0x03:
                            r.BaseStream.Position = r.ReadInt32() + 6;
                            var parameters = new List<(string, object)>();
                            while (r.BaseStream.Position < r.BaseStream.Length)
                            {
                                var name = ReadName(r);
                                r.ReadByte();
                                var (dataType, size) = ReadType(r);
                                parameters.Add((name, ReadData(r, dataType, size)));
                            }
                            Execute((string)parameters[0].Item2, parameters.Skip(2), true);
                            break;
                        default:
                            r.BaseStream.Position = r.ReadInt32();
                            var sql = Encoding.Unicode.GetString(r.ReadBytes((int)(r.BaseStream.Length - r.BaseStream.Position)));
                            var bulk = Regex.Match(sql, @"^insert bulk (\S+)");
                            if (bulk.Success)
                            {
                                bulkTable = bulk.Groups[1].Value;
                                Done(0xFD, 0, 0, 0);
                            }
                            else
                            {
                                Execute(sql, new List<(string, object)>(), false);
                            }
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Every failure becomes a single error with one fixed number and the
                    // exception's message, unlike SQL Server, which reports a distinct number,
                    // state and line for each error.
                    w.Write((byte)0xAA);
                    w.Write((short)(14 + 2 * e.Message.Length));
                    w.Write(50000);
                    w.Write(new byte[] { 1, 16 });
                    w.Write((short)e.Message.Length);
                    w.Write(Encoding.Unicode.GetBytes(e.Message));
                    w.Write((short)0);
                    w.Write(0);
                    Done(type == 3 ? 0xFE : 0xFD, 2, 0, 0);
                }
            }

            private void Execute(string sql, IEnumerable<(string, object)> parameters, bool rpc)
            {
                byte done = rpc ? (byte)0xFF : (byte)0xFD;
                bool json = Regex.IsMatch(sql, @"FOR JSON PATH\s*$");
                sql = Rewrite(json ? sql.Substring(0, sql.LastIndexOf("FOR JSON PATH")) : sql);
                int affected = -1;
                if (sql.Length > 0)
                {
                    using var command = Command(sql, parameters);
                    using var reader = command.ExecuteReader();
                    do
                    {
                        if (reader.FieldCount > 0)
                        {
                            Result(reader, json, done);
                        }
                    } while (reader.NextResult());
                    affected = reader.RecordsAffected;
                }
                Done(done, (affected >= 0 ? 0x10 : 0) | (rpc ? 1 : 0), 0xC3, Math.Max(affected, 0));
                if (rpc)
                {
                    w.Write((byte)0x79);
                    w.Write(0);
                    Done(0xFE, 0, 0, 0);
                }
            }

            /// <summary>
            /// T-SQL is translated into SQLite by text patterns, so only the statement shapes
            /// matched here run; SQL Server parses the full language.
            /// </summary>
            private string Rewrite(string sql)
            {
                var fmtOnly = Regex.Match(sql, @"SET FMTONLY ON select \* from (\S+) SET FMTONLY OFF");
                if (fmtOnly.Success)
                {
                    var table = fmtOnly.Groups[1].Value.Trim('[', ']');
                    return $"SELECT {(transaction == null ? 0 : 1)}; SELECT * FROM [{table}] LIMIT 0; SELECT cid + 1 AS colid, name, NULL AS tds_collation, "
                        + $"CASE WHEN type LIKE '%char%' THEN 'SQL_Latin1_General_CP1_CI_AS' END AS collation FROM pragma_table_info('{table}')";
                }
                sql = Regex.Replace(sql, @"\[?dbo\]?\.", "");
                const RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
                // CREATE PROCEDURE or FUNCTION executes nothing here. The parameter names and body
                // text are kept in memory shared by all connections and are lost with the process,
                // unlike SQL Server, which stores routines in the database.
                var create = Regex.Match(sql, @"^\s*CREATE (?:OR ALTER )?(PROCEDURE|FUNCTION) (\w+)(.*?)\bAS\s+(?:BEGIN\s+)?(?:RETURN\s+)?(.*?)(?:\s+END)?\s*$", options);
                if (create.Success)
                {
                    var parameters = Regex.Matches(create.Groups[3].Value, @"@\w+").Select(m => m.Value).ToArray();
                    server.routines[create.Groups[2].Value] = (parameters, create.Groups[4].Value, create.Groups[1].Value.ToUpperInvariant() == "FUNCTION");
                    return "";
                }
                var exec = Regex.Match(sql, @"^\s*EXEC(?:UTE)? (\w+)(.*)$", options);
                if (exec.Success)
                {
                    sql = Inline(exec.Groups[1].Value, exec.Groups[2].Value);
                }
                foreach (var function in server.routines.Where(r => r.Value.IsFunction))
                {
                    sql = Regex.Replace(sql, $@"\b{function.Key}\s*\(([^)]*)\)", m => Inline(function.Key, m.Groups[1].Value), options);
                }
                sql = Regex.Replace(sql, @"\bN'", "'").Replace("INSERT [", "INSERT INTO [").Replace("DELETE [", "DELETE FROM [")
                    .Replace("scope_identity()", "last_insert_rowid()").Replace("@@ROWCOUNT", "changes()").Replace("serverproperty('EngineEdition')", "3");
                sql = Regex.Replace(sql, @"\bint IDENTITY\(1,\s*1\) PRIMARY KEY", "INTEGER PRIMARY KEY AUTOINCREMENT", options);
                if (sql.StartsWith("INSERT"))
                {
                    sql = sql.Replace("\nSELECT", ";\nSELECT");
                }
                for (Match top; (top = Regex.Match(sql, @"TOP \((\d+)\) ")).Success;)
                {
                    int start = top.Index + top.Length, end = start;
                    for (int depth = 0; end < sql.Length && (sql[end] != ')' || depth-- > 0); end++)
                    {
                        depth += sql[end] == '(' ? 1 : 0;
                    }
                    sql = sql.Substring(0, top.Index) + sql.Substring(start, end - start) + " LIMIT " + top.Groups[1].Value + sql.Substring(end);
                }
                return sql;
            }

            /// <summary>
            /// EXEC and function calls paste the argument text into the stored body in place of
            /// each parameter, unlike SQL Server, which binds typed argument values.
            /// </summary>
            private string Inline(string name, string arguments)
            {
                var routine = server.routines[name];
                var values = arguments.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                return Regex.Replace(routine.Body, @"@\w+", m =>
                {
                    int i = Array.FindIndex(routine.Parameters, p => p.Equals(m.Value, StringComparison.OrdinalIgnoreCase));
                    return i < 0 ? m.Value : values[i];
                });
            }

            private SqliteCommand Command(string sql, IEnumerable<(string, object)> parameters)
            {
                var command = sqlite.CreateCommand();
                command.CommandText = sql;
                command.Transaction = transaction;
                foreach (var (name, value) in parameters)
                {
                    command.Parameters.AddWithValue(name, value);
                }
                return command;
            }

            private void Result(SqliteDataReader reader, bool json, byte done)
            {
                // Every column is sent as int, bit, datetimeoffset or Unicode string, chosen from
                // SQLite's declared type and the first non-null value, unlike SQL Server, which
                // sends each column's own type.
                var declared = Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetDataTypeName(i).ToLowerInvariant()).ToArray();
                var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
                var rows = new List<object[]>();
                while (reader.Read())
                {
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    rows.Add(row);
                }
                var kinds = declared.Select((d, i) => Kind(d, rows.Select(row => row[i]).FirstOrDefault(v => v is not DBNull))).ToArray();
                rows = rows.Select(row => row.Select((v, i) => Typed(v, kinds[i])).ToArray()).ToList();
                if (json)
                {
                    // The whole FOR JSON result goes out as one row, unlike SQL Server, which
                    // splits long JSON output over several rows.
                    var text = JsonSerializer.Serialize(rows.Select(row => names.Zip(row).Where(c => c.Second != null).ToDictionary(c => c.First, c => c.Second)));
                    names = new[] { "JSON_F52E2B61-18A1-11d1-B105-00805F49916B" };
                    kinds = new[] { 's' };
                    rows = new List<object[]> { new object[] { text } };
                }
                w.Write((byte)0x81);
                w.Write((short)names.Length);
                for (int i = 0; i < names.Length; i++)
                {
                    w.Write(0);
                    w.Write((short)1);
                    w.Write(kinds[i] switch
                    {
                        'i' => new byte[] { 0x26, 4 },
                        'b' => new byte[] { 0x68, 1 },
                        'd' => new byte[] { 0x2B, 7 },
                        _ => new byte[] { 0xE7, 0xFF, 0xFF, 9, 4, 0xD0, 0, 0x34 }
                    });
                    WriteName(names[i]);
                }
                foreach (var row in rows)
                {
                    w.Write((byte)0xD1);
                    for (int i = 0; i < row.Length; i++)
                    {
                        WriteValue(kinds[i], row[i]);
                    }
                }
                Done(done, 0x11, 0xC1, rows.Count);
            }

            private static char Kind(string declared, object sample)
            {
                return declared.StartsWith("int") ? 'i' : declared == "bit" ? 'b' : declared == "datetimeoffset" ? 'd'
                    : !declared.Contains("char") && !declared.Contains("text") && sample is long ? 'i' : 's';
            }

            private static object Typed(object value, char kind)
            {
                return value is DBNull ? null : kind switch
                {
                    'i' => Convert.ToInt32(value),
                    'b' => Convert.ToInt64(value) != 0,
                    'd' => DateTimeOffset.Parse((string)value, CultureInfo.InvariantCulture),
                    _ => (object)Convert.ToString(value, CultureInfo.InvariantCulture)
                };
            }

            private void WriteValue(char kind, object value)
            {
                switch (value)
                {
                    case null:
                        w.Write(kind == 's' ? new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF } : new byte[1]);
                        break;
                    case string s:
                        var bytes = Encoding.Unicode.GetBytes(s);
                        w.Write((long)bytes.Length);
                        w.Write(bytes.Length);
                        w.Write(bytes);
                        if (bytes.Length > 0)
                        {
                            w.Write(0);
                        }
                        break;
                    case DateTimeOffset o:
                        w.Write((byte)10);
                        w.Write(BitConverter.GetBytes(o.UtcDateTime.TimeOfDay.Ticks), 0, 5);
                        w.Write(BitConverter.GetBytes(o.UtcDateTime.Ticks / TimeSpan.TicksPerDay), 0, 3);
                        w.Write((short)o.Offset.TotalMinutes);
                        break;
                    case int i:
                        w.Write((byte)4);
                        w.Write(i);
                        break;
                    case bool b:
                        w.Write((byte)1);
                        w.Write(b);
                        break;
                }
            }

            private void BulkLoad(BinaryReader r)
            {
                r.ReadByte();
                var columns = new (string Name, byte Type, int Size)[r.ReadUInt16()];
                for (int i = 0; i < columns.Length; i++)
                {
                    r.ReadBytes(6);
                    var (type, size) = ReadType(r);
                    columns[i] = (ReadName(r), type, size);
                }
                var sql = $"INSERT INTO {bulkTable} ({string.Join(",", columns.Select(c => "[" + c.Name + "]"))}) VALUES ({string.Join(",", columns.Select((c, i) => "@" + i))})";
                int rows = 0;
                for (; r.ReadByte() == 0xD1; rows++)
                {
                    using var command = Command(sql, columns.Select((c, i) => ("@" + i, ReadData(r, c.Type, c.Size))).ToList());
                    command.ExecuteNonQuery();
                }
                Done(0xFD, 0x10, 0xC3, rows);
            }

            private static (byte, int) ReadType(BinaryReader r)
            {
                byte type = r.ReadByte();
                switch (type)
                {
                    case 0x26:
                    case 0x68:
                    case 0x2B:
                        return (type, r.ReadByte());
                    case 0xE7:
                        int size = r.ReadUInt16();
                        r.ReadBytes(5);
                        return (type, size);
                    default:
                        return (type, 0);
                }
            }

            private static object ReadData(BinaryReader r, byte type, int size)
            {
                switch (type)
                {
                    case 0xE7:
                        if (size < 0xFFFF)
                        {
                            int length = r.ReadUInt16();
                            return length == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(length));
                        }
                        if (r.ReadInt64() == -1)
                        {
                            return DBNull.Value;
                        }
                        var text = new MemoryStream();
                        for (int length; (length = r.ReadInt32()) > 0;)
                        {
                            text.Write(r.ReadBytes(length));
                        }
                        return Encoding.Unicode.GetString(text.ToArray());
                }
                var b = r.ReadBytes(r.ReadByte());
                if (b.Length == 0)
                {
                    return DBNull.Value;
                }
                if (type == 0x2B)
                {
                    var offset = TimeSpan.FromMinutes(BitConverter.ToInt16(b, 8));
                    var utc = (BitConverter.ToInt64(b) & 0xFFFFFFFFFF) + (BitConverter.ToUInt32(b, 4) >> 8) * TimeSpan.TicksPerDay;
                    return new DateTimeOffset(utc + offset.Ticks, offset).ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz", CultureInfo.InvariantCulture);
                }
                return b.Length switch { 1 => b[0], 2 => BitConverter.ToInt16(b), 4 => BitConverter.ToInt32(b), _ => BitConverter.ToInt64(b) };
            }

            private static string ReadName(BinaryReader r)
            {
                return Encoding.Unicode.GetString(r.ReadBytes(2 * r.ReadByte()));
            }

            private void WriteName(string name)
            {
                w.Write((byte)name.Length);
                w.Write(Encoding.Unicode.GetBytes(name));
            }

            private void Done(int token, int status, int command, long count)
            {
                w.Write((byte)token);
                w.Write((short)status);
                w.Write((short)command);
                w.Write(count);
            }
        }
    }
}
