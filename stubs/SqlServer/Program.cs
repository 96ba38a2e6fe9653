// Stand-in for SQL Server, for running ZalriLor where no SQL Server can be had: it answers the part
// of the TDS protocol that System.Data.SqlClient uses on 127.0.0.1, turns the few T-SQL forms that
// ZalriLor's SQL and src/ZalriLor.sql use into SQLite's, and keeps the data in a SQLite file.
// Usage: SqlServer PORT DATABASE-FILE [SQL-FILE ...]
namespace ZalriLor.Stubs
{
	#region Using Directive
	using System;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Numerics;
	using System.Text;
	using System.Text.RegularExpressions;
	using System.Threading;
	using Microsoft.Data.Sqlite;
	#endregion

	public class SqlServer
	{
		#region Constant
		private static readonly DateTime BASEDATE = new DateTime(1900, 1, 1);

		private const int DECIMAL_SCALE = 4;

		private static readonly byte[] COLLATION = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

		private static readonly Regex IFNOTEXISTS = new Regex(@"^\s*IF\s+NOT\s+EXISTS\s*\((.*)\)\s*BEGIN\s+(.*?)\s*END\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);

		private static readonly Regex SELECTLINE = new Regex(@"\G\s*SELECT\b", RegexOptions.IgnoreCase);
		#endregion

		#region Private variable
		private static string _Database;

		private Stream _Stream;

		private SqliteConnection _Connection;

		private MemoryStream _Reply = new MemoryStream();

		private BinaryWriter _Writer;
		#endregion

		public static void Main(string[] args)
		{
			_Database = "Data Source=" + args[1];
			SqlServer loader = new SqlServer(Stream.Null);
			for (int i = 2; i < args.Length; i++)
				loader.Execute(File.ReadAllText(args[i]), new Dictionary<string, object>());
			// Listens only on the loopback address, so only clients on the same machine reach it,
			// unlike SQL Server, which takes connections on the addresses it is set up for.
			TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			Console.WriteLine("SQL Server stand-in on 127.0.0.1:" + args[0] + ", database " + args[1]);
			while (true)
			{
				TcpClient client = listener.AcceptTcpClient();
				new Thread(() => { using (client) new SqlServer(client.GetStream()).Serve(); }).Start();
			}
		}

		private SqlServer(Stream stream)
		{
			_Stream = stream;
			_Writer = new BinaryWriter(_Reply, Encoding.Unicode);
			_Connection = new SqliteConnection(_Database);
			_Connection.Open();
			// newid() here returns text, unlike SQL Server's NEWID(), which returns
			// uniqueidentifier; SendRows types such a column by its value.
			_Connection.CreateFunction("newid", () => Guid.NewGuid().ToString());
			Command("PRAGMA busy_timeout = 10000").ExecuteNonQuery();
		}

		#region Protocol
		private void Serve()
		{
			try
			{
				byte[] message;
				int type;
				while ((message = ReadMessage(out type)) != null)
				{
					int offset = type == 0x01 || type == 0x03 || type == 0x0E ? BitConverter.ToInt32(message, 0) : 0;
					switch (type)
					{
						case 0x12:
							_Writer.Write(new byte[] { 0x00, 0x00, 0x0B, 0x00, 0x06, 0x01, 0x00, 0x11, 0x00, 0x01, 0xFF, 0x0A, 0x00, 0x00, 0x00, 0x00, 0x00, 0x02 });
							break;
						case 0x10:
							_Writer.Write(new byte[] { 0xE3, 0x08, 0x00, 0x07, 0x05 });
							_Writer.Write(COLLATION);
							_Writer.Write((byte)0x00);
							_Writer.Write(new byte[] { 0xAD, 0x12, 0x00, 0x01, 0x74, 0x00, 0x00, 0x04, 0x03 });
							_Writer.Write("SQL".ToCharArray());
							_Writer.Write(new byte[] { 0x0A, 0x00, 0x00, 0x00 });
							Done(0, 0, 0);
							break;
						case 0x01:
							Execute(Encoding.Unicode.GetString(message, offset, message.Length - offset), new Dictionary<string, object>());
							break;
						case 0x03:
							ExecuteRpc(new BinaryReader(new MemoryStream(message, offset + 6, message.Length - offset - 6), Encoding.Unicode));
							break;
						case 0x0E:
							Transaction(BitConverter.ToUInt16(message, offset));
							break;
						case 0x06:
							Done(0x20, 0, 0);
							break;
					}
					Send();
				}
			}
			catch (Exception)
			{
				// The client left, or sent what this stand-in does not take: that session ends.
			}
			_Connection.Dispose();
		}

		private byte[] ReadMessage(out int type)
		{
			MemoryStream message = new MemoryStream();
			byte[] header = new byte[8];
			do
			{
				if (!ReadFull(header))
				{
					type = 0;
					return null;
				}
				byte[] body = new byte[(header[2] << 8 | header[3]) - 8];
				ReadFull(body);
				message.Write(body, 0, body.Length);
			}
			while ((header[1] & 0x01) == 0);
			type = header[0];
			return message.ToArray();
		}

		private bool ReadFull(byte[] buffer)
		{
			int read = 0, count;
			while (read < buffer.Length && (count = _Stream.Read(buffer, read, buffer.Length - read)) > 0)
				read += count;
			return read == buffer.Length;
		}

		private void Send()
		{
			byte[] reply = _Reply.ToArray();
			_Reply.SetLength(0);
			int start = 0, length;
			for (byte id = 1; ; start += length, id++)
			{
				length = Math.Min(4088, reply.Length - start);
				bool last = start + length == reply.Length;
				_Stream.Write(new byte[] { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, id, 0 }, 0, 8);
				_Stream.Write(reply, start, length);
				if (last)
					return;
			}
		}

		private void Done(int status, int command, long count)
		{
			_Writer.Write((byte)0xFD);
			_Writer.Write((ushort)status);
			_Writer.Write((ushort)command);
			_Writer.Write(count);
		}

		private void Transaction(int request)
		{
			// Begin gives the new descriptor; commit and rollback give the old one.
			byte[] descriptor = { 0x08, 1, 0, 0, 0, 0, 0, 0, 0 };
			// BEGIN IMMEDIATE takes SQLite's write lock on the whole database file, so another
			// session's write waits, up to the ten-second busy timeout, until this transaction
			// ends. SQL Server instead locks only what each statement touches.
			Command(request == 5 ? "BEGIN IMMEDIATE" : request == 7 ? "COMMIT" : "ROLLBACK").ExecuteNonQuery();
			_Writer.Write(new byte[] { 0xE3, 0x0B, 0x00, (byte)(request == 5 ? 8 : request == 7 ? 9 : 10) });
			if (request != 5)
				_Writer.Write((byte)0);
			_Writer.Write(descriptor);
			if (request == 5)
				_Writer.Write((byte)0);
			Done(0, 0, 0);
		}

		/// <summary>
		/// sp_executesql: @stmt, the declarations, then the values that the statement names.
		/// </summary>
		private void ExecuteRpc(BinaryReader reader)
		{
			// Whatever procedure the request names, its parameters are read as sp_executesql's:
			// the first is the statement, the second is skipped and the rest are values by name.
			// SQL Server runs the procedure that is named.
			string statement = null;
			Dictionary<string, object> parameters = new Dictionary<string, object>();
			for (int i = 0; reader.BaseStream.Position < reader.BaseStream.Length; i++)
			{
				string name = new string(reader.ReadChars(reader.ReadByte()));
				reader.ReadByte();
				object value = ReadValue(reader);
				if (i == 0)
					statement = (string)value;
				else if (i > 1)
					parameters[name] = value;
			}
			Execute(statement, parameters);
		}

		private static object ReadValue(BinaryReader reader)
		{
			byte type = reader.ReadByte();
			if (type == 0xE7 || type == 0x63)
			{
				if (type == 0xE7)
					reader.ReadUInt16();
				else
					reader.ReadInt32();
				reader.ReadBytes(COLLATION.Length);
				int length = type == 0xE7 ? reader.ReadUInt16() : reader.ReadInt32();
				return length == 0xFFFF && type == 0xE7 ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
			}
			reader.ReadByte();
			int scale = 0;
			if (type == 0x6C || type == 0x6A)
			{
				reader.ReadByte();
				scale = reader.ReadByte();
			}
			byte[] data = reader.ReadBytes(reader.ReadByte());
			if (data.Length == 0)
				return null;
			switch (type)
			{
				case 0x24:
					return new Guid(data).ToString();
				case 0x6F:
					return BASEDATE.AddDays(BitConverter.ToInt32(data, 0)).AddMilliseconds(BitConverter.ToUInt32(data, 4) * 10.0 / 3).ToString("yyyy-MM-dd HH:mm:ss.fff");
				case 0x6C:
				case 0x6A:
					byte[] magnitude = new byte[data.Length];
					Array.Copy(data, 1, magnitude, 0, data.Length - 1);
					return (decimal)new BigInteger(magnitude) / (decimal)BigInteger.Pow(10, scale) * (data[0] == 1 ? 1 : -1);
				case 0x68:
					return data[0] != 0;
				default:
					return data.Length == 8 ? BitConverter.ToInt64(data, 0) : BitConverter.ToInt32(data, 0);
			}
		}

		private void Error(string message)
		{
			_Writer.Write((byte)0xAA);
			_Writer.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + 1 + 4));
			// Every error goes out with this one number and the same fixed bytes, whatever failed,
			// unlike SQL Server, which numbers each error by its cause.
			_Writer.Write(50000);
			_Writer.Write(new byte[] { 0x01, 0x10 });
			_Writer.Write((ushort)message.Length);
			_Writer.Write(message.ToCharArray());
			_Writer.Write(new byte[] { 0x00, 0x00 });
			_Writer.Write(0);
			Done(0x02, 0, 0);
		}
		#endregion

		#region SQL
		/// <summary>
		/// Runs each statement of a batch; the first that fails ends the batch with an error.
		/// </summary>
		private void Execute(string batch, Dictionary<string, object> parameters)
		{
			List<string> statements = Split(batch);
			for (int i = 0; i < statements.Count; i++)
			{
				try
				{
					Run(Translate(statements[i]), parameters, i < statements.Count - 1 ? 0x01 : 0x00);
				}
				catch (Exception e)
				{
					Console.WriteLine(e.Message + " in: " + statements[i].Trim());
					Error(e.Message);
					return;
				}
			}
			if (statements.Count == 0)
				Done(0, 0, 0);
		}

		/// <summary>
		/// Statements end at a semicolon, or where a SELECT begins a new line outside parentheses.
		/// </summary>
		private static List<string> Split(string batch)
		{
			List<string> statements = new List<string>();
			int depth = 0, start = 0;
			bool quoted = false;
			for (int i = 0; i <= batch.Length; i++)
			{
				char c = i < batch.Length ? batch[i] : ';';
				if (c == '\'')
					quoted = !quoted;
				else if (!quoted && (c == '(' || c == ')'))
					depth += c == '(' ? 1 : -1;
				else if (!quoted && depth == 0 && (c == ';' || c == '\n' && SELECTLINE.IsMatch(batch, i + 1)))
				{
					if (batch.Substring(start, i - start).Trim().Length > 0)
						statements.Add(batch.Substring(start, i - start));
					start = i + 1;
				}
			}
			return statements;
		}

		private static string Translate(string sql)
		{
			sql = Regex.Replace(sql, @"\bISNULL\s*\(", "IFNULL(", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"\bCAST\s*\((.*?)\s+AS\s+uniqueidentifier\s*\)", "lower($1)", RegexOptions.IgnoreCase);
			sql = Regex.Replace(sql, @"^(\s*DELETE\s+)(?!FROM\b)", "$1FROM ", RegexOptions.IgnoreCase);
			Match top = Regex.Match(sql, @"^(\s*SELECT\s+)TOP\s+(\d+)\s", RegexOptions.IgnoreCase);
			return top.Success ? top.Groups[1].Value + sql.Substring(top.Length) + " LIMIT " + top.Groups[2].Value : sql;
		}

		private SqliteCommand Command(string sql, Dictionary<string, object> parameters = null)
		{
			SqliteCommand cmd = _Connection.CreateCommand();
			cmd.CommandText = sql;
			foreach (KeyValuePair<string, object> parameter in parameters ?? new Dictionary<string, object>())
				cmd.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
			return cmd;
		}

		private void Run(string sql, Dictionary<string, object> parameters, int more)
		{
			Match condition = IFNOTEXISTS.Match(sql);
			if (condition.Success)
			{
				if ((long)Command("SELECT EXISTS (" + condition.Groups[1].Value + ")", parameters).ExecuteScalar() == 1)
				{
					Done(0x10 | more, 0, 0);
					return;
				}
				sql = condition.Groups[2].Value;
			}
			using (SqliteDataReader reader = Command(sql, parameters).ExecuteReader())
			{
				if (reader.FieldCount == 0)
					Done(0x10 | more, 0, reader.RecordsAffected);
				else
					Done(0x10 | more, 0xC1, SendRows(reader));
			}
		}
		#endregion

		#region Result sets
		/// <summary>
		/// Sends the columns, typed by their declared type or else by their first value, and the rows.
		/// </summary>
		private int SendRows(SqliteDataReader reader)
		{
			string[] types = new string[reader.FieldCount];
			for (int i = 0; i < types.Length; i++)
				types[i] = Canonical(reader.GetDataTypeName(i).ToLowerInvariant());
			List<object[]> rows = new List<object[]>();
			while (reader.Read())
			{
				object[] row = new object[types.Length];
				reader.GetValues(row);
				rows.Add(row);
				for (int i = 0; i < types.Length; i++)
				{
					Guid guid;
					if (types[i] == "text" && row[i] is string && Guid.TryParseExact((string)row[i], "D", out guid))
						types[i] = "uniqueidentifier";
				}
			}
			_Writer.Write((byte)0x81);
			_Writer.Write((ushort)types.Length);
			for (int i = 0; i < types.Length; i++)
			{
				_Writer.Write(new byte[] { 0, 0, 0, 0, 0x09, 0x00 });
				WriteType(types[i]);
				_Writer.Write((byte)reader.GetName(i).Length);
				_Writer.Write(reader.GetName(i).ToCharArray());
			}
			foreach (object[] row in rows)
			{
				_Writer.Write((byte)0xD1);
				for (int i = 0; i < types.Length; i++)
					WriteValue(types[i], row[i]);
			}
			return rows.Count;
		}

		/// <summary>
		/// The type a column is sent as; "text" is a computed text column, typed by its value.
		/// </summary>
		private static string Canonical(string type)
		{
			switch (type)
			{
				case "integer": return "int";
				case "real": return "float";
				case "uniqueidentifier": case "int": case "bit": case "float": case "datetime": case "decimal": case "text": return type;
				default: return "nvarchar";
			}
		}

		private void WriteType(string type)
		{
			switch (type)
			{
				case "uniqueidentifier": _Writer.Write(new byte[] { 0x24, 0x10 }); break;
				case "int": _Writer.Write(new byte[] { 0x26, 0x04 }); break;
				case "bit": _Writer.Write(new byte[] { 0x68, 0x01 }); break;
				case "float": _Writer.Write(new byte[] { 0x6D, 0x08 }); break;
				case "datetime": _Writer.Write(new byte[] { 0x6F, 0x08 }); break;
				// Every decimal column is described with scale DECIMAL_SCALE, and each value is
				// rounded to four places (2.5 goes as 25000), whatever scale the column declares.
				// SQL Server sends each column's own scale.
				case "decimal": _Writer.Write(new byte[] { 0x6A, 0x11, 38, DECIMAL_SCALE }); break;
				default:
					_Writer.Write(new byte[] { 0xE7, 0x40, 0x1F });
					_Writer.Write(COLLATION);
					break;
			}
		}

		private void WriteValue(string type, object value)
		{
			if (value is DBNull)
			{
				_Writer.Write(type == "text" || type == "nvarchar" ? new byte[] { 0xFF, 0xFF } : new byte[] { 0x00 });
				return;
			}
			switch (type)
			{
				case "uniqueidentifier":
					_Writer.Write((byte)16);
					_Writer.Write(Guid.Parse((string)value).ToByteArray());
					break;
				case "int":
					_Writer.Write((byte)4);
					_Writer.Write(Convert.ToInt32(value));
					break;
				case "bit":
					_Writer.Write((byte)1);
					_Writer.Write(Convert.ToBoolean(value));
					break;
				case "float":
					_Writer.Write((byte)8);
					_Writer.Write(Convert.ToDouble(value));
					break;
				case "datetime":
					DateTime date = DateTime.Parse((string)value, CultureInfo.InvariantCulture);
					_Writer.Write((byte)8);
					_Writer.Write((date.Date - BASEDATE).Days);
					_Writer.Write((int)Math.Round(date.TimeOfDay.TotalMilliseconds * 0.3));
					break;
				case "decimal":
					decimal number = Convert.ToDecimal(value, CultureInfo.InvariantCulture);
					byte[] magnitude = new BigInteger(Math.Round(Math.Abs(number) * (decimal)BigInteger.Pow(10, DECIMAL_SCALE))).ToByteArray();
					_Writer.Write((byte)17);
					_Writer.Write((byte)(number < 0 ? 0 : 1));
					_Writer.Write(magnitude, 0, Math.Min(16, magnitude.Length));
					_Writer.Write(new byte[16 - Math.Min(16, magnitude.Length)]);
					break;
				default:
					string text = Convert.ToString(value, CultureInfo.InvariantCulture);
					_Writer.Write((ushort)(text.Length * 2));
					_Writer.Write(text.ToCharArray());
					break;
			}
		}
		#endregion
	}
}
