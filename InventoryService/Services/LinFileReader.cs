/*
 * Reads an estimate's files into models. LIN line items are read through the dBASE.NET library.
 * VEH and AD1 headers are parsed by hand: the code reads the fixed header, walks the field
 * descriptors to work out each field's byte offset, and then decodes the first record only.
 * ReadVehicleHeader builds a new VehicleHeader, and PopulateAd1Info adds insurer and claim fields
 * to a header it is given. Problems in the two manual readers are logged and leave the header
 * partly or wholly empty rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using dBASE.NET;
using InventoryService.Models;

namespace InventoryService.Services;

public static class LinFileReader
{
    /// <summary>
    /// Each record becomes one item. Fields are matched by trimmed, upper-cased name, so column
    /// order does not matter and other columns are ignored. No exception is caught here, so a
    /// failure inside Dbf.Read reaches the caller.
    /// </summary>
    public static List<PartsItemDto> ReadLineItems(string filePath)
    {
        var items = new List<PartsItemDto>();
        var dbf = new Dbf();
        dbf.Read(filePath);

        foreach (DbfRecord record in dbf.Records)
        {
            // These defaults are reset for every record, so a missing or unparsable field gives 0,
            // an empty string or a null price rather than the previous row's value.
            int lineNo = 0;
            int qty = 0;
            string desc = string.Empty;
            string partsNum = string.Empty;
            string type = string.Empty;
            double? price = null;

            foreach (DbfField field in dbf.Fields)
            {
                string fName = field.Name.Trim().ToUpper();
                object? val = record[field];

                switch (fName)
                {
                    case "LINE_NO":
                        if (val != null && int.TryParse(val.ToString()?.Trim(), out var ln))
                            lineNo = ln;
                        break;
                    case "QTY":
                        string qStr = val?.ToString()?.Trim() ?? "";
                        // int.TryParse rejects fractional text, so a quantity of "2.0" leaves qty
                        // at 0.
                        if (val != null && int.TryParse(qStr, out var q))
                            qty = q;
                        break;
                    case "LINE_DESC":
                        desc = (val?.ToString()?.Trim()) ?? String.Empty;
                        break;
                    case "OEM_PARTNO":
                        partsNum = (val?.ToString()?.Trim()) ?? String.Empty;
                        break;
                    case "PART_TYPE":
                        type = (val?.ToString()?.Trim()) ?? String.Empty;
                        break;
                    case "ACT_PRICE":
                        string pStr = val?.ToString()?.Trim() ?? "";
                        // The price is parsed with the current culture's number format, and it
                        // stays null when the field is absent or unparsable.
                        if (val != null && double.TryParse(pStr, out var pr))
                            price = pr;
                        break;
                }
            }

            items.Add(new PartsItemDto
            {
                LineNumber = lineNo,
                Qty = qty,
                Desc = desc,
                PartsNum = partsNum,
                CleanPn = PartUtils.CleanPn(partsNum),
                Type = type,
                Price = price
            });
        }

        return items;
    }

    public static VehicleHeader ReadVehicleHeader(string filePath)
    {
        var header = new VehicleHeader();

        if (!File.Exists(filePath))
        {
            AppLogger.Info($"VEH file NOT found: {filePath}");
            return header;
        }

        try
        {
            AppLogger.Info($"Reading VEH file manually: {filePath}");
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var br = new BinaryReader(fs);

            // Skip 4 bytes (file signature/timestamp)
            fs.Seek(4, SeekOrigin.Begin);
            // BinaryReader reads little-endian values: the record count at byte 4, the header size
            // at byte 8 and the record size at byte 10.
            int numRecords = br.ReadInt32();
            short hdrSize = br.ReadInt16();
            short recSize = br.ReadInt16();

            // A file with no records gives the empty header, just like a missing file.
            if (numRecords == 0) return header;

            // Read field descriptors (32 bytes per field)
            fs.Seek(32, SeekOrigin.Begin);

            var descriptors = new List<(string Name, int Offset, int Length)>();
            int currentOffset = 1; // 1-byte deletion flag

            // Each pass reads 11+1+4+1+15 = 32 bytes. With a header size of 97, descriptors are
            // read at 32 and 64; the position then reaches 96, which is 97-1, so the loop ends
            // before the last header byte.
            while (fs.Position < hdrSize - 1)
            {
                byte[] nameBytes = br.ReadBytes(11);
                string name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0').Trim();

                br.ReadByte(); // skip type
                fs.Seek(4, SeekOrigin.Current);
                byte fieldLen = br.ReadByte();
                fs.Seek(15, SeekOrigin.Current);

                // Offsets add up the field lengths: fields of length 4 and 20 get offsets 1 and 5.
                descriptors.Add((name, currentOffset, fieldLen));
                currentOffset += fieldLen;
            }

            // Seek to beginning of record data
            fs.Seek(hdrSize, SeekOrigin.Begin);
            // Only the first record is decoded, and any later records are never read.
            byte[] record = br.ReadBytes(recSize);
            string fallbackMake = string.Empty;

            foreach (var (name, offset, length) in descriptors)
            {
                // A field that would run past the bytes actually read (a short file) is skipped
                // and keeps its default.
                if (offset + length <= record.Length)
                {
                    string val = Encoding.ASCII.GetString(record, offset, length).Trim();
                    val = val.Replace("\0", "").Trim(); // strip null

                    // Names are compared case-sensitively here, unlike the AD1 reader. If both
                    // V_VIN and VIN are present, the one later in descriptor order wins.
                    switch (name)
                    {
                        case "V_MODEL_YR":
                            header.Year = val;
                            break;
                        case "V_MAKEDESC":
                            header.Make = val;
                            break;
                        case "V_MAKECODE":
                            fallbackMake = val;
                            break;
                        case "V_MODEL":
                            header.Model = val;
                            break;
                        case "V_VIN":
                        case "VIN":
                            header.Vin = val;
                            break;
                    }
                }
            }

            // The make code is used only when the make description is missing or blank, whatever
            // order the two fields appear in.
            if (string.IsNullOrWhiteSpace(header.Make) && !string.IsNullOrWhiteSpace(fallbackMake))
            {
                header.Make = fallbackMake;
            }

            return header;
        }
        catch (System.Exception ex)
        {
            AppLogger.Error($"Error reading VEH file manually {filePath}", ex);
        }

        return header;
    }

    /// <summary>
    /// A missing file or a file with no records leaves the header untouched. On an exception, any
    /// values assigned before it stay in place and the error is only logged.
    /// </summary>
    public static void PopulateAd1Info(string filePath, VehicleHeader header)
    {
        if (!File.Exists(filePath)) return;

        try
        {
            AppLogger.Info($"Reading AD1 file: {filePath}");
            using var fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
            using var br = new System.IO.BinaryReader(fs);

            fs.Seek(4, System.IO.SeekOrigin.Begin);
            int numRecords = br.ReadInt32();
            short hdrSize = br.ReadInt16();
            short recSize = br.ReadInt16();

            if (numRecords == 0) return;

            fs.Seek(32, System.IO.SeekOrigin.Begin);

            var descriptors = new List<(string Name, int Offset, int Length)>();
            int currentOffset = 1;
            while (fs.Position < hdrSize - 1)
            {
                byte[] nameBytes = br.ReadBytes(11);
                string name = Encoding.ASCII.GetString(nameBytes).TrimEnd('\0').Trim();
                br.ReadByte(); // skip type
                fs.Seek(4, System.IO.SeekOrigin.Current);
                byte fieldLen = br.ReadByte();
                fs.Seek(15, System.IO.SeekOrigin.Current);

                descriptors.Add((name, currentOffset, fieldLen));
                currentOffset += fieldLen;
            }

            fs.Seek(hdrSize, System.IO.SeekOrigin.Begin);
            byte[] record = br.ReadBytes(recSize);

            foreach (var (name, offset, length) in descriptors)
            {
                if (offset + length <= record.Length)
                {
                    string val = Encoding.ASCII.GetString(record, offset, length).Trim();
                    val = val.Replace("\0", "").Trim();

                    // Upper-casing makes this match case-insensitive. If both aliases are present,
                    // the later field overwrites the earlier one.
                    switch (name.ToUpper())
                    {
                        case "INS_CO_NM":
                        case "INSURER":
                            header.Insurer = val;
                            break;
                        case "CLM_NO":
                        case "CLAIM_NO":
                            header.ClaimNumber = val;
                            break;
                    }
                }
            }
        }
        catch (System.Exception ex)
        {
            AppLogger.Error($"Error reading AD1 file {filePath}", ex);
        }
    }
}
