/*
 * One table row of cell strings, starting with an empty list.
 */
namespace GTP.Printer;

public class RawRow
{
    public List<string> Cells { get; set; }

    public RawRow()
    {
        Cells = [];
    }
}
