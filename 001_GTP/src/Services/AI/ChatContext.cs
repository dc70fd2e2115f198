using GTP.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
namespace GTP.Services.AI;

public class ChatContext
{
    /// <summary>
    /// Null means nothing of that kind is selected in the chat; the same holds for the other
    /// nullable selection ids.
    /// </summary>
    public int? SelectedStudentId { get; set; }
    public int? SelectedOfferingId { get; set; }
    public int? SelectedClassId { get; set; }
    public int? SelectedTeacherId { get; set; }
    public string? CurrentView { get; set; }
    /// <summary>
    /// Starts as an empty dictionary, so callers can add entries without a null check.
    /// </summary>
    public Dictionary<string, object> AdditionalData { get; set; } = new();
    /// <summary>
    /// Local time, captured when the context is created rather than when it is used.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}

// EVENT HANDLER TYPES
// ===================

public class ChatBotStatusChangedEventArgs : EventArgs
{
    public ChatBotStatus OldStatus { get; set; }
    public ChatBotStatus NewStatus { get; set; }
    public string? Message { get; set; }
    public Exception? Exception { get; set; }
}

// RESULT TYPES
// ============

public class QueryResult
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public string FormattedResult { get; set; } = string.Empty;
    /// <summary>
    /// Rows of cell values; RowCount is set separately and is not derived from this array.
    /// </summary>
    public object[][]? Data { get; set; }
    public string[]? ColumnNames { get; set; }
    public int RowCount { get; set; }
}

public class InstallationResult
{
    public bool Success { get; set; }
    public string? Message { get; set; }
    public Exception? Exception { get; set; }
    public InstallationStep CompletedStep { get; set; }
}

public class InstallationProgress
{
    public InstallationStep CurrentStep { get; set; }
    public int ProgressPercentage { get; set; }
    public string? StatusMessage { get; set; }
    /// <summary>
    /// Left null when the byte counts are not known; TotalBytes is null in the same way.
    /// </summary>
    public long? DownloadedBytes { get; set; }
    public long? TotalBytes { get; set; }
}

public class InstallationStatus
{
    public bool OllamaInstalled { get; set; }
    public bool OllamaRunning { get; set; }
    public bool ModelAvailable { get; set; }
    public string? OllamaVersion { get; set; }
    public string[]? AvailableModels { get; set; }
    public bool ReadyToUse { get; set; }
    public string? StatusMessage { get; set; }
}
