// Stand-in for the portal's invoice PDFs: a minimal one-page PDF whose text lines come from the
// invoice. The stand-in is no renderer.
using System.Globalization;
using System.Text;

namespace PortalStandIn;

/// <summary>The invoice fields that both a preview and an issue request carry.</summary>
public sealed class InvoiceBody
{
    public long InvoiceNumber { get; set; }
    public long? InventoryId { get; set; }
    public string Vin { get; set; } = "";
    public string EmsFileName { get; set; } = "";
    public string PartsNumber { get; set; } = "";
    public string Description { get; set; } = "";
    public int Qty { get; set; }
    public double Price { get; set; }
    public string InvoiceDate { get; set; } = "";
    public bool ReduceInventory { get; set; } = true;
    public List<TaxLine>? Taxes { get; set; }
    public InvoiceParty InvoicePreference { get; set; } = new();
}

public sealed record TaxLine(string Name, double Rate);

public sealed class InvoiceParty
{
    public string CompanyName { get; set; } = "";
    public string CompanyProvince { get; set; } = "";
    public string BillToName { get; set; } = "";
    public string ShipToName { get; set; } = "";
}

public static class Pdf
{
    public static byte[] ForInvoice(InvoiceBody invoice, bool isPreview)
    {
        var taxes = invoice.Taxes ?? new List<TaxLine>();
        var subtotal = invoice.Qty * invoice.Price;
        var total = subtotal * (1 + taxes.Sum(t => t.Rate) / 100);
        var lines = new List<string>
        {
            $"{(isPreview ? "PREVIEW - " : "")}Invoice {invoice.InvoiceNumber}",
            $"Date: {invoice.InvoiceDate}",
            $"Supplier: {invoice.InvoicePreference.CompanyName} ({invoice.InvoicePreference.CompanyProvince})",
            $"Bill to: {invoice.InvoicePreference.BillToName}",
            $"Ship to: {invoice.InvoicePreference.ShipToName}",
            $"VIN: {invoice.Vin}  Estimate: {invoice.EmsFileName}",
            $"{invoice.Qty} x {invoice.PartsNumber} {invoice.Description} @ {invoice.Price.ToString("F2", CultureInfo.InvariantCulture)}"
        };
        lines.AddRange(taxes.Select(t => $"{t.Name} {t.Rate.ToString(CultureInfo.InvariantCulture)}%"));
        lines.Add($"Total: {total.ToString("F2", CultureInfo.InvariantCulture)}");
        return Build(lines);
    }

    public static byte[] Build(IEnumerable<string> lines)
    {
        var text = new StringBuilder("BT /F1 11 Tf 50 750 Td 16 TL\n");
        foreach (var line in lines)
            text.Append('(').Append(Escape(line)).Append(") Tj T*\n");
        text.Append("ET");

        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents 4 0 R /Resources << /Font << /F1 5 0 R >> >> >>",
            $"<< /Length {text.Length} >>\nstream\n{text}\nendstream",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>"
        };

        // Every character is single-byte (Escape keeps to ASCII), so lengths are byte offsets.
        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            offsets.Add(pdf.Length);
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = pdf.Length;
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var offset in offsets)
            pdf.Append($"{offset:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    private static string Escape(string line)
    {
        var escaped = new StringBuilder();
        foreach (var c in line)
        {
            if (c is '(' or ')' or '\\') escaped.Append('\\');
            escaped.Append(c < 32 || c > 126 ? '?' : c);
        }
        return escaped.ToString();
    }
}
