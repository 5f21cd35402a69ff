/*
 * Builds dBASE III files byte by byte for the tests. Write lays out a 32-byte header, one 32-byte
 * descriptor per field, a 0x0D terminator, fixed-width ASCII records and a 0x1A end marker. The
 * three field tables give the column layouts. WriteEstimate uses them to write the three files of
 * one estimate into a folder.
 */
using System.Text;

namespace InventoryService.Tests;

/// <summary>
/// Writes small dBASE III files, the format of the estimate system's .LIN, .VEH and .AD1 files.
/// </summary>
internal static class DbfFile
{
    public static void Write(string path, (string Name, char Type, int Length)[] fields, params object?[][] records)
    {
        // Each record is a one-byte deletion flag followed by every field at its fixed width. For
        // LinFields that is 1 + 3+3+30+20+4+9 = 70 bytes, and the header is 32 + 32 × 6 + 1 = 225
        // bytes.
        int recordSize = 1 + fields.Sum(f => f.Length);
        int headerSize = 32 + 32 * fields.Length + 1;
        using var writer = new BinaryWriter(File.Create(path));
        writer.Write((byte)0x03);
        writer.Write(new byte[] { 126, 1, 1 });
        // BinaryWriter writes these little-endian, the byte order dBASE headers use: the record
        // count as a 32-bit int, then the header and record sizes as 16-bit values.
        writer.Write(records.Length);
        writer.Write((short)headerSize);
        writer.Write((short)recordSize);
        writer.Write(new byte[20]);
        foreach (var (name, type, length) in fields)
        {
            var descriptor = new byte[32];
            Encoding.ASCII.GetBytes(name).CopyTo(descriptor, 0);
            descriptor[11] = (byte)type;
            descriptor[16] = (byte)length;
            writer.Write(descriptor);
        }
        writer.Write((byte)0x0D);
        foreach (var record in records)
        {
            // A space flags the record as not deleted.
            writer.Write((byte)' ');
            for (int i = 0; i < fields.Length; i++)
            {
                var text = Convert.ToString(record[i], System.Globalization.CultureInfo.InvariantCulture) ?? "";
                // Numbers are right-aligned and text left-aligned, as dBASE pads them.
                text = fields[i].Type == 'N' ? text.PadLeft(fields[i].Length) : text.PadRight(fields[i].Length);
                // Values longer than the field are cut to its width; a null value becomes all
                // spaces.
                writer.Write(Encoding.ASCII.GetBytes(text[..fields[i].Length]));
            }
        }
        writer.Write((byte)0x1A);
    }

    public static readonly (string, char, int)[] LinFields =
    {
        ("LINE_NO", 'N', 3), ("QTY", 'N', 3), ("LINE_DESC", 'C', 30), ("OEM_PARTNO", 'C', 20), ("PART_TYPE", 'C', 4), ("ACT_PRICE", 'N', 9)
    };

    public static readonly (string, char, int)[] VehFields =
    {
        ("V_MODEL_YR", 'C', 4), ("V_MAKEDESC", 'C', 20), ("V_MAKECODE", 'C', 4), ("V_MODEL", 'C', 20), ("V_VIN", 'C', 17)
    };

    public static readonly (string, char, int)[] Ad1Fields = { ("INS_CO_NM", 'C', 30), ("CLM_NO", 'C', 15) };

    /// <summary>
    /// An estimate as the estimate system leaves it: NAME.LIN, NAMEV.VEH and NAME.AD1.
    /// </summary>
    public static void WriteEstimate(string folder, string name, string year, string make, string model, string vin, params object?[][] lines)
    {
        Write(Path.Combine(folder, name + ".LIN"), LinFields, lines);
        Write(Path.Combine(folder, name + "V.VEH"), VehFields, new object?[] { year, make, "", model, vin });
        Write(Path.Combine(folder, name + ".AD1"), Ad1Fields, new object?[] { "Northern Mutual", "CLM-77" });
    }
}
