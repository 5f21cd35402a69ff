/*
 * Keeps the service's settings in one registry key, in either the current-user or the
 * local-machine hive depending on the install scope. Writes and deletes go only to the hive the
 * scope selects. Reads also try the other hive and then the older key path in both hives. The
 * static constructor moves values from the older key into the current one before any member runs.
 * The scope is worked out again from the registry on every call.
 */
using System;
using Microsoft.Win32;
using System.Security.Principal;

namespace InventoryService.Services;

public static class RegistryService
{
    private const string RegistryKeyPath = @"SOFTWARE\ZenbeVo\EstimateService";
    private const string LegacyRegistryKeyPath = @"SOFTWARE\ZenbeVo\InventoryService";
    private const string InstallScopeValueName = "InstallScope";
    private const string UserInstallScope = "user";
    private const string MachineInstallScope = "machine";

    public const int DefaultRetentionDays = 90;

    static RegistryService()
    {
        MigrateLegacyRegistryIfNeeded();
    }

    /// <summary>
    /// Copies only values the current key lacks, keeping each value's registry kind, and then
    /// deletes the whole older key. Any error is logged and swallowed, which can leave the older
    /// key in place; ReadValue still falls back to it.
    /// </summary>
    public static void MigrateLegacyRegistryIfNeeded()
    {
        try
        {
            var registryRoot = GetRegistryRoot();
            using var legacyKey = registryRoot.OpenSubKey(LegacyRegistryKeyPath);
            if (legacyKey == null)
            {
                return;
            }

            using var currentKey = registryRoot.CreateSubKey(RegistryKeyPath);
            foreach (string valueName in legacyKey.GetValueNames())
            {
                if (currentKey.GetValue(valueName) == null)
                {
                    object? legacyValue = legacyKey.GetValue(valueName);
                    RegistryValueKind valueKind = legacyKey.GetValueKind(valueName);
                    if (legacyValue != null)
                    {
                        currentKey.SetValue(valueName, legacyValue, valueKind);
                    }
                }
            }

            registryRoot.DeleteSubKeyTree(LegacyRegistryKeyPath, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to migrate legacy registry keys: {ex.Message}");
        }
    }

    public static bool IsAdministrator()
    {
        using var identity = WindowsIdentity.GetCurrent();
        var principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    /// <summary>
    /// Errors are logged and rethrown, unlike in DeleteValue.
    /// </summary>
    public static void SaveValue(string keyName, string value)
    {
        try
        {
            var registryRoot = GetRegistryRoot();

            using var key = registryRoot.CreateSubKey(RegistryKeyPath);
            key.SetValue(keyName, value);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to save to {GetInstallScope()} registry: {ex.Message}");
            throw;
        }
    }

    public static string ReadValue(string keyName)
    {
        bool preferUserScope = GetInstallScope() == UserInstallScope;

        RegistryKey preferredRoot = preferUserScope ? Registry.CurrentUser : Registry.LocalMachine;
        RegistryKey fallbackRoot = preferUserScope ? Registry.LocalMachine : Registry.CurrentUser;

        // The current path in the preferred hive comes first, then the current path in the other
        // hive, then the older path in each. A blank value at one step falls through to the next,
        // and if nothing is found the result is an empty string.
        return ReadValue(preferredRoot, RegistryKeyPath, keyName)
            ?? ReadValue(fallbackRoot, RegistryKeyPath, keyName)
            ?? ReadValue(preferredRoot, LegacyRegistryKeyPath, keyName)
            ?? ReadValue(fallbackRoot, LegacyRegistryKeyPath, keyName)
            ?? string.Empty;
    }

    public static string ReadMachineId()
    {
        var raw = ReadValue("MachineId");
        if (!string.IsNullOrWhiteSpace(raw))
        {
            return raw;
        }

        // Generate a stable GUID for this machine and persist it so future
        // reads return the same value.
        var generated = Guid.NewGuid().ToString("D");
        // If saving throws, the exception reaches the caller and no id is returned. A successful
        // save means later reads find this id.
        SaveValue("MachineId", generated);
        return generated;
    }

    public static void DeleteValue(string keyName)
    {
        try
        {
            var registryRoot = GetRegistryRoot();

            using var key = registryRoot.OpenSubKey(RegistryKeyPath, true);
            // A missing key or value is ignored, and other errors are only logged.
            key?.DeleteValue(keyName, false);
        }
        catch (Exception ex)
        {
            AppLogger.Error($"Failed to delete from {GetInstallScope()} registry: {ex.Message}");
        }
    }

    /// <summary>
    /// An explicit "user" scope in the current-user hive wins, then an explicit "machine" scope in
    /// the local-machine hive. Failing both, the presence of either key under the current user
    /// means user scope, and otherwise the scope is machine.
    /// </summary>
    private static string GetInstallScope()
    {
        var userScope = ReadInstallScope(Registry.CurrentUser);
        if (string.Equals(userScope, UserInstallScope, StringComparison.OrdinalIgnoreCase))
        {
            return UserInstallScope;
        }

        var machineScope = ReadInstallScope(Registry.LocalMachine);
        if (string.Equals(machineScope, MachineInstallScope, StringComparison.OrdinalIgnoreCase))
        {
            return MachineInstallScope;
        }

        using var currentUserKey = Registry.CurrentUser.OpenSubKey(RegistryKeyPath)
            ?? Registry.CurrentUser.OpenSubKey(LegacyRegistryKeyPath);
        return currentUserKey != null ? UserInstallScope : MachineInstallScope;
    }

    public static string GetInstallScopeName()
    {
        return GetInstallScope();
    }

    private static string? ReadInstallScope(RegistryKey registryRoot)
    {
        using var installScopeKey = registryRoot.OpenSubKey(RegistryKeyPath);
        return installScopeKey?.GetValue(InstallScopeValueName)?.ToString();
    }

    private static string? ReadValue(RegistryKey registryRoot, string keyPath, string keyName)
    {
        using var key = registryRoot.OpenSubKey(keyPath);
        var value = key?.GetValue(keyName)?.ToString();
        // Whitespace-only values count as absent, so the public ReadValue moves on to its next
        // location.
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }

    private static RegistryKey GetRegistryRoot()
    {
        return GetInstallScope() == UserInstallScope ? Registry.CurrentUser : Registry.LocalMachine;
    }

    /// <summary>
    /// Reads the retention days value from the Windows Registry.
    /// Returns DefaultRetentionDays (90) if the value is not found or is invalid.
    /// </summary>
    public static int GetRetentionDaysFromRegistry()
    {
        try
        {
            var retentionStr = ReadValue("RetentionDays");
            if (int.TryParse(retentionStr, out int retentionDays))
            {
                // Out-of-range values are pulled into 1 to 365: "500" gives 365, "0" gives 1, and
                // "abc" falls through to 90.
                return Math.Clamp(retentionDays, 1, 365);
            }
        }
        catch
        {
            // Silently fail and return default
        }
        return DefaultRetentionDays;
    }

    /// <summary>
    /// Reads the auto-update enabled setting from the Windows Registry.
    /// Returns true (enabled) by default if the value is not found or is invalid.
    /// </summary>
    public static bool GetAutoUpdateEnabledFromRegistry()
    {
        var value = ReadValue("AutoUpdateEnabled");
        if (string.IsNullOrWhiteSpace(value))
        {
            return true; // Default: auto-update enabled
        }
        // Only "1" or a case-insensitive "true" enable it, so "0" or "yes" give false while a
        // blank or missing value gives true.
        return value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase);
    }
}
