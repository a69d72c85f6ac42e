namespace Zenrorel.Agent.Service;

/// <summary>
/// The reference <see cref="IFileScanner"/>: judges nothing and therefore never blocks.
/// Product scanners - MS Defender, third parties - are not redistributed with Zenrorel (docs/terminology.md).
/// </summary>
public sealed class NoopFileScanner : IFileScanner
{
    /// <summary>
    /// Always Clean, so with this scanner Decide returns Allowed for every file.
    /// </summary>
    public ScanVerdict Scan(string filePath, string fileHash) => ScanVerdict.Clean;
}
