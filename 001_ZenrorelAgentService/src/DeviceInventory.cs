/*
 * Collects a Windows inventory snapshot: the hostname qualified with its DNS domain, the CPU
 * vendor, the OS edition and version, and the installed Chrome versions. The result is an
 * anonymous object with snake_case property names. Registry and file lookups swallow access and IO
 * errors, so an unreadable source yields null or no entry rather than an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security;
using Microsoft.Win32;

namespace Zenrorel.Agent.Service;

[SupportedOSPlatform("windows")]
internal static class DeviceInventory
{
    /// <summary>
    /// Yields null when the key or value is missing, the value is not a string, or reading is
    /// denied.
    /// </summary>
    private static string? RegistryString(string subkey, string value)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subkey);
            return key?.GetValue(value) as string;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { return null; }
    }

    internal static object Collect()
    {
        var vendor = RegistryString(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "VendorIdentifier");
        var productType = RegistryString(@"SYSTEM\CurrentControlSet\Control\ProductOptions", "ProductType");
        var version = Environment.OSVersion.Version;
        // On major version 10, build 22000 and above is reported as Windows 11. For example,
        // 10.0.22631 gives "Windows 11" and 10.0.19045 gives "Windows 10". A null ProductType
        // falls through to "Windows".
        var os = productType switch
        {
            "WinNT" => version.Major == 10 && version.Build >= 22000 ? "Windows 11"
                : version.Major == 10 ? "Windows 10" : "Windows",
            "ServerNT" or "LanmanNT" => "Windows Server",
            _ => "Windows",
        };
        // The three roots can name the same folder, so the set keeps one entry per version.
        var browsers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var root in new[] { Environment.GetEnvironmentVariable("ProgramW6432"),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            if (string.IsNullOrWhiteSpace(root)) continue;
            try
            {
                var executable = Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
                if (!File.Exists(executable)) continue;
                var info = System.Diagnostics.FileVersionInfo.GetVersionInfo(executable);
                // A major part of 0 is treated as having no usable version, so that file adds
                // nothing.
                if (info.ProductMajorPart > 0)
                    browsers.Add(new Version(info.ProductMajorPart, info.ProductMinorPart,
                        info.ProductBuildPart, info.ProductPrivatePart).ToString());
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or SecurityException or IOException) { }
        }
        string? hostname = null;
        try
        {
            var properties = IPGlobalProperties.GetIPGlobalProperties();
            // The hostname stays null unless a DNS domain is set. For example, "pc01" with
            // "corp.example." becomes "pc01.corp.example".
            if (!string.IsNullOrWhiteSpace(properties.DomainName))
                hostname = properties.HostName + "." + properties.DomainName.Trim('.');
        }
        catch (NetworkInformationException) { }
        // Other vendor strings pass through unchanged, and null stays null.
        var normalizedVendor = vendor switch
        {
            "AuthenticAMD" => "AMD",
            "GenuineIntel" => "Intel",
            _ => vendor,
        };
        // The browser versions are sorted ordinally so that the output order is stable.
        return new
        {
            hostname,
            cpu_vendor = normalizedVendor,
            os_family = "windows",
            os_edition = os,
            os_version = version.ToString(),
            browsers = browsers.Order(StringComparer.Ordinal).ToArray(),
        };
    }
}
