namespace GTP.Printer
{
    /// <summary>
    /// How a printed table column is summed up in its footer.
    /// </summary>
    public enum AggregationType
    {
        Sum,
        Count,
        Average
    }
}
