// Stand-in for the Windows registry, which does not exist on Linux (Registry.CurrentUser is null
// there). An in-memory tree of keys and values with just the members RegistryService calls, so
// that the registry-backed settings work in the tests. Key and value names ignore case, as in
// the registry. Compiled into the tests only.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Win32;

public enum RegistryValueKind
{
    Unknown = 0,
    String = 1,
    ExpandString = 2,
    Binary = 3,
    DWord = 4,
    MultiString = 7,
    QWord = 11
}

public static class Registry
{
    public static readonly RegistryKey CurrentUser = new("HKEY_CURRENT_USER");
    public static readonly RegistryKey LocalMachine = new("HKEY_LOCAL_MACHINE");
}

public sealed class RegistryKey : IDisposable
{
    private readonly object _sync = new();
    private readonly Dictionary<string, RegistryKey> _subKeys = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (object Value, RegistryValueKind Kind)> _values = new(StringComparer.OrdinalIgnoreCase);

    internal RegistryKey(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public RegistryKey? OpenSubKey(string name) => OpenSubKey(name, false);

    /// <summary>
    /// The writable flag is ignored in this stub, so a key opened read-only still accepts SetValue,
    /// whereas Windows throws UnauthorizedAccessException.
    /// </summary>
    public RegistryKey? OpenSubKey(string name, bool writable)
    {
        var key = this;
        foreach (var part in Split(name))
        {
            lock (key._sync)
            {
                if (!key._subKeys.TryGetValue(part, out var child)) return null;
                key = child;
            }
        }
        return key;
    }

    public RegistryKey CreateSubKey(string name)
    {
        var key = this;
        foreach (var part in Split(name))
        {
            lock (key._sync)
            {
                if (!key._subKeys.TryGetValue(part, out var child))
                {
                    child = new RegistryKey(key.Name + "\\" + part);
                    key._subKeys[part] = child;
                }
                key = child;
            }
        }
        return key;
    }

    public void DeleteSubKeyTree(string name, bool throwOnMissingSubKey)
    {
        var parts = Split(name);
        var parent = parts.Length == 1 ? this : OpenSubKey(string.Join("\\", parts[..^1]));
        bool removed = false;
        if (parent != null)
        {
            lock (parent._sync)
            {
                removed = parent._subKeys.Remove(parts[^1]);
            }
        }
        if (!removed && throwOnMissingSubKey)
            throw new ArgumentException($"Subkey {name} does not exist.");
    }

    public object? GetValue(string name)
    {
        lock (_sync)
        {
            return _values.TryGetValue(name, out var entry) ? entry.Value : null;
        }
    }

    public RegistryValueKind GetValueKind(string name)
    {
        lock (_sync)
        {
            if (!_values.TryGetValue(name, out var entry))
                throw new System.IO.IOException($"Value {name} does not exist.");
            return entry.Kind;
        }
    }

    public string[] GetValueNames()
    {
        lock (_sync)
        {
            return _values.Keys.ToArray();
        }
    }

    /// <summary>
    /// Only int is given DWord in this stub, and byte[] and string[] are labelled String, whereas
    /// Windows gives byte[] Binary and string[] MultiString.
    /// </summary>
    public void SetValue(string name, object value) =>
        SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);

    public void SetValue(string name, object value, RegistryValueKind valueKind)
    {
        lock (_sync)
        {
            // The registry stores everything that is not a number, a byte array or a string list
            // as its text.
            _values[name] = (value is int or long or byte[] or string[] ? value : value.ToString() ?? string.Empty, valueKind);
        }
    }

    public void DeleteValue(string name, bool throwOnMissingValue)
    {
        lock (_sync)
        {
            if (!_values.Remove(name) && throwOnMissingValue)
                throw new ArgumentException($"Value {name} does not exist.");
        }
    }

    /// <summary>
    /// Does nothing in this stub, so a key keeps working after disposal, unlike Windows, which
    /// throws ObjectDisposedException.
    /// </summary>
    public void Dispose()
    {
    }

    private static string[] Split(string name) =>
        name.Split('\\', StringSplitOptions.RemoveEmptyEntries);
}
