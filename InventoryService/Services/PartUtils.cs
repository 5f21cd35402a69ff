/*
 * Normalises part numbers so they can be compared: it keeps letters, digits and '#', strips
 * leading zeros and '#' and trailing '#', then upper-cases. For example, "0-12ab#" becomes "12AB".
 */
using System.Text.RegularExpressions;

namespace InventoryService.Services;

public static class PartUtils
{
    public static string CleanPn(string pn)
    {
        if (string.IsNullOrWhiteSpace(pn)) return string.Empty;

        string clean = pn.Trim();
        clean = Regex.Replace(clean, @"[^a-zA-Z0-9#]", "");
        clean = Regex.Replace(clean, @"^[0#]*", "");
        clean = Regex.Replace(clean, @"#*$", "");

        return clean.ToUpper();
    }
}
