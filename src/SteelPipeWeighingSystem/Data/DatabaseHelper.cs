/*
 * Stores the steel pipe weighing data in either a SQLite file or a SQL Server database, chosen at
 * construction. The data covers weighing records, products and their specs, teams with login
 * fields, inspectors, label templates, operation logs and per-day numbering counters. The
 * constructor creates the schema, adds missing columns to existing databases, imports a default
 * label template and fills empty lookup tables from JSON files, so an instance is ready to use as
 * soon as it exists. Every public method opens its own short-lived connection through
 * GetConnection, runs commands whose parameters are added by AddParam, and disposes everything
 * before returning. SQL that differs by provider (TOP or LIMIT, T-SQL batches or INSERT OR IGNORE)
 * is chosen per call through IsSqlServer.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text.Json;
using System.Text;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using SteelPipeWeighingSystem.Models;

namespace SteelPipeWeighingSystem.Data
{
    /// <summary>
    /// 数据库助手类 - 负责钢管称重系统的数据库操作
    /// 支持SQLite/SQL Server双模式，包含完整的CRUD操作
    /// </summary>
    public class DatabaseHelper
    {
        /// <summary>
        /// Path of the SQLite database file. It is read only on the SQLite path, where it becomes
        /// the Data Source of every connection.
        /// </summary>
        private readonly string _dbPath;
        /// <summary>
        /// Compared case-sensitively with the literal "SqlServer" everywhere. Any other value,
        /// including "sqlserver", takes the SQLite branch in GetConnection and in
        /// InitializeDatabase.
        /// </summary>
        private readonly string _provider;   // "Sqlite" / "SqlServer"
        /// <summary>
        /// Read only when the provider is SqlServer. The constructor may append a connect timeout
        /// to it before any connection is opened.
        /// </summary>
        private readonly string _sqlConn;    // SQL Server 连接串

        /// <summary>
        /// The single switch the query methods check to choose T-SQL forms (TOP, LEFT, T-SQL
        /// batches) over their SQLite equivalents.
        /// </summary>
        public bool IsSqlServer => _provider == "SqlServer";

        /// <summary>
        /// Construction has side effects. It may create the database folder, then builds or
        /// migrates the schema, stores a default template and seeds lookup tables. It can therefore
        /// throw when the database cannot be reached or the schema cannot be created.
        /// </summary>
        public DatabaseHelper(string dbPath, string provider = "Sqlite", string sqlServerConn = "")
        {
            _dbPath = dbPath;
            // A null, empty or blank provider falls back to SQLite. Surrounding whitespace is
            // trimmed, so " SqlServer " still selects SQL Server.
            _provider = string.IsNullOrWhiteSpace(provider) ? "Sqlite" : provider.Trim();
            _sqlConn = sqlServerConn;
            // Looks for the substring "Timeout" in any letter case. A connection string that
            // already sets Connect Timeout or Connection Timeout is left as it is.
            if (_provider == "SqlServer" && !string.IsNullOrWhiteSpace(_sqlConn)
                && !_sqlConn.Contains("Timeout", StringComparison.OrdinalIgnoreCase))
            {
                // Trailing semicolons and spaces are stripped first so the appended option does
                // not follow an empty segment. For example, "Server=x;Database=y; " becomes
                // "Server=x;Database=y;Connect Timeout=5;". Opening an unreachable server then
                // fails after about five seconds.
                _sqlConn = _sqlConn.TrimEnd(';', ' ') + ";Connect Timeout=5;";
            }

            // The folder is created only for the exact value "Sqlite". Opening a SQLite file
            // creates a missing file but not missing parent folders, so the open would fail
            // without this step.
            if (_provider == "Sqlite")
            {
                string dir = System.IO.Path.GetDirectoryName(dbPath);
                // A bare file name has an empty directory part. In that case nothing is created
                // and the file is resolved against the working directory.
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                {
                    System.IO.Directory.CreateDirectory(dir);
                }
            }

            // 初始化数据库和表
            InitializeDatabase();
        }

        /// <summary>
        /// Returns a new connection that is not yet open on every call. Callers open it and dispose
        /// it in a using block, so no connection or transaction is shared between methods.
        /// </summary>
        private IDbConnection GetConnection()
        {
            if (_provider == "SqlServer") return new SqlConnection(_sqlConn);
            // Data Source is the only option set, so every other SQLite setting keeps the library
            // default.
            return new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={_dbPath}");
        }

        // 添加命名参数，null 写为 DBNull
        private static void AddParam(IDbCommand cmd, string name, object value)
        {
            // CreateParameter returns the provider's own parameter type, so one helper serves both
            // SqliteCommand and SqlCommand.
            IDbDataParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            // ADO.NET does not send a null Value as SQL NULL, so null is mapped to DBNull.Value.
            // Most callers already replace null strings with "" because the text columns are NOT
            // NULL.
            p.Value = value ?? DBNull.Value;
            cmd.Parameters.Add(p);
        }

        #region 数据库初始化
        /// <summary>
        /// 计算表主键下一个可用Id：取最小的未被使用的正整数（回收复用已删除记录的Id）
        /// </summary>
        private int NextId(string table)
        {
            // Opens its own connection, so the Id is computed separately from the caller's
            // connection and insert.
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // The table name is spliced into the SQL in brackets, so only the fixed table
                    // names used in this class are passed in. If Id 1 is free, the result is 1.
                    // Otherwise it is one past the lowest Id whose successor is missing. Example:
                    // Ids 1, 2, 3, 5 give candidates 3 and 5, so MIN is 3 and the result is 4. Ids
                    // 2, 3 give 1, and an empty table also gives 1.
                    cmd.CommandText = $@"
SELECT CASE WHEN EXISTS (SELECT 1 FROM [{table}] WHERE Id=1)
            THEN (SELECT MIN(a.Id)+1 FROM [{table}] a
                  WHERE NOT EXISTS (SELECT 1 FROM [{table}] b WHERE b.Id=a.Id+1))
            ELSE 1 END";
                    // ExecuteScalar returns a long on SQLite and an int on SQL Server.
                    // Convert.ToInt32 handles both.
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
        }

        /// <summary>
        /// The order matters. The tables must exist before EnsureDefaultTemplate reads
        /// LabelTemplates and before SeedData counts rows.
        /// </summary>
        private void InitializeDatabase()
        {
            if (_provider == "SqlServer") InitializeDatabaseSqlServer();
            else InitializeDatabaseSqlite();
            // Template import and seeding each swallow their own exceptions, so a missing or
            // broken seed file never stops construction. Schema creation errors above still
            // propagate to the caller.
            EnsureDefaultTemplate();
            SeedData();
        }

        // 首次运行种入默认标签模板
        private void EnsureDefaultTemplate()
        {
            // Any failure, such as an unreadable file or a failed insert, is ignored. The database
            // is then left without the default template and startup continues.
            try
            {
                // GetTemplate returns null when no row exists. A template already stored under
                // this name, even one edited later, is never overwritten; only a missing row or
                // empty content triggers the import.
                if (!string.IsNullOrEmpty(GetTemplate("新模板"))) return;
                // The JSON is read from a Templates folder beside the application's base
                // directory, not from the working directory.
                string src = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
                                                    "Templates", "新模板.json");
                if (!System.IO.File.Exists(src)) return;
                string json = System.IO.File.ReadAllText(src, Encoding.UTF8);
                // A blank file is skipped so no template row with empty content is created.
                if (string.IsNullOrWhiteSpace(json)) return;
                // SaveTemplate updates an existing row or inserts a new one, so this also fills a
                // row that exists with empty content.
                SaveTemplate("新模板", json);
            }
            catch { }
        }

        private void InitializeDatabaseSqlite()
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // The script holds several statements that run in sequence. IF NOT EXISTS
                    // makes rerunning it on an existing database a no-op, which is why columns
                    // added later are handled by the migration blocks below and not here.
                    // ScaleNumbering holds one counter row per day string, keyed by NumDate. Ids
                    // are always supplied explicitly by NextId, never left for the database to
                    // assign.
                    cmd.CommandText = @"
CREATE TABLE IF NOT EXISTS SteelPipeRecords (
    Id INTEGER PRIMARY KEY,
    ProductName TEXT NOT NULL DEFAULT '',
    Specification TEXT NOT NULL DEFAULT '',
    SteelGrade TEXT NOT NULL DEFAULT '',
    BatchNo TEXT NOT NULL DEFAULT '',
    SerialNo TEXT NOT NULL DEFAULT '',
    Quantity INTEGER NOT NULL DEFAULT 0,
    Weight REAL NOT NULL DEFAULT 0,
    Unit TEXT NOT NULL DEFAULT 'kg',
    ProductionDate TEXT NOT NULL DEFAULT '',
    Team TEXT NOT NULL DEFAULT '',
    Inspector TEXT NOT NULL DEFAULT '',
    ScaleNo TEXT NOT NULL DEFAULT '',
    ExecStandard TEXT NOT NULL DEFAULT '',
    QrCode TEXT NOT NULL DEFAULT '',
    Barcode TEXT NOT NULL DEFAULT '',
    CreateTime TEXT NOT NULL DEFAULT '',
    Remark TEXT NOT NULL DEFAULT '',
    IsPrinted INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Products (
    Id INTEGER PRIMARY KEY,
    ProductName TEXT NOT NULL DEFAULT '',
    Specification TEXT NOT NULL DEFAULT '',
    SteelGrade TEXT NOT NULL DEFAULT '',
    ExecStandard TEXT NOT NULL DEFAULT '',
    CreateTime TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS ProductSpecs (
    Id INTEGER PRIMARY KEY,
    ProductId INTEGER NOT NULL DEFAULT 0,
    Dn TEXT NOT NULL DEFAULT '',
    Od REAL NOT NULL DEFAULT 0,
    WallThickness REAL NOT NULL DEFAULT 0,
    Length REAL NOT NULL DEFAULT 0,
    DisplayText TEXT NOT NULL DEFAULT '',
    Quantity INTEGER NOT NULL DEFAULT 0,
    CreateTime TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS Teams (
    Id INTEGER PRIMARY KEY,
    TeamName TEXT NOT NULL DEFAULT '',
    Inspector TEXT NOT NULL DEFAULT '',
    Username TEXT NOT NULL DEFAULT '',
    Password TEXT NOT NULL DEFAULT '',
    CreateTime TEXT NOT NULL DEFAULT '',
    IsAdmin INTEGER NOT NULL DEFAULT 0
);

CREATE TABLE IF NOT EXISTS Inspectors (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL DEFAULT '',
    CreateTime TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS LabelTemplates (
    Id INTEGER PRIMARY KEY,
    Name TEXT NOT NULL UNIQUE,
    Content TEXT NOT NULL DEFAULT '',
    UpdateTime TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS OperationLogs (
    Id INTEGER PRIMARY KEY,
    CreateTime TEXT NOT NULL DEFAULT '',
    Username TEXT NOT NULL DEFAULT '',
    OperationType TEXT NOT NULL DEFAULT '',
    Description TEXT NOT NULL DEFAULT '',
    Result TEXT NOT NULL DEFAULT '',
    IpAddress TEXT NOT NULL DEFAULT ''
);

CREATE TABLE IF NOT EXISTS ScaleNumbering (
    NumDate TEXT NOT NULL PRIMARY KEY,
    BatchSeq INTEGER NOT NULL DEFAULT 0,
    SerialSeq INTEGER NOT NULL DEFAULT 0
);";
                    cmd.ExecuteNonQuery();

                    // Each migration has its own try block, so a failure in one does not stop the
                    // others or the constructor.
                    try
                    {
                        using (IDbCommand colCheck = conn.CreateCommand())
                        {
                            colCheck.CommandText = "PRAGMA table_info(SteelPipeRecords)";
                            using (IDataReader rdr = colCheck.ExecuteReader())
                            {
                                bool hasColumn = false;
                                while (rdr.Read())
                                {
                                    // The name match is case-sensitive and stops at the first hit.
                                    if (rdr.GetString(1) == "ScaleNo") { hasColumn = true; break; }
                                }
                                if (!hasColumn)
                                {
                                    using (IDbCommand alter = conn.CreateCommand())
                                    {
                                        // SQLite requires a default when a NOT NULL column is
                                        // added by ALTER TABLE. Existing records receive the empty
                                        // string.
                                        alter.CommandText = "ALTER TABLE SteelPipeRecords ADD COLUMN ScaleNo TEXT NOT NULL DEFAULT ''";
                                        alter.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // 迁移 ProductSpecs 表：添加 Quantity 列（存量数据库无此列时）
                    try
                    {
                        // Same pattern for ProductSpecs.Quantity. Existing specs get 0, which the
                        // Quantity>0 filter in GetSpecQuantities leaves out.
                        using (IDbCommand colCheck = conn.CreateCommand())
                        {
                            colCheck.CommandText = "PRAGMA table_info(ProductSpecs)";
                            using (IDataReader rdr = colCheck.ExecuteReader())
                            {
                                bool hasColumn = false;
                                while (rdr.Read())
                                {
                                    if (rdr.GetString(1) == "Quantity") { hasColumn = true; break; }
                                }
                                if (!hasColumn)
                                {
                                    using (IDbCommand alter = conn.CreateCommand())
                                    {
                                        alter.CommandText = "ALTER TABLE ProductSpecs ADD COLUMN Quantity INTEGER NOT NULL DEFAULT 0";
                                        alter.ExecuteNonQuery();
                                    }
                                }
                            }
                        }
                    }
                    catch { }

                    // 迁移 Teams 表：添加 Username / Password / IsAdmin 列，并将 admin 标记为管理员
                    try
                    {
                        using (IDbCommand colCheck = conn.CreateCommand())
                        {
                            colCheck.CommandText = "PRAGMA table_info(Teams)";
                            using (IDataReader rdr = colCheck.ExecuteReader())
                            {
                                // Unlike the single-column checks, this loop does not stop early,
                                // because three flags must be collected in one pass over the
                                // columns.
                                bool hasUser = false, hasPwd = false, hasAdmin = false;
                                while (rdr.Read())
                                {
                                    string col = rdr.GetString(1);
                                    if (col == "Username") hasUser = true;
                                    if (col == "Password") hasPwd = true;
                                    if (col == "IsAdmin") hasAdmin = true;
                                }
                                // Existing teams receive an empty Username and Password.
                                if (!hasUser)
                                {
                                    using (IDbCommand alter = conn.CreateCommand())
                                    {
                                        alter.CommandText = "ALTER TABLE Teams ADD COLUMN Username TEXT NOT NULL DEFAULT ''";
                                        alter.ExecuteNonQuery();
                                    }
                                }
                                if (!hasPwd)
                                {
                                    using (IDbCommand alter = conn.CreateCommand())
                                    {
                                        alter.CommandText = "ALTER TABLE Teams ADD COLUMN Password TEXT NOT NULL DEFAULT ''";
                                        alter.ExecuteNonQuery();
                                    }
                                }
                                // Checked after Username, so the Username column exists by the
                                // time the admin update below runs.
                                if (!hasAdmin)
                                {
                                    using (IDbCommand alter = conn.CreateCommand())
                                    {
                                        alter.CommandText = "ALTER TABLE Teams ADD COLUMN IsAdmin INTEGER NOT NULL DEFAULT 0";
                                        alter.ExecuteNonQuery();
                                        // The admin flag is set only in the same run that adds
                                        // IsAdmin. On later startups a user named 'admin' is not
                                        // promoted again, and flags changed through UpdateTeam are
                                        // kept.
                                        using (IDbCommand upd = conn.CreateCommand())
                                        {
                                            upd.CommandText = "UPDATE Teams SET IsAdmin=1 WHERE Username='admin'";
                                            upd.ExecuteNonQuery();
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch { }
                }
            }
        }

        // SQL Server 初始化：与 SQLite 同结构，存量库补齐缺失列
        private void InitializeDatabaseSqlServer()
        {
            // One connection serves all create and alter statements of this provider.
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                // Each statement guards itself against sys.tables, so rerunning is harmless.
                // Column types mirror the SQLite schema: NVARCHAR for text, FLOAT for REAL, INT
                // for INTEGER. Dates remain text in the same formats.
                string[] createTableSqls =
                {
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='SteelPipeRecords') CREATE TABLE SteelPipeRecords (\n" +
                        "    Id INT PRIMARY KEY, ProductName NVARCHAR(200) NOT NULL DEFAULT '', Specification NVARCHAR(200) NOT NULL DEFAULT '',\n" +
                        "    SteelGrade NVARCHAR(100) NOT NULL DEFAULT '', BatchNo NVARCHAR(100) NOT NULL DEFAULT '', SerialNo NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    Quantity INT NOT NULL DEFAULT 0, Weight FLOAT NOT NULL DEFAULT 0, Unit NVARCHAR(20) NOT NULL DEFAULT 'kg',\n" +
                        "    ProductionDate NVARCHAR(32) NOT NULL DEFAULT '', Team NVARCHAR(100) NOT NULL DEFAULT '', Inspector NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    ScaleNo NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    ExecStandard NVARCHAR(200) NOT NULL DEFAULT '', QrCode NVARCHAR(MAX) NOT NULL DEFAULT '', Barcode NVARCHAR(MAX) NOT NULL DEFAULT '',\n" +
                        "    CreateTime NVARCHAR(32) NOT NULL DEFAULT '', Remark NVARCHAR(MAX) NOT NULL DEFAULT '', IsPrinted INT NOT NULL DEFAULT 0)",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='Products') CREATE TABLE Products (\n" +
                        "    Id INT PRIMARY KEY, ProductName NVARCHAR(200) NOT NULL DEFAULT '', Specification NVARCHAR(200) NOT NULL DEFAULT '',\n" +
                        "    SteelGrade NVARCHAR(100) NOT NULL DEFAULT '', ExecStandard NVARCHAR(200) NOT NULL DEFAULT '', CreateTime NVARCHAR(32) NOT NULL DEFAULT '')",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='ProductSpecs') CREATE TABLE ProductSpecs (\n" +
                        "    Id INT PRIMARY KEY, ProductId INT NOT NULL DEFAULT 0, Dn NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    Od FLOAT NOT NULL DEFAULT 0, WallThickness FLOAT NOT NULL DEFAULT 0, Length FLOAT NOT NULL DEFAULT 0,\n" +
                        "    DisplayText NVARCHAR(200) NOT NULL DEFAULT '', Quantity INT NOT NULL DEFAULT 0, CreateTime NVARCHAR(32) NOT NULL DEFAULT '')",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='Teams') CREATE TABLE Teams (\n" +
                        "    Id INT PRIMARY KEY, TeamName NVARCHAR(200) NOT NULL DEFAULT '', Inspector NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    Username NVARCHAR(100) NOT NULL DEFAULT '', Password NVARCHAR(200) NOT NULL DEFAULT '',\n" +
                        "    CreateTime NVARCHAR(32) NOT NULL DEFAULT '', IsAdmin INT NOT NULL DEFAULT 0)",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='Inspectors') CREATE TABLE Inspectors (\n" +
                        "    Id INT PRIMARY KEY, Name NVARCHAR(200) NOT NULL DEFAULT '', CreateTime NVARCHAR(32) NOT NULL DEFAULT '')",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='LabelTemplates') CREATE TABLE LabelTemplates (\n" +
                        "    Id INT PRIMARY KEY, Name NVARCHAR(200) NOT NULL UNIQUE, Content NVARCHAR(MAX) NOT NULL DEFAULT '', UpdateTime NVARCHAR(32) NOT NULL DEFAULT '')",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='OperationLogs') CREATE TABLE OperationLogs (\n" +
                        "    Id INT PRIMARY KEY, CreateTime NVARCHAR(32) NOT NULL DEFAULT '', Username NVARCHAR(100) NOT NULL DEFAULT '',\n" +
                        "    OperationType NVARCHAR(50) NOT NULL DEFAULT '', Description NVARCHAR(500) NOT NULL DEFAULT '',\n" +
                        "    Result NVARCHAR(20) NOT NULL DEFAULT '', IpAddress NVARCHAR(50) NOT NULL DEFAULT '')",
                    "IF NOT EXISTS (SELECT 1 FROM sys.tables WHERE name='ScaleNumbering') CREATE TABLE ScaleNumbering (\n" +
                        "    NumDate NVARCHAR(8) PRIMARY KEY, BatchSeq INT NOT NULL DEFAULT 0, SerialSeq INT NOT NULL DEFAULT 0)"
                };
                // Each CREATE TABLE is wrapped in its own IF, so they run as separate commands.
                foreach (string sql in createTableSqls)
                {
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        cmd.CommandText = sql;
                        cmd.ExecuteNonQuery();
                    }
                }
                // 存量库补列：SteelPipeRecords.ScaleNo
                try
                {
                    // COL_LENGTH returns NULL when the column is missing, which makes the ALTER
                    // conditional. On this provider only ScaleNo and ProductSpecs.Quantity are
                    // added to existing tables; the Teams login columns exist only in a Teams
                    // table created by the script above.
                    using (IDbCommand alter = conn.CreateCommand())
                    {
                        alter.CommandText = "IF COL_LENGTH('dbo.SteelPipeRecords','ScaleNo') IS NULL ALTER TABLE SteelPipeRecords ADD ScaleNo NVARCHAR(100) NOT NULL DEFAULT ''";
                        alter.ExecuteNonQuery();
                    }
                }
                catch { }
                // 存量库补列：ProductSpecs.Quantity
                try
                {
                    using (IDbCommand alter = conn.CreateCommand())
                    {
                        alter.CommandText = "IF COL_LENGTH('dbo.ProductSpecs','Quantity') IS NULL ALTER TABLE ProductSpecs ADD Quantity INT NOT NULL DEFAULT 0";
                        alter.ExecuteNonQuery();
                    }
                }
                catch { }
            }
        }
        #endregion

        #region 种子数据（空库迁移：从 json 导入产品/规格/人员/班组）
        /// <summary>
        /// 空库首次启动：若关键表为空，从 Data/Seed/*.json 导入
        /// </summary>
        private void SeedData()
        {
            // Any exception, including malformed JSON, ends seeding for the remaining tables. Rows
            // already inserted stay.
            try
            {
                // Seed files are looked up under Data/Seed in the application's base directory. If
                // that folder is missing, nothing is seeded.
                string seedDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "Seed");
                if (!System.IO.Directory.Exists(seedDir)) return;
                // A table is seeded only when it has zero rows. That happens on the first start,
                // and again only if the table is later emptied completely.
                if (RowCount("Products") == 0) SeedTableFromJson(System.IO.Path.Combine(seedDir, "products.json"), "Products");
                if (RowCount("ProductSpecs") == 0) SeedTableFromJson(System.IO.Path.Combine(seedDir, "specs.json"), "ProductSpecs");
                if (RowCount("Inspectors") == 0) SeedTableFromJson(System.IO.Path.Combine(seedDir, "inspectors.json"), "Inspectors");
                // The Teams file supplies every column value, including login fields, which are
                // stored exactly as written in the file.
                if (RowCount("Teams") == 0) SeedTableFromJson(System.IO.Path.Combine(seedDir, "teams.json"), "Teams");
            }
            catch { }
        }

        // 表行数查询；异常时返回 1 防止误判为空库
        private int RowCount(string table)
        {
            // Returning 1 on any error makes SeedData treat the table as populated, so a failed
            // count never triggers an import into a table that may hold data.
            try
            {
                // The table name is concatenated into the SQL. Callers pass only the fixed names
                // listed in SeedData.
                using (IDbConnection c = GetConnection()) { c.Open(); using (IDbCommand cmd = c.CreateCommand()) { cmd.CommandText = "SELECT COUNT(*) FROM " + table; return Convert.ToInt32(cmd.ExecuteScalar()); } }
            }
            catch { return 1; }
        }

        /// <summary>
        /// Expects a JSON array of flat objects whose keys are column names of the target table.
        /// Each object becomes one INSERT.
        /// </summary>
        private void SeedTableFromJson(string jsonPath, string table)
        {
            // A missing or blank file inserts nothing.
            if (!System.IO.File.Exists(jsonPath)) return;
            string json = System.IO.File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return;
            // Deserialize throws on malformed JSON or on a top level that is not an array of
            // objects. SeedData's catch absorbs that exception.
            var arr = System.Text.Json.JsonSerializer.Deserialize<List<Dictionary<string, System.Text.Json.JsonElement>>>(json);
            // A literal null or an empty array inserts nothing.
            if (arr == null || arr.Count == 0) return;
            using (IDbConnection c = GetConnection())
            {
                c.Open();
                // Rows share one connection but no transaction. If a row fails, the rows before it
                // stay committed and the exception ends this file.
                foreach (var row in arr)
                {
                    // A fresh command per row keeps parameters from building up across rows.
                    using (IDbCommand cmd = c.CreateCommand())
                    {
                        var cols = new List<string>();
                        var parms = new List<string>();
                        int i = 0;
                        // Parameters are numbered @p0, @p1 and so on in the object's key order, so
                        // the column list and the value list stay aligned. For {"Id":1,"Name":"x"}
                        // the SQL becomes INSERT INTO Inspectors ([Id],[Name]) VALUES (@p0,@p1).
                        foreach (var kv in row)
                        {
                            var p = cmd.CreateParameter();
                            p.ParameterName = "@p" + i;
                            switch (kv.Value.ValueKind)
                            {
                                // Every JSON number is sent as a double, Ids included. Integer
                                // columns rely on the database converting a value such as 3.0 into
                                // 3.
                                case System.Text.Json.JsonValueKind.Number: p.Value = kv.Value.GetDouble(); break;
                                case System.Text.Json.JsonValueKind.String: p.Value = kv.Value.GetString() ?? ""; break;
                                // JSON booleans become 1 or 0, the form used by the IsAdmin and
                                // IsPrinted columns.
                                case System.Text.Json.JsonValueKind.True: p.Value = 1; break;
                                case System.Text.Json.JsonValueKind.False: p.Value = 0; break;
                                // JSON null, arrays and objects are all sent as DBNull.
                                default: p.Value = DBNull.Value; break;
                            }
                            cmd.Parameters.Add(p);
                            // Keys are bracketed so column names are taken literally. A key with
                            // no matching column makes the INSERT throw.
                            cols.Add("[" + kv.Key + "]");
                            parms.Add("@p" + i);
                            i++;
                        }
                        cmd.CommandText = $"INSERT INTO {table} ({string.Join(",", cols)}) VALUES ({string.Join(",", parms)})";
                        cmd.ExecuteNonQuery();
                    }
                }
            }
        }

        #endregion

        #region 规格关联查询（按产品+规格显示该规格所有数量）
        /// <summary>
        /// Reads the spec catalogue rather than weighing history. Any error yields an empty list,
        /// never null.
        /// </summary>
        public List<int> GetSpecQuantities(int productId, string specText)
        {
            var result = new List<int>();
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // DISTINCT plus Quantity>0 removes duplicates and the default 0 of specs
                        // without a quantity. Example: spec rows with quantities 10, 0, 6, 10 give
                        // [6, 10].
                        cmd.CommandText = "SELECT DISTINCT Quantity FROM ProductSpecs WHERE ProductId=@pid AND DisplayText=@spec AND Quantity>0 ORDER BY Quantity";
                        AddParam(cmd, "@pid", productId);
                        // A null spec text is searched as "", since DisplayText is never NULL in
                        // the table.
                        AddParam(cmd, "@spec", specText ?? "");
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read()) result.Add(rdr.GetInt32(0));
                        }
                    }
                }
            }
            catch { }
            return result;
        }

        /// <summary>获取历史称重记录中该规格所有不同的数量值（去重，按已存记录兜底）</summary>
        public List<int> GetQuantitiesBySpec(string productName, string specText)
        {
            var result = new List<int>();
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // Matches on product name and specification text as stored on past
                        // weighing records, not on a product Id. This covers quantities that were
                        // weighed but never entered in the catalogue.
                        cmd.CommandText = "SELECT DISTINCT Quantity FROM SteelPipeRecords WHERE ProductName=@pname AND Specification=@spec AND Quantity>0 ORDER BY Quantity";
                        AddParam(cmd, "@pname", productName ?? "");
                        AddParam(cmd, "@spec", specText ?? "");
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read()) result.Add(rdr.GetInt32(0));
                        }
                    }
                }
            }
            catch { }
            return result;
        }
        #endregion

        #region CRUD操作
        /// <summary>
        /// 插入称重记录
        /// </summary>
        public int InsertRecord(SteelPipeRecord record)
        {
            // The Id is computed before the insert, on a separate connection. The same value is
            // written to the row and returned to the caller.
            int newId = NextId("SteelPipeRecords");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO SteelPipeRecords
(Id,ProductName,Specification,SteelGrade,BatchNo,SerialNo,Quantity,Weight,Unit,
 ProductionDate,Team,Inspector,ScaleNo,ExecStandard,QrCode,Barcode,CreateTime,Remark,IsPrinted)
VALUES
(@Id,@ProductName,@Specification,@SteelGrade,@BatchNo,@SerialNo,@Quantity,@Weight,@Unit,
 @ProductionDate,@Team,@Inspector,@ScaleNo,@ExecStandard,@QrCode,@Barcode,@CreateTime,@Remark,@IsPrinted)";
                    // Parameters are matched by name, so adding @Id before the SetParams group
                    // does not need to follow the column order in the SQL.
                    AddParam(cmd, "@Id", newId);
                    SetParams(cmd, record);
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        /// <summary>
        /// 更新称重记录
        /// </summary>
        public bool UpdateRecord(SteelPipeRecord record)
        {
            // Overwrites every column, including CreateTime and IsPrinted, with the values held by
            // the record. A partly filled record would therefore clear or reset the other fields.
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE SteelPipeRecords SET
 ProductName=@ProductName,Specification=@Specification,SteelGrade=@SteelGrade,
 BatchNo=@BatchNo,SerialNo=@SerialNo,Quantity=@Quantity,Weight=@Weight,Unit=@Unit,
 ProductionDate=@ProductionDate,Team=@Team,Inspector=@Inspector,ScaleNo=@ScaleNo,ExecStandard=@ExecStandard,
 QrCode=@QrCode,Barcode=@Barcode,CreateTime=@CreateTime,Remark=@Remark,IsPrinted=@IsPrinted
WHERE Id=@Id";
                    SetParams(cmd, record);
                    // Id only selects the row and is never changed.
                    AddParam(cmd, "@Id", record.Id);
                    // False when no record has that Id.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        /// <summary>取当天批次号末4位的最大值</summary>
        public int GetMaxBatchSequence(string yyyyMMdd)
        {
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // MAX compares text. With fixed-width suffixes such as 0009 and 0010, that
                        // matches numeric order.
                        cmd.CommandText = "SELECT MAX(BatchNo) FROM SteelPipeRecords WHERE BatchNo LIKE @p";
                        AddParam(cmd, "@p", yyyyMMdd + "%");
                        object v = cmd.ExecuteScalar();
                        // MAX over no rows yields NULL, so a day with no records returns 0.
                        if (v == null || v == DBNull.Value) return 0;
                        string s = Convert.ToString(v) ?? "";
                        if (s.Length <= 8) return 0;
                        // Everything after the first 8 characters is parsed. Example: the day
                        // string followed by 0012 gives 12. A non-numeric tail or any exception
                        // gives 0.
                        return int.TryParse(s.Substring(8), out int n) ? n : 0;
                    }
                }
            }
            catch { return 0; }
        }

        public int GetMaxSerialSequence(string yyyyMMdd)
        {
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // Only the first 8 characters are matched against the day string, while
                        // the numeric suffix is read after 14 characters.
                        cmd.CommandText = "SELECT MAX(SerialNo) FROM SteelPipeRecords WHERE SerialNo LIKE @p";
                        AddParam(cmd, "@p", yyyyMMdd + "%");
                        object v = cmd.ExecuteScalar();
                        if (v == null || v == DBNull.Value) return 0;
                        string s = Convert.ToString(v) ?? "";
                        if (s.Length <= 14) return 0;
                        // Example: an 18-character serial number ending in 0007 gives 7. A serial
                        // of 14 characters or fewer gives 0.
                        return int.TryParse(s.Substring(14), out int n) ? n : 0;
                    }
                }
            }
            catch { return 0; }
        }

        /// <summary>
        /// 取号：递增当日计数器，返回下一个批次序号与流水序号（替代"读MAX再+1"）。
        /// 计数器基线取当日记录中最大值，兼容升级前的存量数据。
        /// </summary>
        public (int, int) GetNextNumbering(string yyyyMMdd)
        {
            // Returns (batch, serial) for the given day string and raises both stored counters by
            // one on every call. The first call for a day takes the highest suffixes already found
            // in SteelPipeRecords as the baseline.
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                if (IsSqlServer)
                {
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // The UPDATE writes the incremented value to both the column and @n in one
                        // statement. When the day has no row, @n stays NULL and the IF branch
                        // runs. It computes the highest recorded batch suffix plus one, then
                        // inserts the row with SerialSeq at the current serial maximum, not plus
                        // one. The serial increment is left to the second batch.
                        cmd.CommandText = @"
DECLARE @n INT;
UPDATE ScaleNumbering SET @n = BatchSeq = BatchSeq + 1 WHERE NumDate = @d;
IF @n IS NULL BEGIN
  SELECT @n = ISNULL(MAX(CAST(SUBSTRING(BatchNo, 9, 4) AS INT)), 0) + 1 FROM SteelPipeRecords WHERE BatchNo LIKE @d + '%';
  INSERT INTO ScaleNumbering (NumDate, BatchSeq, SerialSeq)
  SELECT @d, @n, ISNULL(MAX(CAST(SUBSTRING(SerialNo, 15, 4) AS INT)), 0) FROM SteelPipeRecords WHERE SerialNo LIKE @d + '%';
END
SELECT @n AS BatchSeq";
                        // The same @d is used both for the key match and for the LIKE prefix built
                        // as @d + '%'.
                        AddParam(cmd, "@d", yyyyMMdd);
                        int batch;
                        // Both branches of the batch end with SELECT @n, so exactly one row is
                        // read.
                        using (IDataReader rdr = cmd.ExecuteReader()) { rdr.Read(); batch = rdr.GetInt32(0); }
                        using (IDbCommand upd = conn.CreateCommand())
                        {
                            // By this point the day row normally exists, so this only raises
                            // SerialSeq. Its IF branch inserts with BatchSeq 0 only if the row is
                            // still missing.
                            upd.CommandText = @"
DECLARE @m INT;
UPDATE ScaleNumbering SET @m = SerialSeq = SerialSeq + 1 WHERE NumDate = @d;
IF @m IS NULL BEGIN
  SELECT @m = ISNULL(MAX(CAST(SUBSTRING(SerialNo, 15, 4) AS INT)), 0) + 1 FROM SteelPipeRecords WHERE SerialNo LIKE @d + '%';
  INSERT INTO ScaleNumbering (NumDate, BatchSeq, SerialSeq) VALUES (@d, 0, @m);
END
SELECT @m AS SerialSeq";
                            AddParam(upd, "@d", yyyyMMdd);
                            int serial;
                            using (IDataReader rdr = upd.ExecuteReader()) { rdr.Read(); serial = rdr.GetInt32(0); }
                            // Example: no counter row yet, and the records' highest suffixes are
                            // batch 0004 and serial 0020. The first batch returns 5 and inserts
                            // (5, 20). The second raises SerialSeq to 21, so the result is (5,
                            // 21).
                            return (batch, serial);
                        }
                    }
                }
                // 建当日计数行（基线取记录中最大值）
                using (IDbCommand ins = conn.CreateCommand())
                {
                    // NumDate is the primary key, so INSERT OR IGNORE does nothing once the day
                    // row exists. The baseline stored is the current maximum, not the maximum plus
                    // one, because both updates below add one.
                    ins.CommandText = @"
INSERT OR IGNORE INTO ScaleNumbering (NumDate, BatchSeq, SerialSeq)
SELECT @d,
 IFNULL((SELECT MAX(CAST(SUBSTR(BatchNo, 9, 4) AS INTEGER)) FROM SteelPipeRecords WHERE BatchNo LIKE @d || '%'), 0),
 IFNULL((SELECT MAX(CAST(SUBSTR(SerialNo, 15, 4) AS INTEGER)) FROM SteelPipeRecords WHERE SerialNo LIKE @d || '%'), 0)";
                    AddParam(ins, "@d", yyyyMMdd);
                    ins.ExecuteNonQuery();
                }
                // 第一步：递增批次号
                using (IDbCommand updBatch = conn.CreateCommand())
                {
                    // Both counters rise on every call, even when the caller uses only one of the
                    // two numbers.
                    updBatch.CommandText = "UPDATE ScaleNumbering SET BatchSeq = BatchSeq + 1 WHERE NumDate = @d";
                    AddParam(updBatch, "@d", yyyyMMdd);
                    updBatch.ExecuteNonQuery();
                }
                // 第二步：递增流水号
                using (IDbCommand updSerial = conn.CreateCommand())
                {
                    updSerial.CommandText = "UPDATE ScaleNumbering SET SerialSeq = SerialSeq + 1 WHERE NumDate = @d";
                    AddParam(updSerial, "@d", yyyyMMdd);
                    updSerial.ExecuteNonQuery();
                }
                // 第三步：读回当前值
                using (IDbCommand sel = conn.CreateCommand())
                {
                    // Example: records up to batch 0004 and serial 0020 with no counter row. The
                    // insert stores (4, 20), the updates make it (5, 21), and that pair is
                    // returned here. The next call returns (6, 22).
                    sel.CommandText = "SELECT BatchSeq, SerialSeq FROM ScaleNumbering WHERE NumDate = @d";
                    AddParam(sel, "@d", yyyyMMdd);
                    using (IDataReader rdr = sel.ExecuteReader())
                    {
                        if (rdr.Read()) return (rdr.GetInt32(0), rdr.GetInt32(1));
                    }
                }
                // Fallback used only when no row is read back for the day.
                return (1, 1);
            }
        }

        /// <summary>
        /// 查询称重记录
        /// </summary>
        public List<SteelPipeRecord> QueryRecords(
            string keyword = null, string batchNo = null,
            DateTime? startDate = null, DateTime? endDate = null,
            int limit = 200000)
        {
            // Returns matching records with the newest Id first, capped at limit rows. Each filter
            // is added only when its argument is given.
            var results = new List<SteelPipeRecord>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // SQL Server 用 TOP 限制条数，SQLite 用 LIMIT
                    string sql = IsSqlServer ? "SELECT TOP (@limit) * FROM SteelPipeRecords WHERE 1=1"
                                             : "SELECT * FROM SteelPipeRecords WHERE 1=1";
                    // A null or blank keyword adds no text filter.
                    if (!string.IsNullOrWhiteSpace(keyword))
                    {
                        // One @kw parameter serves all eight LIKE comparisons. Named parameters
                        // allow this on both providers.
                        sql += " AND (ProductName LIKE @kw OR Specification LIKE @kw OR BatchNo LIKE @kw OR SerialNo LIKE @kw OR SteelGrade LIKE @kw OR Team LIKE @kw OR Inspector LIKE @kw OR Remark LIKE @kw)";
                        // The keyword is wrapped in % so it matches anywhere inside a field.
                        AddParam(cmd, "@kw", $"%{keyword}%");
                    }
                    if (!string.IsNullOrWhiteSpace(batchNo))
                    {
                        sql += " AND BatchNo=@batch";
                        AddParam(cmd, "@batch", batchNo);
                    }
                    // CreateTime is stored as yyyy-MM-dd HH:mm:ss text, so plain string comparison
                    // follows chronological order.
                    if (startDate.HasValue)
                    {
                        sql += " AND CreateTime>=@start";
                        // The time part of startDate is ignored; the range starts at the beginning
                        // of that day.
                        AddParam(cmd, "@start", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
                    }
                    if (endDate.HasValue)
                    {
                        sql += " AND CreateTime<=@end";
                        // The end bound runs to the last second of endDate's day, so using the
                        // same date for start and end covers that whole day.
                        AddParam(cmd, "@end", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
                    }
                    // SQLite requires LIMIT after ORDER BY, so it is appended last. The SQL Server
                    // text already has TOP at its start.
                    if (!IsSqlServer) sql += " ORDER BY Id DESC LIMIT @limit";
                    else sql += " ORDER BY Id DESC";
                    // Added for both providers, since both SQL texts use @limit.
                    AddParam(cmd, "@limit", limit);
                    cmd.CommandText = sql;
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read()) results.Add(MapRecord(rdr));
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// 根据ID查询
        /// </summary>
        public SteelPipeRecord GetRecordById(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Id is the primary key, so at most one row can match; TOP or LIMIT only caps
                    // the read.
                    cmd.CommandText = IsSqlServer ? "SELECT TOP 1 * FROM SteelPipeRecords WHERE Id=@Id" : "SELECT * FROM SteelPipeRecords WHERE Id=@Id LIMIT 1";
                    AddParam(cmd, "@Id", id);
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read()) return MapRecord(rdr);
                        // Null when no record has that Id.
                        return null;
                    }
                }
            }
        }

        /// <summary>
        /// 统计
        /// </summary>
        public (int count, decimal totalWeight) GetStatistics(DateTime? startDate = null, DateTime? endDate = null)
        {
            // Without dates the totals cover every record.
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // COALESCE turns the sum of an empty match into 0 instead of NULL, so
                    // GetDouble below never meets NULL.
                    string sql = "SELECT COUNT(*), COALESCE(SUM(Weight),0) FROM SteelPipeRecords WHERE 1=1";
                    if (startDate.HasValue)
                    {
                        sql += " AND CreateTime>=@start";
                        AddParam(cmd, "@start", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
                    }
                    if (endDate.HasValue)
                    {
                        sql += " AND CreateTime<=@end";
                        AddParam(cmd, "@end", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
                    }
                    cmd.CommandText = sql;
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        if (rdr.Read())
                        {
                            int count = rdr.GetInt32(0);
                            // A sum over REAL or FLOAT comes back as a double and is converted to
                            // decimal, the same way MapRecord converts Weight.
                            decimal total = Convert.ToDecimal(rdr.GetDouble(1));
                            return (count, total);
                        }
                        // An aggregate query always returns one row, so this return only guards
                        // the read.
                        return (0, 0);
                    }
                }
            }
        }

        /// <summary>
        /// 按维度分组统计（服务端聚合）：返回该维度下每个桶的记录数/合计/均重/最大/最小
        /// groupBy: Team | Day | ProductName | Specification | SteelGrade
        /// </summary>
        public List<GroupStat> GetGroupStatistics(string groupBy,
            DateTime? startDate = null, DateTime? endDate = null)
        {
            // groupBy selects one of a fixed set of SQL expressions, so the caller's string never
            // reaches the SQL. Any unknown value falls back to grouping by Team.
            string groupExpr;
            switch (groupBy)
            {
                // The first 10 characters of CreateTime are the yyyy-MM-dd date, so each bucket is
                // one calendar day.
                case "Day": groupExpr = IsSqlServer ? "LEFT(CreateTime,10)" : "SUBSTR(CreateTime,1,10)"; break;
                // Empty names are gathered under a placeholder label instead of an empty group
                // name, so GroupName is never "".
                case "ProductName": groupExpr = "COALESCE(NULLIF(ProductName,''), '(空)')"; break;
                case "Specification": groupExpr = "COALESCE(NULLIF(Specification,''), '(空)')"; break;
                case "SteelGrade": groupExpr = "COALESCE(NULLIF(SteelGrade,''), '(空)')"; break;
                default: groupExpr = "COALESCE(NULLIF(Team,''), '(空)')"; break; // Team
            }
            // Each row holds the count, then the sum, average, maximum and minimum of Weight, then
            // the sum of Quantity, each COALESCEd to 0. The full expression is repeated in GROUP
            // BY because SQL Server does not accept the select alias there.
            string sql = $"SELECT {groupExpr} AS GrpName, COUNT(*), COALESCE(SUM(Weight),0), COALESCE(AVG(Weight),0), COALESCE(MAX(Weight),0), COALESCE(MIN(Weight),0), COALESCE(SUM(Quantity),0) FROM SteelPipeRecords WHERE 1=1";
            if (startDate.HasValue) sql += " AND CreateTime>=@start";
            if (endDate.HasValue) sql += " AND CreateTime<=@end";
            // Sorts the heaviest buckets first.
            sql += $" GROUP BY {groupExpr} ORDER BY SUM(Weight) DESC";

            var list = new List<GroupStat>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = sql;
                    // Each parameter is added only when the matching clause was appended above.
                    if (startDate.HasValue) AddParam(cmd, "@start", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
                    if (endDate.HasValue) AddParam(cmd, "@end", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // Fields are read by position, so their order must follow the SELECT
                            // list built above.
                            list.Add(new GroupStat
                            {
                                GroupName = rdr.GetString(0),
                                RecordCount = rdr.GetInt32(1),
                                TotalWeight = Convert.ToDecimal(rdr.GetDouble(2)),
                                AvgWeight = Convert.ToDecimal(rdr.GetDouble(3)),
                                MaxWeight = Convert.ToDecimal(rdr.GetDouble(4)),
                                MinWeight = Convert.ToDecimal(rdr.GetDouble(5)),
                                TotalQuantity = rdr.GetInt32(6)
                            });
                        }
                    }
                }
            }
            // 计算每行占比（相对该维度下的总重量）
            decimal sum = 0;
            // The sum over all buckets equals the total weight in the date range, because every
            // record falls into exactly one bucket.
            foreach (var g in list) sum += g.TotalWeight;
            if (sum > 0)
            {
                // Example: buckets of 300 and 100 give Percent 0.75 and 0.25. When the total is 0,
                // Percent keeps its default.
                foreach (var g in list) g.Percent = (double)(g.TotalWeight / sum);
            }
            return list;
        }

        /// <summary>
        /// Shared by InsertRecord and UpdateRecord. Null text falls back to "" (Unit to "kg")
        /// because the columns are NOT NULL.
        /// </summary>
        private void SetParams(IDbCommand cmd, SteelPipeRecord r)
        {
            AddParam(cmd, "@ProductName", r.ProductName ?? "");
            AddParam(cmd, "@Specification", r.Specification ?? "");
            AddParam(cmd, "@SteelGrade", r.SteelGrade ?? "");
            AddParam(cmd, "@BatchNo", r.BatchNo ?? "");
            AddParam(cmd, "@SerialNo", r.SerialNo ?? "");
            AddParam(cmd, "@Quantity", r.Quantity);
            // The decimal Weight is cast to double to match the REAL or FLOAT column.
            AddParam(cmd, "@Weight", (double)r.Weight);
            AddParam(cmd, "@Unit", r.Unit ?? "kg");
            // Dates are stored as fixed-format text. ProductionDate keeps only the date, while
            // CreateTime keeps seconds, which the date-range filters compare against.
            AddParam(cmd, "@ProductionDate", r.ProductionDate.ToString("yyyy-MM-dd"));
            AddParam(cmd, "@Team", r.Team ?? "");
            AddParam(cmd, "@Inspector", r.Inspector ?? "");
            AddParam(cmd, "@ScaleNo", r.ScaleNo ?? "");
            AddParam(cmd, "@ExecStandard", r.ExecStandard ?? "");
            AddParam(cmd, "@QrCode", r.QrCode ?? "");
            AddParam(cmd, "@Barcode", r.Barcode ?? "");
            AddParam(cmd, "@CreateTime", r.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"));
            AddParam(cmd, "@Remark", r.Remark ?? "");
            // The boolean is stored as the integer 1 or 0.
            AddParam(cmd, "@IsPrinted", r.IsPrinted ? 1 : 0);
        }

        /// <summary>
        /// Columns are looked up by name, so the column order of SELECT * does not matter. Only
        /// ScaleNo is read in a way that tolerates a missing column.
        /// </summary>
        private SteelPipeRecord MapRecord(IDataReader rdr)
        {
            // Date text that fails to parse becomes the current time instead of throwing.
            // IsPrinted is true only for the stored value 1.
            return new SteelPipeRecord
            {
                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                ProductName = rdr.GetString(rdr.GetOrdinal("ProductName")),
                Specification = rdr.GetString(rdr.GetOrdinal("Specification")),
                SteelGrade = rdr.GetString(rdr.GetOrdinal("SteelGrade")),
                BatchNo = rdr.GetString(rdr.GetOrdinal("BatchNo")),
                SerialNo = rdr.GetString(rdr.GetOrdinal("SerialNo")),
                Quantity = rdr.GetInt32(rdr.GetOrdinal("Quantity")),
                Weight = Convert.ToDecimal(rdr.GetDouble(rdr.GetOrdinal("Weight"))),
                Unit = rdr.GetString(rdr.GetOrdinal("Unit")),
                ProductionDate = DateTime.TryParse(rdr.GetString(rdr.GetOrdinal("ProductionDate")), out var pd) ? pd : DateTime.Now,
                Team = rdr.GetString(rdr.GetOrdinal("Team")),
                Inspector = rdr.GetString(rdr.GetOrdinal("Inspector")),
                ScaleNo = GetOrDefault(rdr, "ScaleNo"),
                ExecStandard = rdr.GetString(rdr.GetOrdinal("ExecStandard")),
                QrCode = rdr.GetString(rdr.GetOrdinal("QrCode")),
                Barcode = rdr.GetString(rdr.GetOrdinal("Barcode")),
                CreateTime = DateTime.TryParse(rdr.GetString(rdr.GetOrdinal("CreateTime")), out var ct) ? ct : DateTime.Now,
                Remark = rdr.GetString(rdr.GetOrdinal("Remark")),
                IsPrinted = rdr.GetInt32(rdr.GetOrdinal("IsPrinted")) == 1
            };
        }

        /// <summary>读列，旧库尚无该列时返回空串（兼容旧版数据库）</summary>
        private static string GetOrDefault(IDataReader rdr, string column)
        {
            // GetOrdinal throws when the result set has no such column. That case and a NULL value
            // both yield "".
            try
            {
                int ord = rdr.GetOrdinal(column);
                return rdr.IsDBNull(ord) ? "" : rdr.GetString(ord);
            }
            catch { return ""; }
        }
        #endregion

        #region 删除记录
        public bool DeleteRecord(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // A deleted Id becomes free, and NextId hands it out again on a later insert.
                    cmd.CommandText = "DELETE FROM SteelPipeRecords WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
        #endregion

        #region 标记打印
        public bool MarkRecordPrinted(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Only sets the flag. Returns false when no record has that Id.
                    cmd.CommandText = "UPDATE SteelPipeRecords SET IsPrinted=1 WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
        #endregion

        #region 标签模板
        public void SaveTemplate(string name, string content)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Works as an upsert by name: the UPDATE runs first, so saving an existing
                    // name replaces its content and timestamp.
                    cmd.CommandText = "UPDATE LabelTemplates SET Content=@content, UpdateTime=@time WHERE Name=@name";
                    AddParam(cmd, "@name", name);
                    AddParam(cmd, "@content", content);
                    AddParam(cmd, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    int rows = cmd.ExecuteNonQuery();
                    // An insert happens only when no row matched the name. Name is UNIQUE, so one
                    // row exists per template name.
                    if (rows == 0)
                    {
                        using (IDbCommand cmd2 = conn.CreateCommand())
                        {
                            cmd2.CommandText = "INSERT INTO LabelTemplates (Id,Name,Content,UpdateTime) VALUES (@id,@name,@content,@time)";
                            // NextId opens a second connection while this one is still open.
                            AddParam(cmd2, "@id", NextId("LabelTemplates"));
                            AddParam(cmd2, "@name", name);
                            AddParam(cmd2, "@content", content);
                            AddParam(cmd2, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                            cmd2.ExecuteNonQuery();
                        }
                    }
                }
            }
        }

        public string GetTemplate(string name)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "SELECT Content FROM LabelTemplates WHERE Name=@name";
                    AddParam(cmd, "@name", name);
                    // Null when the name does not exist; otherwise the stored Content text.
                    return cmd.ExecuteScalar()?.ToString();
                }
            }
        }

        public string GetLatestTemplate()
        {
            // 取最近保存的模板
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // UpdateTime is yyyy-MM-dd HH:mm:ss text, so descending text order puts the
                    // newest save first. Saves within the same second tie.
                    cmd.CommandText = IsSqlServer ? "SELECT TOP 1 Content FROM LabelTemplates ORDER BY UpdateTime DESC"
                                                  : "SELECT Content FROM LabelTemplates ORDER BY UpdateTime DESC LIMIT 1";
                    // Null when the table has no templates.
                    return cmd.ExecuteScalar()?.ToString();
                }
            }
        }

        public List<string> GetTemplateNames()
        {
            var list = new List<string>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Names are returned in ascending order and are unique, because of the UNIQUE
                    // constraint.
                    cmd.CommandText = "SELECT Name FROM LabelTemplates ORDER BY Name";
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read()) list.Add(rdr.GetString(0));
                        return list;
                    }
                }
            }
        }

        public bool DeleteTemplate(string name)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Returns false when no template has that name.
                    cmd.CommandText = "DELETE FROM LabelTemplates WHERE Name=@name";
                    AddParam(cmd, "@name", name);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
        #endregion

        #region 产品信息
        public List<ProductInfo> GetAllProducts()
        {
            var list = new List<ProductInfo>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Only the five product fields are mapped; CreateTime is not read.
                    cmd.CommandText = "SELECT * FROM Products ORDER BY ProductName";
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(new ProductInfo
                            {
                                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                                ProductName = rdr.GetString(rdr.GetOrdinal("ProductName")),
                                Specification = rdr.GetString(rdr.GetOrdinal("Specification")),
                                SteelGrade = rdr.GetString(rdr.GetOrdinal("SteelGrade")),
                                ExecStandard = rdr.GetString(rdr.GetOrdinal("ExecStandard"))
                            });
                        }
                    }
                }
            }
            return list;
        }

        public int InsertProduct(ProductInfo p)
        {
            // Takes the smallest free Id, so Ids of deleted products are reused.
            int newId = NextId("Products");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO Products (Id,ProductName,Specification,SteelGrade,ExecStandard,CreateTime)
VALUES (@id,@name,@spec,@grade,@std,@time)";
                    AddParam(cmd, "@id", newId);
                    AddParam(cmd, "@name", p.ProductName ?? "");
                    AddParam(cmd, "@spec", p.Specification ?? "");
                    AddParam(cmd, "@grade", p.SteelGrade ?? "");
                    AddParam(cmd, "@std", p.ExecStandard ?? "");
                    AddParam(cmd, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        public bool UpdateProduct(ProductInfo p)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
UPDATE Products SET ProductName=@name,Specification=@spec,SteelGrade=@grade,
ExecStandard=@std WHERE Id=@id";
                    AddParam(cmd, "@name", p.ProductName ?? "");
                    AddParam(cmd, "@spec", p.Specification ?? "");
                    AddParam(cmd, "@grade", p.SteelGrade ?? "");
                    AddParam(cmd, "@std", p.ExecStandard ?? "");
                    AddParam(cmd, "@id", p.Id);
                    // CreateTime is left unchanged by updates. Returns false when the Id does not
                    // exist.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public bool DeleteProduct(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Products WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    bool result = cmd.ExecuteNonQuery() > 0;
                    // Specs are removed only when the product row existed and was deleted. The
                    // removal runs on a second connection opened by DeleteSpecsByProduct.
                    if (result) DeleteSpecsByProduct(id);
                    return result;
                }
            }
        }

        public List<ProductSpec> GetSpecsByProduct(int productId)
        {
            var list = new List<ProductSpec>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Ordered by Id, which follows insertion order except where NextId filled a
                    // gap left by a deleted spec.
                    cmd.CommandText = "SELECT * FROM ProductSpecs WHERE ProductId=@pid ORDER BY Id";
                    AddParam(cmd, "@pid", productId);
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read()) list.Add(MapSpec(rdr));
                    }
                }
            }
            return list;
        }

        public int InsertSpec(ProductSpec s)
        {
            // Uses the same gap-filling Id as the other inserts.
            int newId = NextId("ProductSpecs");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO ProductSpecs (Id,ProductId,Dn,Od,WallThickness,Length,DisplayText,Quantity,CreateTime)
VALUES (@id,@pid,@dn,@od,@wt,@len,@text,@qty,@time)";
                    AddParam(cmd, "@id", newId);
                    AddParam(cmd, "@pid", s.ProductId);
                    AddParam(cmd, "@dn", s.Dn ?? "");
                    AddParam(cmd, "@od", s.Od);
                    AddParam(cmd, "@wt", s.WallThickness);
                    AddParam(cmd, "@len", s.Length);
                    // DisplayText is the value GetSpecQuantities matches against.
                    AddParam(cmd, "@text", s.DisplayText);
                    AddParam(cmd, "@qty", s.Quantity);
                    AddParam(cmd, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        public bool UpdateSpec(ProductSpec s)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // ProductId is not in the SET list, so an update keeps a spec under its
                    // original product.
                    cmd.CommandText = "UPDATE ProductSpecs SET Dn=@dn,Od=@od,WallThickness=@wt,Length=@len,DisplayText=@text,Quantity=@qty WHERE Id=@id";
                    AddParam(cmd, "@dn", s.Dn ?? "");
                    AddParam(cmd, "@od", s.Od);
                    AddParam(cmd, "@wt", s.WallThickness);
                    AddParam(cmd, "@len", s.Length);
                    AddParam(cmd, "@text", s.DisplayText);
                    AddParam(cmd, "@qty", s.Quantity);
                    AddParam(cmd, "@id", s.Id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public bool DeleteSpec(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM ProductSpecs WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    // Returns false when no spec has that Id.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public void DeleteSpecsByProduct(int productId)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Removes every spec of the product and returns nothing, so no count of
                    // removed rows is reported.
                    cmd.CommandText = "DELETE FROM ProductSpecs WHERE ProductId=@pid";
                    AddParam(cmd, "@pid", productId);
                    cmd.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Od, WallThickness and Length are read as doubles to match the REAL and FLOAT columns.
        /// </summary>
        private static ProductSpec MapSpec(IDataReader rdr)
        {
            return new ProductSpec
            {
                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                ProductId = rdr.GetInt32(rdr.GetOrdinal("ProductId")),
                Dn = rdr.GetString(rdr.GetOrdinal("Dn")),
                Od = rdr.GetDouble(rdr.GetOrdinal("Od")),
                WallThickness = rdr.GetDouble(rdr.GetOrdinal("WallThickness")),
                Length = rdr.GetDouble(rdr.GetOrdinal("Length")),
                DisplayText = rdr.GetString(rdr.GetOrdinal("DisplayText")),
                Quantity = rdr.GetInt32(rdr.GetOrdinal("Quantity"))
            };
        }
        #endregion

        #region 班组管理
        public List<TeamInfo> GetAllTeams()
        {
            var list = new List<TeamInfo>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Teams are sorted by name.
                    cmd.CommandText = "SELECT * FROM Teams ORDER BY TeamName";
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            var t = new TeamInfo
                            {
                                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                                TeamName = rdr.GetString(rdr.GetOrdinal("TeamName")),
                                Inspector = rdr.GetString(rdr.GetOrdinal("Inspector"))
                            };
                            // The three login fields are read in separate try blocks. A database
                            // missing any of them still returns teams, with those properties left
                            // at their defaults.
                            try { t.Username = rdr.GetString(rdr.GetOrdinal("Username")); } catch { }
                            try { t.Password = rdr.GetString(rdr.GetOrdinal("Password")); } catch { }
                            try { t.IsAdmin = rdr.GetInt32(rdr.GetOrdinal("IsAdmin")) != 0; } catch { }
                            list.Add(t);
                        }
                    }
                }
            }
            return list;
        }

        // 按用户名查询（登录用，避免加载全表）
        public TeamInfo GetTeamByUsername(string username)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Username is not unique in the schema, so with duplicates the first row the
                    // database returns is used.
                    cmd.CommandText = IsSqlServer ? "SELECT TOP 1 * FROM Teams WHERE Username=@u" : "SELECT * FROM Teams WHERE Username=@u LIMIT 1";
                    AddParam(cmd, "@u", username ?? "");
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        // Null when no team has that username.
                        if (!rdr.Read()) return null;
                        var t = new TeamInfo
                        {
                            Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                            TeamName = rdr.GetString(rdr.GetOrdinal("TeamName")),
                            Inspector = rdr.GetString(rdr.GetOrdinal("Inspector"))
                        };
                        // Same column-tolerant reads as GetAllTeams.
                        try { t.Username = rdr.GetString(rdr.GetOrdinal("Username")); } catch { }
                        try { t.Password = rdr.GetString(rdr.GetOrdinal("Password")); } catch { }
                        try { t.IsAdmin = rdr.GetInt32(rdr.GetOrdinal("IsAdmin")) != 0; } catch { }
                        return t;
                    }
                }
            }
        }

        // 按用户名前缀查候选（用于登录框下拉；参数化防注入）
        public List<string> GetUsernamesLike(string prefix, int limit = 8)
        {
            var list = new List<string>();
            // A blank prefix returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(prefix)) return list;
            try
            {
                using (IDbConnection conn = GetConnection())
                {
                    conn.Open();
                    using (IDbCommand cmd = conn.CreateCommand())
                    {
                        // LIKE 通配符转义，防 _ / % 被当通配符
                        string pref = prefix.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
                        // In the C# literal, '\\' becomes ESCAPE '\' in SQL. The prefix has
                        // backslash replaced first so the escapes added afterwards are not
                        // doubled. Example: "a_b" becomes "a\_b", searched as "a\_b%", so the
                        // underscore matches only itself.
                        if (IsSqlServer)
                            cmd.CommandText = "SELECT TOP (@n) Username FROM Teams WHERE Username LIKE @p ESCAPE '\\' ORDER BY Username";
                        else cmd.CommandText = "SELECT Username FROM Teams WHERE Username LIKE @p ESCAPE '\\' ORDER BY Username LIMIT @n";
                        AddParam(cmd, "@p", pref + "%");
                        // Caps the number of suggestions, 8 by default, through TOP or LIMIT.
                        AddParam(cmd, "@n", limit);
                        using (IDataReader rdr = cmd.ExecuteReader())
                        {
                            while (rdr.Read()) list.Add(rdr.GetString(0));
                        }
                    }
                }
            }
            catch { }
            return list;
        }

        public int InsertTeam(TeamInfo t)
        {
            // Uses the same gap-filling Id as the other inserts.
            int newId = NextId("Teams");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO Teams (Id,TeamName,Inspector,Username,Password,IsAdmin,CreateTime)
VALUES (@id,@name,@inspector,@username,@password,@isadmin,@time)";
                    AddParam(cmd, "@id", newId);
                    AddParam(cmd, "@name", t.TeamName ?? "");
                    AddParam(cmd, "@inspector", t.Inspector ?? "");
                    AddParam(cmd, "@username", t.Username ?? "");
                    // The password is stored as passed in.
                    AddParam(cmd, "@password", t.Password ?? "");
                    AddParam(cmd, "@isadmin", t.IsAdmin ? 1 : 0);
                    AddParam(cmd, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        public bool UpdateTeam(TeamInfo t)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Overwrites every login field, including IsAdmin, with the values on the
                    // object.
                    cmd.CommandText = "UPDATE Teams SET TeamName=@name,Inspector=@inspector,Username=@username,Password=@password,IsAdmin=@isadmin WHERE Id=@id";
                    AddParam(cmd, "@name", t.TeamName ?? "");
                    AddParam(cmd, "@inspector", t.Inspector ?? "");
                    AddParam(cmd, "@username", t.Username ?? "");
                    AddParam(cmd, "@password", t.Password ?? "");
                    AddParam(cmd, "@isadmin", t.IsAdmin ? 1 : 0);
                    AddParam(cmd, "@id", t.Id);
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public bool DeleteTeam(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Teams WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    // Returns false when no team has that Id.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
        #endregion

        #region 检验员管理
        public List<InspectorInfo> GetAllInspectors()
        {
            var list = new List<InspectorInfo>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Inspectors are sorted by name.
                    cmd.CommandText = "SELECT * FROM Inspectors ORDER BY Name";
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            list.Add(new InspectorInfo
                            {
                                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                                Name = rdr.GetString(rdr.GetOrdinal("Name"))
                            });
                        }
                    }
                }
            }
            return list;
        }

        public int InsertInspector(InspectorInfo insp)
        {
            // Uses the same gap-filling Id as the other inserts.
            int newId = NextId("Inspectors");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO Inspectors (Id,Name,CreateTime)
VALUES (@id,@name,@time)";
                    AddParam(cmd, "@id", newId);
                    AddParam(cmd, "@name", insp.Name ?? "");
                    AddParam(cmd, "@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        public bool UpdateInspector(InspectorInfo insp)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "UPDATE Inspectors SET Name=@name WHERE Id=@id";
                    AddParam(cmd, "@name", insp.Name ?? "");
                    AddParam(cmd, "@id", insp.Id);
                    // Only Name can change.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }

        public bool DeleteInspector(int id)
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM Inspectors WHERE Id=@id";
                    AddParam(cmd, "@id", id);
                    // Returns false when no inspector has that Id.
                    return cmd.ExecuteNonQuery() > 0;
                }
            }
        }
        #endregion

        #region 操作日志
        public int InsertOperationLog(OperationLog log)
        {
            // Because NextId reuses gaps, log Ids do not always grow. After ClearOperationLogs the
            // numbering starts again at 1.
            int newId = NextId("OperationLogs");
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = @"
INSERT INTO OperationLogs (Id,CreateTime,Username,OperationType,Description,Result,IpAddress)
VALUES (@id,@time,@user,@type,@desc,@result,@ip)";
                    AddParam(cmd, "@id", newId);
                    // The time comes from the log object, not from the clock at insert time.
                    AddParam(cmd, "@time", log.CreateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                    AddParam(cmd, "@user", log.Username ?? "");
                    AddParam(cmd, "@type", log.OperationType ?? "");
                    AddParam(cmd, "@desc", log.Description ?? "");
                    AddParam(cmd, "@result", log.Result ?? "");
                    AddParam(cmd, "@ip", log.IpAddress ?? "");
                    cmd.ExecuteNonQuery();
                    return newId;
                }
            }
        }

        public List<OperationLog> QueryOperationLogs(
            string username = null, string operationType = null,
            DateTime? startDate = null, DateTime? endDate = null, int limit = 1000)
        {
            var results = new List<OperationLog>();
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    // Same TOP or LIMIT split as QueryRecords, with the newest Id first.
                    string sql = IsSqlServer ? "SELECT TOP (@limit) * FROM OperationLogs WHERE 1=1" : "SELECT * FROM OperationLogs WHERE 1=1";
                    if (!string.IsNullOrWhiteSpace(username))
                    {
                        sql += " AND Username LIKE @user";
                        // The username filter matches any part of the name.
                        AddParam(cmd, "@user", $"%{username}%");
                    }
                    if (!string.IsNullOrWhiteSpace(operationType))
                    {
                        // The operation type must match exactly.
                        sql += " AND OperationType=@type";
                        AddParam(cmd, "@type", operationType);
                    }
                    if (startDate.HasValue)
                    {
                        sql += " AND CreateTime>=@start";
                        AddParam(cmd, "@start", startDate.Value.ToString("yyyy-MM-dd 00:00:00"));
                    }
                    if (endDate.HasValue)
                    {
                        sql += " AND CreateTime<=@end";
                        AddParam(cmd, "@end", endDate.Value.ToString("yyyy-MM-dd 23:59:59"));
                    }
                    // LIMIT must follow ORDER BY in SQLite, so it is appended after the filters.
                    if (!IsSqlServer) sql += " ORDER BY Id DESC LIMIT @limit";
                    else sql += " ORDER BY Id DESC";
                    // Added for both providers, since both SQL texts use @limit.
                    AddParam(cmd, "@limit", limit);
                    cmd.CommandText = sql;
                    using (IDataReader rdr = cmd.ExecuteReader())
                    {
                        while (rdr.Read())
                        {
                            // A CreateTime that fails to parse becomes the current time instead of
                            // throwing.
                            results.Add(new OperationLog
                            {
                                Id = rdr.GetInt32(rdr.GetOrdinal("Id")),
                                CreateTime = DateTime.TryParse(rdr.GetString(rdr.GetOrdinal("CreateTime")), out var ct) ? ct : DateTime.Now,
                                Username = rdr.GetString(rdr.GetOrdinal("Username")),
                                OperationType = rdr.GetString(rdr.GetOrdinal("OperationType")),
                                Description = rdr.GetString(rdr.GetOrdinal("Description")),
                                Result = rdr.GetString(rdr.GetOrdinal("Result")),
                                IpAddress = rdr.GetString(rdr.GetOrdinal("IpAddress"))
                            });
                        }
                    }
                }
            }
            return results;
        }

        public int ClearOperationLogs()
        {
            using (IDbConnection conn = GetConnection())
            {
                conn.Open();
                using (IDbCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = "DELETE FROM OperationLogs";
                    // Returns the number of rows deleted. The next log entry gets Id 1 through
                    // NextId.
                    return cmd.ExecuteNonQuery();
                }
            }
        }
        #endregion

    }
}
