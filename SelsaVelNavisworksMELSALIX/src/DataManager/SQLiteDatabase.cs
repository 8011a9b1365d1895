using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
namespace SelsaVel.Navisworks.MELSALIX.DataManager
{
    internal sealed class SQLiteDatabase : IDisposable
    {
        /// <summary>
        /// SQLITE_OPEN_READWRITE (0x2) combined with SQLITE_OPEN_CREATE (0x4) gives 6, so a missing
        /// file is created rather than failing.
        /// </summary>
        private const int OpenReadWriteCreate = 0x00000002 | 0x00000004;
        /// <summary>
        /// Native connection handle; zero means closed or never opened, which Error and Dispose
        /// both check.
        /// </summary>
        private nint database;
        internal string FilePath { get; private set; }
        internal SQLiteDatabase(string file)
        {
            FilePath = file;
            string directory = Path.GetDirectoryName(file);
            if (!Directory.Exists(directory)) Directory.CreateDirectory(directory);
            // sqlite3_open_v2 expects a zero-terminated UTF-8 path; the buffer is freed in the
            // finally block whether or not the open succeeds.
            nint path = Utf8(file);
            try
            {
                int result = sqlite3_open_v2(path, out database, OpenReadWriteCreate, IntPtr.Zero);
                // SQLite hands back a handle even when the open fails, so it is closed here.
                if (result != 0) { string message = Error(); Dispose(); throw new InvalidOperationException("No se pudo abrir SQLite: " + message); }
            }
            finally { Marshal.FreeHGlobal(path); }
            // WAL journaling, NORMAL sync and enforced foreign keys apply per connection, so they
            // are set on every open; if this fails, the handle is closed before the exception
            // propagates.
            try { Execute("PRAGMA journal_mode=WAL; PRAGMA synchronous=NORMAL; PRAGMA foreign_keys=ON;"); }
            catch { Dispose(); throw; }
        }

        /// <summary>
        /// Every CREATE uses IF NOT EXISTS, so calling this on an existing file changes nothing.
        /// All tables except ChangeLog's Id key start their primary key with ProjectId, so one file
        /// can hold several projects. sqlite3_exec runs the whole semicolon-separated script in one
        /// call.
        /// </summary>
        internal void Initialize()
        {
            Execute(@"CREATE TABLE IF NOT EXISTS Projects(
ProjectId TEXT PRIMARY KEY, Name TEXT NOT NULL, ModelFile TEXT NOT NULL, UpdatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS Elements(
ProjectId TEXT NOT NULL, ElementId TEXT NOT NULL, Discipline TEXT, Tag TEXT, Name TEXT,
Description TEXT, Type TEXT, Area TEXT, SystemName TEXT, Material TEXT, SourceFile TEXT,
ModelPath TEXT, UpdatedUtc TEXT NOT NULL, PRIMARY KEY(ProjectId,ElementId));
CREATE TABLE IF NOT EXISTS Properties(
ProjectId TEXT NOT NULL, ElementId TEXT NOT NULL, Category TEXT NOT NULL,
PropertyName TEXT NOT NULL, DisplayName TEXT, PropertyValue TEXT,
PRIMARY KEY(ProjectId,ElementId,Category,PropertyName));
CREATE TABLE IF NOT EXISTS ChangeLog(
Id INTEGER PRIMARY KEY AUTOINCREMENT, ProjectId TEXT NOT NULL, Action TEXT NOT NULL,
Details TEXT, UserName TEXT, CreatedUtc TEXT NOT NULL);
CREATE TABLE IF NOT EXISTS CustomColumns(
ProjectId TEXT NOT NULL, ColumnName TEXT NOT NULL, DisplayOrder INTEGER NOT NULL DEFAULT 0,
PRIMARY KEY(ProjectId,ColumnName));
CREATE TABLE IF NOT EXISTS CustomValues(
ProjectId TEXT NOT NULL, ElementId TEXT NOT NULL, ColumnName TEXT NOT NULL, PropertyValue TEXT,
UpdatedUtc TEXT NOT NULL, UserName TEXT, PRIMARY KEY(ProjectId,ElementId,ColumnName));
CREATE TABLE IF NOT EXISTS Links(
ProjectId TEXT NOT NULL, LinkId TEXT NOT NULL, ElementId TEXT, Name TEXT, FilePath TEXT,
CreatedUtc TEXT NOT NULL, PRIMARY KEY(ProjectId,LinkId));
CREATE TABLE IF NOT EXISTS StatusDefinitions(
ProjectId TEXT NOT NULL, StatusId TEXT NOT NULL, Name TEXT, StatusText TEXT, ColorHex TEXT,
DisplayOrder INTEGER NOT NULL DEFAULT 0, PRIMARY KEY(ProjectId,StatusId));
CREATE TABLE IF NOT EXISTS HiddenColumns(
ProjectId TEXT NOT NULL, ColumnName TEXT NOT NULL, PRIMARY KEY(ProjectId,ColumnName));
CREATE INDEX IF NOT EXISTS IX_Elements_Project_Discipline ON Elements(ProjectId,Discipline);
CREATE INDEX IF NOT EXISTS IX_Elements_Project_Tag ON Elements(ProjectId,Tag);
CREATE INDEX IF NOT EXISTS IX_Elements_Project_Name ON Elements(ProjectId,Name);
CREATE INDEX IF NOT EXISTS IX_CustomValues_Project_Element ON CustomValues(ProjectId,ElementId);
CREATE INDEX IF NOT EXISTS IX_Links_Project_Element ON Links(ProjectId,ElementId);");
        }

        /// <summary>
        /// Runs SQL text with no parameters and ignores any rows; values must already be embedded
        /// in the text, for example via Q.
        /// </summary>
        internal void Execute(string sql)
        {
            nint statement = Utf8(sql), error = IntPtr.Zero;
            try
            {
                int result = sqlite3_exec(database, statement, null, IntPtr.Zero, out error);
                if (result != 0)
                {
                    // sqlite3_exec usually allocates its own message into error, which must be
                    // released with sqlite3_free; if none is given, the connection's last error
                    // text is used instead.
                    string message = error == IntPtr.Zero ? Error() : FromUtf8(error);
                    if (error != IntPtr.Zero) sqlite3_free(error);
                    throw new InvalidOperationException("SQLite: " + message);
                }
            }
            finally { Marshal.FreeHGlobal(statement); }
        }

        /// <summary>
        /// Returns one dictionary per result row, keyed case-insensitively by column name, with SQL
        /// NULL read as "". If the text holds several SELECTs, all their rows land in the same
        /// list.
        /// </summary>
        internal List<Dictionary<string, string>> Query(string sql)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            // sqlite3_exec calls this once per row; values and names are native arrays of count
            // char pointers. Returning 0 lets the query continue.
            Callback callback = (unused, count, values, names) =>
            {
                Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int index = 0; index < count; index++)
                {
                    // Element index of a pointer array lies at index * IntPtr.Size bytes, so 8
                    // bytes per step in a 64-bit process.
                    nint name = Marshal.ReadIntPtr(names, index * IntPtr.Size);
                    nint value = Marshal.ReadIntPtr(values, index * IntPtr.Size);
                    row[FromUtf8(name)] = value == IntPtr.Zero ? "" : FromUtf8(value);
                }
                rows.Add(row);
                return 0;
            };
            nint statement = Utf8(sql), error = IntPtr.Zero;
            try
            {
                int result = sqlite3_exec(database, statement, callback, IntPtr.Zero, out error);
                if (result != 0) throw new InvalidOperationException("SQLite: " + (error == IntPtr.Zero ? Error() : FromUtf8(error)));
            }
            finally
            {
                // The error buffer is freed here rather than in the throw path, so it is released
                // on both success and failure.
                if (error != IntPtr.Zero) sqlite3_free(error);
                Marshal.FreeHGlobal(statement);
                // Keeps the delegate alive until sqlite3_exec returns; otherwise the collector
                // could reclaim it while native code still holds its function pointer.
                GC.KeepAlive(callback);
            }
            return rows;
        }

        /// <summary>
        /// Runs one statement with its values bound as parameters (?1, ?2, ...), so no value is
        /// written into the SQL text. Null binds as NULL.
        /// </summary>
        internal void Execute(string sql, params string[] values)
        {
            // Delegates to the bound Query and discards any rows it returns.
            Query(sql, values);
        }

        /// <summary>
        /// Runs one statement with bound parameters and collects its rows the same way as
        /// Query(sql): column name to text, NULL as "".
        /// </summary>
        internal List<Dictionary<string, string>> Query(string sql, params string[] values)
        {
            List<Dictionary<string, string>> rows = new List<Dictionary<string, string>>();
            // Length -1 tells SQLite to read up to the terminator. sqlite3_prepare_v2 compiles
            // only the first statement, and tail, which points at the rest, is not used.
            nint text = Utf8(sql), statement = IntPtr.Zero, tail;
            List<nint> buffers = new List<nint>();
            try
            {
                if (sqlite3_prepare_v2(database, text, -1, out statement, out tail) != 0) throw new InvalidOperationException("SQLite: " + Error());
                // SQLite parameter numbers start at 1, so values[0] binds to ?1 and values[2] to
                // ?3.
                for (int index = 0; index < values.Length; index++)
                {
                    int bound;
                    if (values[index] == null) bound = sqlite3_bind_null(statement, index + 1);
                    else { nint value = Utf8(values[index]); buffers.Add(value); bound = sqlite3_bind_text(statement, index + 1, value, -1, IntPtr.Zero); }
                    if (bound != 0) throw new InvalidOperationException("SQLite: " + Error());
                }
                int result;
                // 100 is SQLITE_ROW and 101 SQLITE_DONE; any other code is an error.
                while ((result = sqlite3_step(statement)) == 100)
                {
                    Dictionary<string, string> row = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // The column count is read again on each row, although it is the same for
                    // every row of one statement.
                    int count = sqlite3_column_count(statement);
                    // sqlite3_column_text returns a null pointer for NULL, which FromUtf8 turns
                    // into "". If two columns share a name, the later one overwrites the earlier
                    // in the row.
                    for (int column = 0; column < count; column++) row[FromUtf8(sqlite3_column_name(statement, column))] = FromUtf8(sqlite3_column_text(statement, column));
                    rows.Add(row);
                }
                // After the loop, result holds the first code that was not a row: 101 means
                // finished, and anything else came from a failed step.
                if (result != 101) throw new InvalidOperationException("SQLite: " + Error());
            }
            finally
            {
                // The statement is finalized on every path, including a failed bind or step, and
                // before the bound buffers are released.
                if (statement != IntPtr.Zero) sqlite3_finalize(statement);
                Marshal.FreeHGlobal(text);
                // The buffers are bound as static (destructor 0), so they are freed only after
                // the statement is finalized.
                foreach (nint buffer in buffers) Marshal.FreeHGlobal(buffer);
            }
            return rows;
        }

        /// <summary>
        /// Builds a quoted SQL string literal for the raw-text paths by doubling embedded quotes;
        /// O'Neil becomes 'O''Neil', and null becomes ''.
        /// </summary>
        internal static string Q(string value)
        {
            return "'" + (value ?? "").Replace("'", "''") + "'";
        }

        /// <summary>
        /// Once Dispose has zeroed the handle, a fixed message is returned instead of calling
        /// sqlite3_errmsg.
        /// </summary>
        private string Error()
        {
            return database == IntPtr.Zero ? "Error desconocido" : FromUtf8(sqlite3_errmsg(database));
        }

        /// <summary>
        /// Allocates unmanaged memory that the caller must release with Marshal.FreeHGlobal.
        /// </summary>
        private static nint Utf8(string value)
        {
            // Appending "\0" makes a terminated C string; "ab" becomes 3 bytes, and a multi-byte
            // character such as "é" adds 2 bytes.
            byte[] bytes = Encoding.UTF8.GetBytes(value + "\0");
            nint pointer = Marshal.AllocHGlobal(bytes.Length);
            Marshal.Copy(bytes, 0, pointer, bytes.Length);
            return pointer;
        }

        /// <summary>
        /// Scans byte by byte up to the first zero to find the length, then decodes those bytes as
        /// UTF-8; a null pointer yields "".
        /// </summary>
        private static string FromUtf8(nint p)
        {
            if (p == IntPtr.Zero) return "";
            int length = 0;
            while (Marshal.ReadByte(p, length) != 0) length++;
            byte[] bytes = new byte[length];
            Marshal.Copy(p, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }

        /// <summary>
        /// Zeroing the handle after closing makes repeat calls, including those made from the
        /// constructor's failure paths, do nothing.
        /// </summary>
        public void Dispose()
        {
            if (database != IntPtr.Zero) { sqlite3_close(database); database = IntPtr.Zero; }
        }

        /// <summary>
        /// Matches the sqlite3_exec row callback: user data, column count, then the value and name
        /// pointer arrays.
        /// </summary>
        private delegate int Callback(nint data, int count, nint values, nint names);

        /// <summary>
        /// winsqlite3.dll is the SQLite library that ships with Windows. Every import uses Cdecl,
        /// matching SQLite's C calling convention.
        /// </summary>
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_open_v2(nint filename, out nint db, int flags, nint vfs);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_close(nint db);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_exec(nint db, nint sql, Callback callback, nint data, out nint error);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint sqlite3_errmsg(nint db);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void sqlite3_free(nint value);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_prepare_v2(nint db, nint sql, int length, out nint statement, out nint tail);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_text(nint statement, int index, nint value, int length, nint destructor);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_bind_null(nint statement, int index);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_step(nint statement);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_column_count(nint statement);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint sqlite3_column_name(nint statement, int column);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern nint sqlite3_column_text(nint statement, int column);
        [DllImport("winsqlite3.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sqlite3_finalize(nint statement);
    }
}
