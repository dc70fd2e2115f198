/*
 * Brings a database file to the schema this version expects: creates every missing table (a new
 * file gets all of them), adds the columns an older file lacks and creates the tables that only
 * the program's raw SQL uses (AttendanceEntries, CourseRecords). Runs at every start and after the
 * sample school script; each step only adds, so running it again changes nothing.
 */
using GTPPersistence.Repositories.Context;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.Extensions.Logging;

namespace GTPPersistence.Services
{
    public class SchemaUpgradeService
    {
        /// <summary>
        /// Tables written only through raw SQL, with their columns (name, definition) for adding
        /// to an older table.
        /// </summary>
        private static readonly (string Table, string Create, (string Column, string Definition)[] Columns)[] RawTables =
        {
            ("AttendanceEntries",
             "CREATE TABLE IF NOT EXISTS \"AttendanceEntries\" (\"Id\" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
             "\"StudentId\" INTEGER NOT NULL REFERENCES \"Students\" (\"Id\") ON DELETE CASCADE, \"Date\" TEXT NOT NULL, " +
             "\"Status\" INTEGER NOT NULL, \"EventTime\" TEXT NULL, \"Reason\" TEXT NULL, \"RecordedBy\" TEXT NULL, " +
             "\"RecordedAt\" TEXT NULL, \"RowVersion\" INTEGER NOT NULL DEFAULT 1, UNIQUE (\"StudentId\", \"Date\"))",
             new[] { ("EventTime", "TEXT NULL"), ("Reason", "TEXT NULL"), ("RecordedBy", "TEXT NULL"),
                     ("RecordedAt", "TEXT NULL"), ("RowVersion", "INTEGER NOT NULL DEFAULT 1") }),
            ("CourseRecords",
             "CREATE TABLE IF NOT EXISTS \"CourseRecords\" (\"Id\" INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT, " +
             "\"StudentId\" INTEGER NOT NULL REFERENCES \"Students\" (\"Id\") ON DELETE CASCADE, " +
             "\"OfferingId\" INTEGER NOT NULL REFERENCES \"Offerings\" (\"Id\") ON DELETE CASCADE, \"Date\" TEXT NOT NULL, " +
             "\"Participation\" INTEGER NULL, \"Engagement\" INTEGER NULL, \"Note\" TEXT NULL, \"RecordedBy\" TEXT NULL, " +
             "\"RecordedAt\" TEXT NULL, \"RowVersion\" INTEGER NOT NULL DEFAULT 1)",
             new[] { ("Participation", "INTEGER NULL"), ("Engagement", "INTEGER NULL"), ("Note", "TEXT NULL"),
                     ("RecordedBy", "TEXT NULL"), ("RecordedAt", "TEXT NULL"), ("RowVersion", "INTEGER NOT NULL DEFAULT 1") })
        };

        private readonly ApplicationDbContext _context;
        private readonly ILogger<SchemaUpgradeService>? _logger;

        public SchemaUpgradeService(ApplicationDbContext context, ILogger<SchemaUpgradeService>? logger = null)
        {
            _context = context;
            _logger = logger;
        }

        public async Task EnsureSchemaUpToDateAsync()
        {
            var database = _context.Database;
            // The connection is opened once for all steps because ReadNamesAsync runs its command
            // on GetDbConnection without opening it and needs it open. The finally block closes it
            // even when a step throws.
            await database.OpenConnectionAsync();
            try
            {
                // This snapshot is taken before anything is created and is not updated afterwards,
                // so the raw-table check further down still sees the tables as they were at the
                // start of this run.
                var tables = await GetTablesAsync();

                // The model's own script gives every table with its keys, foreign keys and
                // indexes; only the statements for missing tables are run.
                var created = new List<string>();
                // GenerateCreateScript returns the whole model script as one text; splitting on
                // ';' with trimming yields one statement each, and empty pieces are dropped.
                foreach (var statement in database.GenerateCreateScript()
                    .Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // Only CREATE TABLE and CREATE ... INDEX statements are acted on; any other
                    // statement in the script is skipped.
                    if (statement.StartsWith("CREATE TABLE", StringComparison.OrdinalIgnoreCase))
                    {
                        // The table name is the first double-quoted token. For example, CREATE
                        // TABLE "Students" ( ... splits on '"' so that index 1 is Students.
                        var table = statement.Split('"')[1];
                        if (tables.Contains(table))
                            continue;
                        await database.ExecuteSqlRawAsync(statement);
                        // Tables created here already have every model column, so the column pass
                        // below skips them by this list.
                        created.Add(table);
                        _logger?.LogInformation("Tabelle {Table} angelegt", table);
                    }
                    else if (statement.StartsWith("CREATE ", StringComparison.OrdinalIgnoreCase) && statement.Contains(" INDEX ", StringComparison.OrdinalIgnoreCase))
                    {
                        // Index statements run for every table, new or old. For example, CREATE
                        // UNIQUE INDEX "IX_A" becomes CREATE UNIQUE INDEX IF NOT EXISTS "IX_A",
                        // which does nothing where the index is already present.
                        await database.ExecuteSqlRawAsync(statement.Replace(" INDEX ", " INDEX IF NOT EXISTS "));
                    }
                }

                // Columns a newer version added to an existing table.
                foreach (var entityType in _context.Model.GetEntityTypes())
                {
                    // GetTableName is null for an entity type mapped to no table; such types have
                    // no columns to add.
                    var table = entityType.GetTableName();
                    if (table == null || created.Contains(table))
                        continue;
                    var storeObject = StoreObjectIdentifier.Table(table);
                    var columns = await GetColumnsAsync(table);
                    foreach (var property in entityType.GetProperties())
                    {
                        // GetColumnName gives null for a property not stored in this table. The
                        // lookup is case-insensitive, so a column differing only in case counts as
                        // present.
                        var column = property.GetColumnName(storeObject);
                        if (column == null || columns.Contains(column))
                            continue;
                        await AddColumnAsync(table, column, ColumnDefinition(property));
                    }
                }

                // A missing raw table gets its full CREATE statement. An existing one gets only
                // the listed columns it lacks; the Id, key and Date columns are absent from the
                // lists and are never added.
                foreach (var raw in RawTables)
                {
                    if (!tables.Contains(raw.Table))
                    {
                        await database.ExecuteSqlRawAsync(raw.Create);
                        _logger?.LogInformation("Tabelle {Table} angelegt", raw.Table);
                        continue;
                    }
                    var columns = await GetColumnsAsync(raw.Table);
                    foreach (var (column, definition) in raw.Columns.Where(c => !columns.Contains(c.Column)))
                    {
                        await AddColumnAsync(raw.Table, column, definition);
                    }
                }
            }
            finally
            {
                await database.CloseConnectionAsync();
            }
        }

        /// <summary>
        /// SQLite adds a NOT NULL column only with a constant default; rows of an entity table
        /// get their real LastModified stamp from EnsureOptimisticLockingAsync.
        /// </summary>
        private static string ColumnDefinition(IProperty property)
        {
            var type = property.GetColumnType();
            // A nullable column needs no default and gets, for example, "TEXT NULL".
            if (property.IsColumnNullable())
                return $"{type} NULL";
            var clrType = Nullable.GetUnderlyingType(property.ClrType) ?? property.ClrType;
            // The DateTime test comes first, so a non-null DateTime stored as TEXT gets the date
            // literal, not ''. For example, TEXT gives "TEXT NOT NULL DEFAULT ''", while an
            // INTEGER such as an int or bool gives "INTEGER NOT NULL DEFAULT 0".
            var defaultValue = clrType == typeof(DateTime) ? "'0001-01-01 00:00:00'"
                : type == "TEXT" ? "''"
                : type == "BLOB" ? "X''"
                : "0";
            return $"{type} NOT NULL DEFAULT {defaultValue}";
        }

        private async Task AddColumnAsync(string table, string column, string definition)
        {
            // Table and column names are double-quoted, so names that match SQL keywords still
            // work; SQLite appends the new column at the end of the table.
            await _context.Database.ExecuteSqlRawAsync($"ALTER TABLE \"{table}\" ADD COLUMN \"{column}\" {definition}");
            _logger?.LogInformation("Spalte {Table}.{Column} ergänzt", table, column);
        }

        /// <summary>
        /// sqlite_master lists every table in the file, including SQLite's own tables, which are
        /// never compared with model names.
        /// </summary>
        private async Task<HashSet<string>> GetTablesAsync()
            => await ReadNamesAsync("SELECT name FROM sqlite_master WHERE type = 'table'");

        private async Task<HashSet<string>> GetColumnsAsync(string table)
            => await ReadNamesAsync($"SELECT name FROM pragma_table_info('{table}')");

        private async Task<HashSet<string>> ReadNamesAsync(string sql)
        {
            // The set ignores case because SQLite treats identifiers case-insensitively, so
            // "rowversion" and "RowVersion" are the same column.
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using var command = _context.Database.GetDbConnection().CreateCommand();
            command.CommandText = sql;
            using var reader = await command.ExecuteReaderAsync();
            while (await reader.ReadAsync())
                names.Add(reader.GetString(0));
            return names;
        }
    }
}
