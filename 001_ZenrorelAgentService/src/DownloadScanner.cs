using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Per downloaded file: SHA-256 plus source, Suspicious handling, the file path, the destination disk
/// and the source domain (docs/requirements.md #8). A Download-scan event is produced for every file.
/// </summary>
public sealed class DownloadScanner
{
    private readonly IFileScanner _scanner;

    public DownloadScanner(IFileScanner? scanner = null)
    {
        _scanner = scanner ?? new NoopFileScanner();
    }

    /// <summary>SHA-256 of the file content, rendered the way the audit log records it.</summary>
    public static string ComputeSha256(Stream content)
    {
        // Hashes from the stream's current position to its end.
        using var sha = SHA256.Create();
        var digest = sha.ComputeHash(content);
        // The result is "sha256:" followed by 64 lowercase hex digits. Allow-list and reputation
        // entries must use exactly this form to match.
        return "sha256:" + Convert.ToHexString(digest).ToLowerInvariant();
    }

    /// <summary>SHA-256 of a file on disk.</summary>
    public static string ComputeSha256OfFile(string filePath)
    {
        using var stream = File.OpenRead(filePath);
        return ComputeSha256(stream);
    }

    /// <summary>
    /// Decides what happens to a downloaded file. The Allow-list is consulted first, by hash and then by
    /// source domain (requirements.md #8). A <see cref="ScanVerdict.Suspicious"/> verdict quarantines the
    /// file (#14) and a malicious one blocks it, unless an Allow-list entry clears it.
    /// </summary>
    public static DownloadVerdict Decide(
        ScanVerdict scan,
        string fileHash,
        string? sourceDomain,
        IEnumerable<AllowListEntry> allowList)
    {
        // An allow-list match overrides every verdict, Malicious included, and the first matching
        // entry ends the search.
        foreach (var entry in allowList)
        {
            // Comparison is ordinal, so case must match exactly. A domain entry covers only that
            // exact host, not its subdomains.
            var matchesHash = string.Equals(entry.Kind, "file_hash", StringComparison.Ordinal)
                              && string.Equals(entry.Value, fileHash, StringComparison.Ordinal);
            // With no source domain, only file_hash entries can match.
            var matchesDomain = string.Equals(entry.Kind, "domain", StringComparison.Ordinal)
                                && sourceDomain is not null
                                && string.Equals(entry.Value, sourceDomain, StringComparison.Ordinal);
            if (matchesHash || matchesDomain)
            {
                return DownloadVerdict.Allowed;
            }
        }

        // Clean, and any other verdict, falls through to Allowed.
        return scan switch
        {
            ScanVerdict.Malicious => DownloadVerdict.Blocked,
            ScanVerdict.Suspicious => DownloadVerdict.Quarantined,
            _ => DownloadVerdict.Allowed,
        };
    }

    /// <summary>Scans <paramref name="filePath"/> and returns the verdict plus the download-scan event to send.</summary>
    public DownloadDecision Handle(string filePath, string? source, IEnumerable<AllowListEntry> allowList)
    {
        // The hash is computed once and shared by the scanner and the allow-list check.
        var fileHash = ComputeSha256OfFile(filePath);
        var domain = DomainOf(source);
        var verdict = Decide(_scanner.Scan(filePath, fileHash), fileHash, domain, allowList);
        var envelope = BuildEvent(fileHash, source, verdict);
        return new DownloadDecision(verdict, envelope);
    }

    /// <summary>The verdict rendered in the lowercase form design.md §8.4 uses on the wire.</summary>
    internal static string VerdictWire(DownloadVerdict v) => v switch
    {
        DownloadVerdict.Allowed => "allowed",
        DownloadVerdict.Blocked => "blocked",
        DownloadVerdict.Quarantined => "quarantined",
        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };

    internal static string? DomainOf(string? source)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            return null;
        }
        // A relative or malformed source yields no domain, so no domain entry can clear the file.
        return Uri.TryCreate(source, UriKind.Absolute, out var uri) ? uri.Host : null;
    }

    private static Envelope BuildEvent(string fileHash, string? source, DownloadVerdict verdict)
    {
        // The source key is left out entirely when there is no source. The event carries the raw
        // source, not the extracted domain.
        object detail = source is null
            ? new { detected_at = DateTimeOffset.UtcNow.ToString("o"), file_hash = fileHash, verdict = VerdictWire(verdict) }
            : new
            {
                detected_at = DateTimeOffset.UtcNow.ToString("o"),
                file_hash = fileHash,
                source,
                verdict = VerdictWire(verdict),
            };
        return new Envelope
        {
            Type = "event.download",
            TenantId = "",
            DeviceId = "",
            Payload = JsonSerializer.SerializeToElement(detail),
        };
    }
}

/// <summary>The outcome of processing one downloaded file: what to do with it and the event to report.</summary>
public sealed record DownloadDecision(DownloadVerdict Verdict, Envelope Event);
