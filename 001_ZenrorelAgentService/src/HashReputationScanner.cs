using System.Collections.Generic;

namespace Zenrorel.Agent.Service;

/// <summary>
/// Flags a file whose SHA-256 is already known bad. Reputation lists are fed in from outside at runtime -
/// via the Trust Boundary - so the mechanism itself ships no detection logic. This is a
/// blocklist, not a detection engine.
/// </summary>
public sealed class HashReputationScanner : IFileScanner
{
    private readonly IReadOnlySet<string> _malicious;
    private readonly IReadOnlySet<string> _suspicious;

    public HashReputationScanner(IReadOnlySet<string> malicious, IReadOnlySet<string> suspicious)
    {
        _malicious = malicious;
        _suspicious = suspicious;
    }

    /// <summary>
    /// Lookup uses each set's own comparer, so entries must match the hash string exactly as
    /// passed, e.g. the sha256: form from DownloadScanner.
    /// </summary>
    public ScanVerdict Scan(string filePath, string fileHash)
    {
        // Malicious is checked first, so a hash on both lists is reported Malicious.
        if (_malicious.Contains(fileHash))
        {
            return ScanVerdict.Malicious;
        }
        if (_suspicious.Contains(fileHash))
        {
            return ScanVerdict.Suspicious;
        }
        return ScanVerdict.Clean;
    }
}
