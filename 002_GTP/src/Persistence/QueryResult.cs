/*
 * The result of a raw SQL query (IDataService.ExecuteQueryAsync): column names and rows of cell
 * values, read by column name. Also the JSON shape the remote data service answers with, so the
 * lists are settable.
 */
using System.Globalization;
using System.Text.Json;

namespace GTP.Services
{
    public class QueryResult
    {
        public bool IsSuccess { get; set; } = true;
        public string? ErrorMessage { get; set; }
        public List<string> ColumnNames { get; set; } = new();
        public List<List<object?>> Rows { get; set; } = new();

        public int RowCount => Rows.Count;
        public int ColumnCount => ColumnNames.Count;
        public bool IsEmpty => RowCount == 0;

        /// <summary>
        /// The cell of the named column (case-insensitive); null for NULL or an unknown column.
        /// </summary>
        public object? GetValue(int row, string columnName)
        {
            var index = ColumnNames.FindIndex(c => string.Equals(c, columnName, StringComparison.OrdinalIgnoreCase));
            if (index < 0 || row < 0 || row >= Rows.Count || index >= Rows[row].Count)
                return null;
            var value = Rows[row][index];
            if (value is JsonElement json)
            {
                value = json.ValueKind switch
                {
                    JsonValueKind.Null or JsonValueKind.Undefined => null,
                    JsonValueKind.String => json.GetString(),
                    JsonValueKind.Number => json.TryGetInt64(out var l) ? l : json.GetDouble(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    _ => json.GetRawText()
                };
            }
            return value is DBNull ? null : value;
        }

        /// <summary>
        /// The cell converted to T (SQLite gives whole numbers as long, so an int column is
        /// converted); defaultValue for NULL.
        /// </summary>
        public T GetValue<T>(int row, string columnName, T defaultValue = default)
        {
            var value = GetValue(row, columnName);
            if (value == null)
                return defaultValue;
            if (value is T typed)
                return typed;
            var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (target.IsEnum)
                return (T)Enum.ToObject(target, Convert.ToInt64(value, CultureInfo.InvariantCulture));
            return (T)Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
        }
    }
}
