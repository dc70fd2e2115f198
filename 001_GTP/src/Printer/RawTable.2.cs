/*
 * Holds a printable table as headed columns plus rows of plain strings. FromRadGridView builds a
 * table from a grid's visible, headed columns in display order and reads each item's values by
 * reflection along the column's UniqueName path. AddRow pads every row to the column count, so
 * later per-column reads can index any row. GetWidthOfColumn measures header and cell lines
 * through AbstractPrinter.Measure. Group splits the table into one table per distinct value of a
 * named column.
 */
using GTP.Utils;
using MigraDoc.DocumentObjectModel;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.GridView;

namespace GTP.Printer;

public class RawTable
    {
        public List<RawColumn> Columns { get; set; }
        public List<RawRow> Rows { get; set; }
        public string Heading { get; set; }

        public RawTable(List<RawColumn> columns, string heading)
        {
            // An empty column list is rejected here, so every table has at least one column.
            if (columns.Count < 1)
            {
                throw new ArgumentException("There must be at least one column", nameof(columns));
            }

            Columns = columns;
            Heading = heading;
            Rows = [];
        }

        public void AddRow(RawRow row)
        {
            // Pads short rows in place with empty strings. For example, with 3 columns a row with
            // 1 cell gets two "" cells appended; a row with more cells than columns throws
            // instead.
            if (row.Cells.Count > Columns.Count)
            {
                throw new ArgumentException("The number of cells is bigger than the number of columns", nameof(row));
            }
            while (row.Cells.Count < Columns.Count)
            {
                row.Cells.Add("");
            }
            Rows.Add(row);
        }

        public string[] GetAllCellsInColumn(int columnIndex)
        {
            List<string> allCells = [];
            foreach (RawRow rawRow in Rows)
            {
                // Relies on every row having been padded to the full column count; columnIndex
                // must be within range.
                allCells.Add(rawRow.Cells[columnIndex]);
            }
            return allCells.ToArray();
        }

        public double GetWidthOfColumn(int columnIndex, Font fontHeaderCells, Font fontCells)
        {
            double headerLength = AbstractPrinter.Measure(Columns[columnIndex].Header, fontHeaderCells);
            // Multi-line cells are split on '\n' and each line is measured on its own, with empty
            // lines dropped; "Chor\n(A12)" is measured as "Chor" and "(A12)".
            string[] cellStrings = GetAllCellsInColumn(columnIndex).SelectMany(s => s.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)).ToArray();
            // With no rows, or only empty cells, the header alone sets the width.
            if (!cellStrings.Any())
            {
                return headerLength;
            }

            double max = cellStrings.Max(s => AbstractPrinter.Measure(s, fontCells));

            // The width is the larger of the header width and the widest cell line.
            if (max <= headerLength)
            {
                return headerLength;
            }
            return max;
        }

        public List<RawTable> Group(string groupByHeader, string headingPattern)
        {
            // Takes the first column whose header matches exactly; the comparison is
            // case-sensitive.
            int colIndex = -1;
            for (int i = 0; i < Columns.Count; i++)
            {
                if (Columns[i].Header == groupByHeader)
                {
                    colIndex = i;
                    break;
                }
            }

            if (colIndex == -1)
            {
                throw new ArgumentException("Header not found", nameof(groupByHeader));
            }

            // GroupBy keeps keys in order of first appearance and keeps the rows' original order
            // inside each group.
            List<IGrouping<string, RawRow>> groups = Rows.GroupBy(r => r.Cells[colIndex]).ToList();
            List<RawTable> list = [];
            foreach (IGrouping<string, RawRow> group in groups)
            {
                // headingPattern is passed to string.Format with the key as {0}, e.g. "Klasse {0}"
                // with key "3a" gives "Klasse 3a". Every grouped table shares the same Columns
                // list and RawRow objects as this table.
                RawTable table = new RawTable(Columns, string.Format(headingPattern, group.Key))
                {
                    Rows = group.ToList()
                };
                list.Add(table);
            }

            return list;
        }

        public static RawTable FromRadGridView(RadGridView gridView, string heading)
        {
            List<GridViewColumn> columns = [];
            foreach (GridViewColumn column in gridView.Columns)
            {
                if (column.IsVisible && column.Header != null)
                {
                    // The final column != null test makes the whole condition true for any column,
                    // so every visible column with a header is kept.
                    if (column is GridViewComboBoxColumn || column is GridViewDataColumn || column is GridViewCheckBoxColumn || column != null)
                    {
                        columns.Add(column);
                    }
                }
            }

            // Sorting by DisplayIndex puts the columns in the order they appear on screen.
            List<GridViewColumn> list = columns.OrderBy((GridViewColumn c) => c.DisplayIndex).ToList();
            RawTable table = new RawTable(list.Select((GridViewColumn c) =>
                {
                    RawColumn raw = new RawColumn
                    {
                        Header = c.Header.ToString(),
                        Alignment = c is GridViewDataColumn d ? GridAlignToPrintAlign(d.TextAlignment) : GridAlignToPrintAlign(c.HeaderTextAlignment)
                    };
                    // Only the first aggregate function counts: a FunctionName starting with "Sum"
                    // gives SUM, any other name gives AVERAGE, and such columns are right-aligned.
                    if (c is GridViewDataColumn dc && dc.AggregateFunctions.FirstOrDefault() != null)
                    {
                        raw.ShouldAggregate = true;
                        raw.AggregationType = dc.AggregateFunctions.FirstOrDefault()!.FunctionName.StartsWith("Sum") ? AggregationType.SUM : AggregationType.AVERAGE;
                        raw.Alignment = ParagraphAlignment.Right;
                    }
                    return raw;
                }).ToList(), heading);

            // A 1-based counter, used only when a column named "RowPosition" yields no value.
            int rowPosition = 1;
            
            foreach (object item in gridView.Items)
            {
                RawRow row = new RawRow();
                foreach (GridViewColumn gridViewColumn in list)
                {
                    // Cells follow the sorted column list, so each row's cells line up with the
                    // table's columns.
                    object value = GetValue(item, gridViewColumn.UniqueName);
                    if (value == null)
                    {
                        if (gridViewColumn.UniqueName == "RowPosition")
                        {
                            row.Cells.Add(rowPosition.ToString());
                        }
                        else
                        {
                            row.Cells.Add("");
                        }
                    }
                    else
                    {
                        row.Cells.Add(value.ToString());
                    }
                }
                rowPosition++;
                table.AddRow(row);
            }

            return table;
        }

        private static object GetValue(object instance, string propertyName)
        {
            // Columns without a UniqueName get an empty cell.
            if (string.IsNullOrEmpty(propertyName))
            {
                return "";
            }

            object obj = instance;
            // A dotted path is followed one property at a time, e.g. "SchoolClass.Name" reads
            // SchoolClass and then Name on the result.
            string[] array = propertyName.Split('.');
            foreach (string name in array)
            {
                try
                {
                    System.Reflection.PropertyInfo? property = obj.GetType().GetProperty(name);
                    // An unknown property name ends the walk with null, which the caller turns
                    // into an empty cell.
                    if (property == null)
                    {
                        return null!;
                    }
                    obj = property.GetValue(obj, null)!;
                }
                catch (Exception)
                {
                    // An exception from a getter is treated as a null value instead of being
                    // passed on.
                    obj = null!;
                }

                if (obj == null)
                {
                    break;
                }
            }
            if (obj == null)
            {
                return null!;
            }
               
            // Enums print as their description, doubles print with two decimals in the current
            // culture (1234.5 shows as "1,234.50" under en-US), and bools print "x" for true and
            // an empty string for false.
            if (obj is Enum value2)
            {
                return value2.GetDescription();   
            }

            if (obj is double number)
            {
                return number.ToString("N2");
            }

            if (obj is bool boolField)
            {
                return boolField == false ? "" : "x";
            }

            return obj;
        }

        /// <summary>
        /// Any alignment other than Center, Left or Right falls back to Justify.
        /// </summary>
        private static ParagraphAlignment GridAlignToPrintAlign(System.Windows.TextAlignment headerTextAlignment)
        {
            return headerTextAlignment switch
            {
                System.Windows.TextAlignment.Center => ParagraphAlignment.Center,
                System.Windows.TextAlignment.Left => ParagraphAlignment.Left,
                System.Windows.TextAlignment.Right => ParagraphAlignment.Right,
                _ => ParagraphAlignment.Justify
            };
        }
    } 
