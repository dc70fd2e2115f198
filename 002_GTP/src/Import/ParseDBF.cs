using System.Data;
using System.Text;

namespace GTP.Import
{
    /// <summary>
    /// Reads a dBASE III table (.dbf) as exported by school administration programs into a
    /// DataTable: one text column per field (named as in the file), one row per record that is not
    /// marked deleted. Values are the field text without trailing blanks. Text is decoded with the
    /// code page named by the language driver byte of the header; exports without one are DOS
    /// files (code page 850).
    /// </summary>
    public static class ParseDBF
    {
        private const int FieldDescriptorSize = 32;
        private const byte HeaderTerminator = 0x0D;
        private const byte DeletedFlag = (byte)'*';
        private const byte EndOfFile = 0x1A;

        public static DataTable ReadDBF(string path)
        {
            using var stream = File.OpenRead(path);
            using var reader = new BinaryReader(stream);

            var header = reader.ReadBytes(32);
            if (header.Length < 32)
                throw new InvalidDataException("Die DBF-Datei ist zu kurz.");

            int recordCount = BitConverter.ToInt32(header, 4);
            int headerLength = BitConverter.ToInt16(header, 8);
            int recordLength = BitConverter.ToInt16(header, 10);
            var encoding = GetEncoding(header[29]);

            var fields = new List<(string Name, int Length)>();
            var table = new DataTable(Path.GetFileNameWithoutExtension(path));
            while (stream.Position + FieldDescriptorSize <= headerLength)
            {
                var descriptor = reader.ReadBytes(FieldDescriptorSize);
                if (descriptor[0] == HeaderTerminator)
                    break;

                int nameLength = Array.IndexOf(descriptor, (byte)0, 0, 11);
                var name = Encoding.ASCII.GetString(descriptor, 0, nameLength < 0 ? 11 : nameLength).Trim();
                int length = descriptor[16];
                fields.Add((name, length));
                // A name that occurs twice keeps its first column; the second gets a suffix.
                table.Columns.Add(table.Columns.Contains(name) ? $"{name}_{fields.Count}" : name, typeof(string));
            }

            stream.Position = headerLength;
            for (int r = 0; r < recordCount; r++)
            {
                var record = reader.ReadBytes(recordLength);
                if (record.Length < recordLength || record[0] == EndOfFile)
                    break;
                if (record[0] == DeletedFlag)
                    continue;

                var row = table.NewRow();
                int offset = 1;
                for (int f = 0; f < fields.Count; f++)
                {
                    row[f] = encoding.GetString(record, offset, fields[f].Length).TrimEnd(' ', '\0');
                    offset += fields[f].Length;
                }
                table.Rows.Add(row);
            }

            return table;
        }

        /// <summary>
        /// Language driver ids of dBASE/FoxPro headers; 0 and unknown ids mean DOS (850).
        /// </summary>
        private static Encoding GetEncoding(byte languageDriver)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            int codePage = languageDriver switch
            {
                0x01 => 437,
                0x02 => 850,
                0x03 or 0x57 or 0x58 or 0x59 => 1252,
                0x64 => 852,
                0x65 => 866,
                0xC8 => 1250,
                0xC9 => 1251,
                _ => 850
            };
            return Encoding.GetEncoding(codePage);
        }
    }
}
