using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LandeNia.Core.Models;
using Microsoft.Win32;

namespace LandeNia.App.Services;

/// <summary>
/// Finds the applications which can open a given file type on this machine.
///
/// Two sources are merged, because neither is complete on its own:
/// <list type="bullet">
/// <item><c>SHAssocEnumHandlers</c> — the shell's own list of registered handlers, including ones
/// set through UserChoice. This is what Explorer's "Open with" shows.</item>
/// <item>The registry's installed-app records and Start-menu shortcuts — what the shell enumeration
/// misses (most installers never register an open handler for a format they don't claim).</item>
/// </list>
/// </summary>
public sealed class InstalledAppScanner : IInstalledAppScanner
{
    // Creative/design software. An entry is kept when its display name or executable name contains
    // one of these, which strips plugin wiring and leaves the apps a human actually recognises.
    private static readonly string[] KnownApps =
    {
        "illustrator", "photoshop", "coreldraw", "corel", "inkscape", "gimp", "affinity",
        "lightburn", "ezcad", "lasergrbl", "xtool", "creative space", "signcut", "flexi",
        "autocad", "draftsight", "librecad", "qcad", "nanocad", "fusion", "solidworks", "freecad",
        "rhino", "sketchup", "blender", "meshmixer", "3d builder", "cura", "prusaslicer",
        "bambu studio", "orca", "vcarve", "aspire", "vectric", "carveco",
        "lightroom", "capture one", "silhouette studio", "cricut", "sure cuts",
        "brother", "wilcom", "hatch", "embird",
    };

    /// <summary>
    /// An executable is dropped when its file name contains any of these as a substring in any
    /// case, so "Updater.exe" and "MyService.exe" are both rejected.
    /// </summary>
    private static readonly string[] ExeBlocklist =
    {
        "unins", "uninstall", "setup", "install", "update", "crashpad", "helper",
        "reporter", "repair", "watchdog", "vcredist", "service",
    };

    /// <summary>
    /// Returns <paramref name="extension"/>'s handlers, sorted by name. Empty off-Windows
    /// or when nothing is found.
    /// </summary>
    public IReadOnlyList<ExternalApp> Discover(string extension)
    {
        // A null extension becomes null here and whitespace-only trims to empty; both return the
        // empty list below.
        string ext = extension?.Trim();
        if (string.IsNullOrEmpty(ext) || !OperatingSystem.IsWindows())
        {
            return Array.Empty<ExternalApp>();
        }

        // Accepts "svg" or ".svg"; both reach the shell and the lookups as ".svg".
        if (ext[0] != '.')
        {
            ext = "." + ext;
        }

        // Keyed by exe path, ignoring case. Every source checks ContainsKey first, so the first
        // source to add a path fixes its display name.
        var found = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase); // exe → name
        // Shell handlers run first so their UI names win over registry and shortcut labels. Each
        // source fails on its own; the other's results are still returned.
        try { AddShellHandlers(ext, found); } catch { /* shell unavailable — fall through */ }
        try { AddKnownApps(found); } catch { /* installer metadata unreadable — keep what we have */ }

        return found
            .Select(kv => new ExternalApp(kv.Value, kv.Key))
            .OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    [SupportedOSPlatform("windows")]
    private static void AddShellHandlers(string ext, Dictionary<string, string> found)
    {
        // With PreserveSig = false a failing HRESULT throws here, and Discover catches it.
        SHAssocEnumHandlers(ext, ASSOC_FILTER.RECOMMENDED, out var enumerator);
        if (enumerator is null)
        {
            return;
        }

        try
        {
            // Fetches one handler per call. The loop stops on any non-zero return (1 at the end of
            // the list) or when nothing was fetched.
            var slot = new IAssocHandler[1];
            while (enumerator.Next(1, slot, out int fetched) == 0 && fetched == 1)
            {
                IAssocHandler handler = slot[0];
                try
                {
                    // GetName yields the executable path for a handler launched by file association.
                    string exe = handler.GetName(out string name) == 0 ? name : null;
                    if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || !File.Exists(exe) || found.ContainsKey(exe))
                    {
                        continue;   // protocol handlers (https, …) and packaged apps have no exe
                    }

                    string label = handler.GetUIName(out string uiName) == 0 ? uiName : null;
                    found[exe] = string.IsNullOrWhiteSpace(label) ? FriendlyName(exe) : label.Trim();
                }
                finally
                {
                    // Runs on the continue path too, so every fetched handler is released.
                    Marshal.ReleaseComObject(handler);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(enumerator);
        }
    }

    /// <summary>
    /// Every known creative application that registered itself with the system, resolved to its
    /// executable.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void AddKnownApps(Dictionary<string, string> found)
    {
        // 1. App Paths — the registry's primary "find this exe by name" record.
        ReadAppPaths(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", found);
        // HKLM is read before HKCU, so the machine-wide entry names an exe listed in both.
        ReadAppPaths(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths", found);

        // 2. Uninstall records — display name + install dir/DisplayIcon, for apps without App Paths.
        ReadUninstall(Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", found);
        // On 64-bit Windows, 32-bit installers record themselves under WOW6432Node.
        ReadUninstall(Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", found);
        ReadUninstall(Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", found);

        // 3. Start-menu shortcuts — what installers leave behind and users launch from.
        ReadStartMenu(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms), found);
        ReadStartMenu(Environment.GetFolderPath(Environment.SpecialFolder.Programs), found);
    }

    [SupportedOSPlatform("windows")]
    private static void ReadAppPaths(RegistryKey root, string subKey, Dictionary<string, string> found)
    {
        using RegistryKey appPaths = root.OpenSubKey(subKey);
        if (appPaths is null) return;
        foreach (string exeName in appPaths.GetSubKeyNames())          // e.g. "Illustrator.exe"
        {
            using RegistryKey sub = appPaths.OpenSubKey(exeName);
            // The key's default (unnamed) value holds the exe path.
            if (sub?.GetValue(null) is not string path) continue;
            // Registry paths may be quoted, e.g. "\"C:\\App\\app.exe\"" becomes C:\App\app.exe.
            string exe = path.Trim().Trim('"');
            TryAddKnown(exe, FriendlyName(exe), found);
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ReadUninstall(RegistryKey root, string subKey, Dictionary<string, string> found)
    {
        using RegistryKey uninstall = root.OpenSubKey(subKey);
        if (uninstall is null) return;
        foreach (string guid in uninstall.GetSubKeyNames())
        {
            using RegistryKey app = uninstall.OpenSubKey(guid);
            // Only the display name is matched here, since no exe is known yet.
            if (app?.GetValue("DisplayName") is not string displayName || string.IsNullOrWhiteSpace(displayName)
                || !IsKnown(displayName, string.Empty))
            {
                continue;
            }

            string exe = ResolveExe(app, displayName);
            if (exe is not null)
            {
                TryAdd(exe, displayName.Trim(), found);
            }
        }
    }

    /// <summary>Works out a good executable from an installer's metadata.</summary>
    [SupportedOSPlatform("windows")]
    private static string ResolveExe(RegistryKey app, string displayName)
    {
        // DisplayIcon is usually "C:\…\App.exe,0" — authoritative when present.
        if (app.GetValue("DisplayIcon") is string icon && icon.Length > 0)
        {
            string candidate = icon.Trim().Trim('"');
            int comma = candidate.LastIndexOf(',');
            // Strips an icon index, e.g. "C:\App\app.exe,-101" becomes "C:\App\app.exe". The
            // suffix must be digits with optional leading minus signs.
            if (comma > 2 && candidate[(comma + 1)..].TrimStart('-').All(char.IsDigit))
            {
                candidate = candidate[..comma];
            }

            if (candidate.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) && NotBlocked(candidate)
                && File.Exists(candidate))
            {
                return candidate;
            }
        }

        // Otherwise pick the install dir's executable that best matches the product name.
        if (app.GetValue("InstallLocation") is not string dir || dir.Length == 0 || !Directory.Exists(dir.Trim().Trim('"')))
        {
            return null;
        }

        try
        {
            // First word of 3 or more characters, e.g. "Bambu Studio" gives "Bambu" and "3D
            // Builder" gives "Builder". The result is null when no word is that long.
            string token = displayName.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries)
                .FirstOrDefault(t => t.Length >= 3);
            var candidates = Directory.EnumerateFiles(dir.Trim().Trim('"'), "*.exe", SearchOption.TopDirectoryOnly)
                .Where(NotBlocked)
                .ToList();

            // With no name match, the first non-blocked exe in enumeration order is used.
            return candidates.FirstOrDefault(e => token is not null
                       && Path.GetFileNameWithoutExtension(e).Contains(token, StringComparison.OrdinalIgnoreCase))
                   ?? candidates.FirstOrDefault();
        }
        catch
        {
            // The install directory may be unreadable or vanish mid-scan; the record is then
            // skipped.
            return null;
        }
    }

    private static void ReadStartMenu(string root, Dictionary<string, string> found)
    {
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
        {
            return;
        }

        IEnumerable<string> shortcuts;
        try
        {
            shortcuts = Directory.EnumerateFiles(root, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true });
        }
        catch
        {
            return;
        }

        foreach (string lnk in shortcuts)
        {
            string label = Path.GetFileNameWithoutExtension(lnk);
            // Only the shortcut's file name is matched, so only candidate shortcuts have their
            // bytes read.
            if (!IsKnown(label, string.Empty))
            {
                continue;
            }

            string exe = ResolveShortcut(lnk);
            if (exe is not null)
            {
                TryAdd(exe, label.Trim(), found);
            }
        }
    }

    private static void TryAddKnown(string exe, string name, Dictionary<string, string> found)
    {
        if (IsKnown(name, exe))
        {
            TryAdd(exe, name, found);
        }
    }

    private static void TryAdd(string exe, string name, Dictionary<string, string> found)
    {
        if (!string.IsNullOrEmpty(exe) && exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            && NotBlocked(exe) && File.Exists(exe) && !found.ContainsKey(exe))
        {
            found[exe] = name;
        }
    }

    /// <summary>Does this entry look like one of the creative tools we list? Matched against the
    /// entry's name and exe filename.</summary>
    private static bool IsKnown(string displayName, string exePath)
    {
        // Keys are lowercase, so the haystack is lowered to match. An empty exe path adds only a
        // trailing space.
        string hay = (displayName + " " + Path.GetFileNameWithoutExtension(exePath)).ToLowerInvariant();
        return KnownApps.Any(k => hay.Contains(k));
    }

    private static bool NotBlocked(string exePath)
    {
        string file = Path.GetFileNameWithoutExtension(exePath);
        return !ExeBlocklist.Any(b => file.Contains(b, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The binary's embedded product name, falling back to the file name.</summary>
    private static string FriendlyName(string exePath)
    {
        try
        {
            // FileDescription is preferred over ProductName, and the file name is the last resort.
            var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(exePath);
            string product = info.FileDescription;
            if (string.IsNullOrWhiteSpace(product))
            {
                product = info.ProductName;
            }

            if (string.IsNullOrWhiteSpace(product))
            {
                product = Path.GetFileNameWithoutExtension(exePath);
            }

            return product.Trim();
        }
        catch
        {
            return Path.GetFileNameWithoutExtension(exePath);
        }
    }

    /// <summary>
    /// Resolves a Windows shortcut (.lnk) to its target executable, by reading the shell-link
    /// header directly (MS-SHLLINK). Self-contained — no COM dependency.
    /// Returns null for targets we can't — or shouldn't — use.
    /// </summary>
    private static string ResolveShortcut(string lnkPath)
    {
        try
        {
            byte[] b = File.ReadAllBytes(lnkPath);
            // 76 (0x4C) is the fixed shell-link header size; anything shorter cannot be a
            // shortcut.
            if (b.Length < 76)
            {
                return null;
            }

            // HeaderSize must be 0x4C.
            uint flags = BitConverter.ToUInt32(b, 0x14);
            int pos = 0x4C;

            // Skip LinkTargetIDList if present.
            if ((flags & 0x1) != 0)
            {
                if (pos + 2 > b.Length)
                {
                    return null;
                }

                ushort idSize = BitConverter.ToUInt16(b, pos);
                // IDListSize does not count its own 2-byte field, hence the extra 2.
                pos += 2 + idSize;
            }

            // Without LocalBasePath there is no file target (a network or shell link).
            if ((flags & 0x2) == 0 || pos + 28 > b.Length)
            {
                return null;
            }

            int infoStart = pos;
            uint infoSize = BitConverter.ToUInt32(b, pos + 4);
            uint infoFlags = BitConverter.ToUInt32(b, pos + 8);
            // Bit 0 of LinkInfoFlags (VolumeIDAndLocalBasePath) must be set for a local path to
            // exist.
            if ((infoFlags & 0x1) == 0)
            {
                return null;
            }

            // Prefer the Unicode path at the end of the LinkInfo table.
            if (infoSize >= 0x24 && pos + 0x20 <= b.Length)
            {
                uint uniOff = BitConverter.ToUInt32(b, pos + 0x1C);
                if (uniOff != 0)
                {
                    // Offsets are relative to the start of the LinkInfo block, not the file.
                    return ReadStringZ(b, infoStart + (int)uniOff, unicode: true);
                }
            }

            // LocalBasePathOffset is at 0x10 and points at a NUL-terminated byte string.
            uint ansiOff = BitConverter.ToUInt32(b, pos + 0x10);
            return ansiOff == 0 ? null : ReadStringZ(b, infoStart + (int)ansiOff, unicode: false);
        }
        catch
        {
            return null;
        }
    }

    private static string ReadStringZ(byte[] b, int offset, bool unicode)
    {
        // A bad offset from a damaged shortcut returns null instead of throwing.
        if (offset < 0 || offset >= b.Length)
        {
            return null;
        }

        int end = offset;
        if (unicode)
        {
            // Unicode strings end at a two-byte NUL. With no terminator, reading stops at the
            // buffer end.
            while (end + 1 < b.Length && (b[end] != 0 || b[end + 1] != 0))
            {
                end += 2;
            }

            return System.Text.Encoding.Unicode.GetString(b, offset, end - offset);
        }

        while (end < b.Length && b[end] != 0)
        {
            end++;
        }

        // The ANSI code page, which .NET serves only through the code-pages provider.
        System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);
        return System.Text.Encoding.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage)
            .GetString(b, offset, end - offset);
    }

    // ---------------------------------------------------------------- Shell COM interop

    private enum ASSOC_FILTER
    {
        NONE = 0,            // every registered handler
        RECOMMENDED = 0x1,   // the shell's recommended set (Explorer's "Open with" list)
    }

    /// <summary>
    /// PreserveSig = false turns a failing HRESULT into an exception.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHAssocEnumHandlers(string pszExtra, ASSOC_FILTER afFilter,
        out IEnumAssocHandlers ppEnumHandler);

    // The two GUIDs below are part of the public Windows API surface (shlobj_core.h).
    [ComImport]
    [Guid("f04061ac-1659-4a3f-a954-775aa57fc083")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IAssocHandler
    {
        /// <summary>
        /// Methods must stay in header order, unused ones included, so each maps to its vtable
        /// slot.
        /// </summary>
        [PreserveSig] int GetName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig] int GetUIName([MarshalAs(UnmanagedType.LPWStr)] out string ppsz);
        [PreserveSig] int GetIconLocation([MarshalAs(UnmanagedType.LPWStr)] out string ppszPath, out int pIndex);
        [PreserveSig] int IsRecommended();
        [PreserveSig] int MakeDefault([MarshalAs(UnmanagedType.LPWStr)] string pszDescription);
        [PreserveSig] int Invoke(IntPtr pdo);
        [PreserveSig] int CreateInvoker(IntPtr pdo, out IntPtr ppInvoker);
    }

    [ComImport]
    [Guid("973810ae-9599-4b88-9e4d-6ee98c9552da")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumAssocHandlers
    {
        [PreserveSig] int Next(int celt, [Out][MarshalAs(UnmanagedType.LPArray)] IAssocHandler[] rgelt,
            out int pceltFetched);
    }
}
