/*
 * Carries the outcome of a query: a success flag and optional error text, a formatted text form,
 * and optionally the raw rows as object arrays with column names and a row count.
 */
using GTP.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GTP.Services.AI;

// RESULT TYPES
// ============

public class QueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string FormattedResult { get; set; } = string.Empty;
    public object[][]? Data { get; set; }
    public string[]? ColumnNames { get; set; }
    public int RowCount { get; set; }
}
