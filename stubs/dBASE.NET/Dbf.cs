// Stand-in for the dBASE.NET package, which the package registry here does not serve. It reads
// dBASE III (.dbf-style) files with just the members LinFileReader calls: Dbf.Read, Fields,
// Records, DbfField.Name and DbfRecord[field]. Numeric fields come back as double, logical
// fields as bool, date fields as DateTime, character fields as text without trailing padding;
// blank values come back as null.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace dBASE.NET;

public class DbfField
{
    public string Name { get; internal set; } = string.Empty;
    internal char Type { get; set; }
    internal int Length { get; set; }
    internal int Offset { get; set; }
}

public class DbfRecord
{
    private readonly Dictionary<DbfField, object?> _values = new();

    internal DbfRecord(byte[] data, IEnumerable<DbfField> fields)
    {
        foreach (var field in fields)
        {
            var text = Encoding.Latin1.GetString(data, field.Offset, field.Length).TrimEnd(' ', '\0');
            _values[field] = Parse(field.Type, text);
        }
    }

    public object? this[DbfField field] => _values.TryGetValue(field, out var value) ? value : null;

    private static object? Parse(char type, string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        switch (char.ToUpperInvariant(type))
        {
            case 'N':
            case 'F':
                return double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : null;
            case 'L':
                return "YyTt".Contains(text.Trim()[0]);
            case 'D':
                return DateTime.TryParseExact(text.Trim(), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : null;
            default:
                return text;
        }
    }
}

public class Dbf
{
    public List<DbfField> Fields { get; } = new();
    public List<DbfRecord> Records { get; } = new();

    public void Read(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new BinaryReader(stream);

        // Header: version, last update (3 bytes), record count, header size, record size.
        stream.Seek(4, SeekOrigin.Begin);
        int recordCount = reader.ReadInt32();
        short headerSize = reader.ReadInt16();
        short recordSize = reader.ReadInt16();

        Fields.Clear();
        Records.Clear();

        // 32-byte field descriptors follow the 32-byte header until the 0x0D terminator.
        stream.Seek(32, SeekOrigin.Begin);
        int offset = 1; // each record starts with the deletion flag
        while (stream.Position < headerSize - 1)
        {
            var descriptor = reader.ReadBytes(32);
            if (descriptor.Length < 32 || descriptor[0] == 0x0D) break;
            var field = new DbfField
            {
                Name = Encoding.ASCII.GetString(descriptor, 0, 11).TrimEnd('\0', ' '),
                Type = (char)descriptor[11],
                Length = descriptor[16],
                Offset = offset
            };
            offset += field.Length;
            Fields.Add(field);
        }

        stream.Seek(headerSize, SeekOrigin.Begin);
        for (int i = 0; i < recordCount; i++)
        {
            var data = reader.ReadBytes(recordSize);
            if (data.Length < recordSize) break;
            // '*' marks a deleted record.
            if (data[0] == (byte)'*') continue;
            Records.Add(new DbfRecord(data, Fields));
        }
    }
}
