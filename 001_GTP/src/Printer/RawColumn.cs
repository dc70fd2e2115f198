using MigraDoc.DocumentObjectModel;

namespace GTP.Printer;

/// <summary>
/// Column header text plus how it is aligned and whether it is totalled.
/// </summary>
public class RawColumn
{
    public string Header { get; set; }
    public ParagraphAlignment Alignment { get; set; }
    public bool ShouldAggregate { get; set; }
    public AggregationType AggregationType { get; set; }
}
