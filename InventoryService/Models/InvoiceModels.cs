/*
 * Shapes the JSON exchanged for invoices: a stored Invoice with its embedded InvoicePreference,
 * the request that issues one and its response, search and void requests, and the Tax entries that
 * both invoice shapes carry. Preferences come in two forms. InvoicePreference keeps supplier,
 * bill-to and ship-to fields together, while InvoicePreferenceV2 splits them into one client
 * record and a list of suppliers. Money on Invoice is decimal, but IssueInvoiceRequest, Tax and
 * the preference tax rates use double, so values moved between them need conversion. Every
 * property except the computed Invoice.Total has an explicit camelCase JSON name.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace InventoryService.Models
{
    /// <summary>
    /// Total is Qty × Price × (1 + TaxRate / 100) and uses only TaxRate, not the Taxes list. For
    /// Qty 2, Price 10.00 and TaxRate 13 it gives 2 × 10.00 × 1.13 = 22.60. Without JsonIgnore,
    /// System.Text.Json writes Total out under the name Total and skips it when reading.
    /// </summary>
    public class Invoice
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }
        [JsonPropertyName("pnId")]
        public long? PnId { get; set; }
        [JsonPropertyName("inventoryId")]
        public long? InventoryId { get; set; }

        /// <summary>
        /// InvoiceNumber is separate from the record Id; InvoiceVoidRequest carries both.
        /// </summary>
        [JsonPropertyName("invoiceNumber")]
        public long InvoiceNumber { get; set; }

        [JsonPropertyName("vin")]
        public string Vin { get; set; } = string.Empty;
        [JsonPropertyName("emsFileName")]
        public string EmsFileName { get; set; } = string.Empty;
        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;
        [JsonPropertyName("partsNumber")]
        public string PartsNumber { get; set; } = string.Empty;
        /// <summary>
        /// The preference is embedded as a whole object rather than referenced by id.
        /// </summary>
        [JsonPropertyName("invoicePreference")]
        public InvoicePreference InvoicePreference { get; set; } = new InvoicePreference();

        [JsonPropertyName("qty")]
        public int Qty { get; set; }

        /// <summary>
        /// Price and Cost are decimal here but double in IssueInvoiceRequest, so moving a value
        /// between the two needs an explicit conversion.
        /// </summary>
        [JsonPropertyName("price")]
        public decimal Price { get; set; }

        [JsonPropertyName("cost")]
        public decimal Cost { get; set; }

        [JsonPropertyName("invoiceDate")]
        public string InvoiceDate { get; set; } = string.Empty;

        /// <summary>
        /// A percentage, as in Tax.Rate: 13 means 13%, which Total divides by 100.
        /// </summary>
        [JsonPropertyName("taxRate")]
        public decimal TaxRate { get; set; }

        [JsonPropertyName("supplierTaxId")]
        public string SupplierTaxId { get; set; } = string.Empty;

        [JsonPropertyName("taxes")]
        public List<Tax> Taxes { get; set; } = new List<Tax>();

        [JsonPropertyName("reducedQty")]
        public int ReducedQty { get; set; }

        /// <summary>
        /// The JSON names "voided" and "vendorInventory" drop the Is prefix, while
        /// IssueInvoiceRequest keeps it in "isVendorInventory".
        /// </summary>
        [JsonPropertyName("voided")]
        public bool IsVoided { get; set; }

        /// <summary>
        /// Nullable here, so it can be unknown, while IssueInvoiceRequest uses a plain bool that
        /// defaults to false.
        /// </summary>
        [JsonPropertyName("vendorInventory")]
        public bool? IsVendorInventory { get; set; }

        // Calculated property
        public decimal Total => Qty * Price * (1 + TaxRate / 100);
    }


    /// <summary>
    /// Holds supplier, bill-to and ship-to fields in one object, with SupplierTaxRate as a double
    /// percentage; InvoicePreferenceV2 splits the same data into a client part and a supplier list.
    /// </summary>
    public class InvoicePreference
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("companyName")]
        public string CompanyName { get; set; } = string.Empty;

        [JsonPropertyName("companyAddress1")]
        public string CompanyAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("companyAddress2")]
        public string CompanyAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("companyCity")]
        public string CompanyCity { get; set; } = string.Empty;

        [JsonPropertyName("companyZip")]
        public string CompanyZip { get; set; } = string.Empty;

        [JsonPropertyName("companyProvince")]
        public string CompanyProvince { get; set; } = string.Empty;

        [JsonPropertyName("companyPhone")]
        public string CompanyPhone { get; set; } = string.Empty;

        [JsonPropertyName("companyEmail")]
        public string CompanyEmail { get; set; } = string.Empty;

        [JsonPropertyName("supplierTaxRate")]
        public double SupplierTaxRate { get; set; }

        [JsonPropertyName("supplierTaxId")]
        public string SupplierTaxId { get; set; } = string.Empty;

        [JsonPropertyName("supplierTaxName")]
        public string SupplierTaxName { get; set; } = string.Empty;

        [JsonPropertyName("billToName")]
        public string BillToName { get; set; } = string.Empty;

        [JsonPropertyName("billToAddress1")]
        public string BillToAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("billToAddress2")]
        public string BillToAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("billToCity")]
        public string BillToCity { get; set; } = string.Empty;

        [JsonPropertyName("billToProvince")]
        public string BillToProvince { get; set; } = string.Empty;

        [JsonPropertyName("billToZip")]
        public string BillToZip { get; set; } = string.Empty;

        [JsonPropertyName("shipToName")]
        public string ShipToName { get; set; } = string.Empty;

        [JsonPropertyName("shipToAddress1")]
        public string ShipToAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("shipToAddress2")]
        public string ShipToAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("shipToCity")]
        public string ShipToCity { get; set; } = string.Empty;

        [JsonPropertyName("shipToProvince")]
        public string ShipToProvince { get; set; } = string.Empty;

        [JsonPropertyName("shipToZip")]
        public string ShipToZip { get; set; } = string.Empty;
    }

    /// <summary>
    /// One client together with any number of suppliers; the supplier list starts empty.
    /// </summary>
    public class InvoicePreferenceV2
    {
        [JsonPropertyName("client")]
        public InvoicePreferenceClient Client { get; set; } = new InvoicePreferenceClient();

        [JsonPropertyName("suppliers")]
        public List<InvoicePreferenceSupplier> Suppliers { get; set; } = new List<InvoicePreferenceSupplier>();
    }

    /// <summary>
    /// One supplier the client invoices as. Id is null until the portal has stored it.
    /// </summary>
    public class InvoicePreferenceSupplier
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("clientId")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("companyName")]
        public string CompanyName { get; set; } = string.Empty;

        [JsonPropertyName("companyAddress1")]
        public string CompanyAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("companyAddress2")]
        public string CompanyAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("companyCity")]
        public string CompanyCity { get; set; } = string.Empty;

        [JsonPropertyName("companyZip")]
        public string CompanyZip { get; set; } = string.Empty;

        [JsonPropertyName("companyProvince")]
        public string CompanyProvince { get; set; } = string.Empty;

        [JsonPropertyName("companyPhone")]
        public string CompanyPhone { get; set; } = string.Empty;

        [JsonPropertyName("companyEmail")]
        public string CompanyEmail { get; set; } = string.Empty;

        [JsonPropertyName("supplierTaxId")]
        public string SupplierTaxId { get; set; } = string.Empty;

        [JsonPropertyName("supplierTaxName")]
        public string SupplierTaxName { get; set; } = string.Empty;

        [JsonPropertyName("supplierTaxRate")]
        public double SupplierTaxRate { get; set; }

        /// <summary>
        /// Nothing in this type stops several suppliers in one list from all having IsDefault set,
        /// or none of them.
        /// </summary>
        [JsonPropertyName("isDefault")]
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// The bill-to and ship-to details of one client, the same set that InvoicePreference carries
    /// beside its supplier fields.
    /// </summary>
    public class InvoicePreferenceClient
    {
        [JsonPropertyName("id")]
        public long? Id { get; set; }

        [JsonPropertyName("clientId")]
        public string ClientId { get; set; } = string.Empty;

        [JsonPropertyName("billToName")]
        public string BillToName { get; set; } = string.Empty;

        [JsonPropertyName("billToAddress1")]
        public string BillToAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("billToAddress2")]
        public string BillToAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("billToCity")]
        public string BillToCity { get; set; } = string.Empty;

        [JsonPropertyName("billToProvince")]
        public string BillToProvince { get; set; } = string.Empty;

        [JsonPropertyName("billToZip")]
        public string BillToZip { get; set; } = string.Empty;

        [JsonPropertyName("shipToName")]
        public string ShipToName { get; set; } = string.Empty;

        [JsonPropertyName("shipToAddress1")]
        public string ShipToAddress1 { get; set; } = string.Empty;

        [JsonPropertyName("shipToAddress2")]
        public string ShipToAddress2 { get; set; } = string.Empty;

        [JsonPropertyName("shipToCity")]
        public string ShipToCity { get; set; } = string.Empty;

        [JsonPropertyName("shipToProvince")]
        public string ShipToProvince { get; set; } = string.Empty;

        [JsonPropertyName("shipToZip")]
        public string ShipToZip { get; set; } = string.Empty;
    }

    public class IssueInvoiceRequest
    {
        [JsonPropertyName("invoiceNumber")]
        public long InvoiceNumber { get; set; }

        /// <summary>
        /// A plain long, so omitting inventoryId sends 0, whereas Invoice keeps it nullable.
        /// </summary>
        [JsonPropertyName("inventoryId")]
        public long InventoryId { get; set; }

        [JsonPropertyName("vin")]
        public string Vin { get; set; } = string.Empty;

        /// <summary>
        /// The Taxes list starts empty, and nothing here ties it to a single province or state.
        /// </summary>
        [JsonPropertyName("taxes")]
        public List<Tax> Taxes { get; set; } = new List<Tax>();

        [JsonPropertyName("qty")]
        public int Qty { get; set; }

        [JsonPropertyName("price")]
        public double Price { get; set; }

        [JsonPropertyName("cost")]
        public double Cost { get; set; }

        [JsonPropertyName("emsFileName")]
        public string EmsFileName { get; set; } = string.Empty;

        [JsonPropertyName("isVendorInventory")]
        public bool IsVendorInventory { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; } = string.Empty;

        [JsonPropertyName("invoiceDate")]
        public string InvoiceDate { get; set; } = string.Empty;

        [JsonPropertyName("invoicePreference")]
        public InvoicePreference InvoicePreference { get; set; } = new InvoicePreference();

        /// <summary>
        /// Defaults to true, so a request that leaves reduceInventory out asks for inventory to be
        /// reduced.
        /// </summary>
        [JsonPropertyName("reduceInventory")]
        public bool ReduceInventory { get; set; } = true;

        /// <summary>
        /// A supplier tax id appears both here and inside InvoicePreference; this type does not
        /// keep the two equal.
        /// </summary>
        [JsonPropertyName("supplierTaxId")]
        public string SupplierTaxId { get; set; } = string.Empty;
    }

    public class IssueInvoiceResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        /// <summary>
        /// Null when nothing was issued; the PDF can only be fetched by this id.
        /// </summary>
        [JsonPropertyName("invoiceId")]
        public long? InvoiceId { get; set; }

        /// <summary>
        /// Starts empty, so a missing message reads as "" rather than null.
        /// </summary>
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// One tax of a province or state. Rate is a percentage, so 13 means 13%.
    /// </summary>
    public class Tax
    {
        [JsonPropertyName("provinceState")]
        public string ProvinceState { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// A double, while Invoice.TaxRate is decimal.
        /// </summary>
        [JsonPropertyName("rate")]
        public double Rate { get; set; }
    }

    /// <summary>
    /// Every field is nullable, so a search can leave any of them out. StartDate and EndDate are
    /// plain strings, and this type enforces no format on them.
    /// </summary>
    public class InvoiceSearchRequest
    {
        [JsonPropertyName("vin")]
        public string? Vin { get; set; }

        [JsonPropertyName("startDate")]
        public string? StartDate { get; set; }

        [JsonPropertyName("endDate")]
        public string? EndDate { get; set; }

        [JsonPropertyName("invoiceNumber")]
        public long? InvoiceNumber { get; set; }
    }

    public class InvoiceVoidRequest
    {
        [JsonPropertyName("id")]
        public long Id { get; set; }

        [JsonPropertyName("invoiceNumber")]
        public long InvoiceNumber { get; set; }

        /// <summary>
        /// ReturnQty is a flag sent alongside Qty and InventoryId. Qty is a plain int and reads 0
        /// if omitted, while InventoryId may be null.
        /// </summary>
        [JsonPropertyName("returnQty")]
        public bool ReturnQty { get; set; }

        [JsonPropertyName("inventoryId")]
        public long? InventoryId { get; set; }

        [JsonPropertyName("qty")]
        public int Qty { get; set; }
    }
}
