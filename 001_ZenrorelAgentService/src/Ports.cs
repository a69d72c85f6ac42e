// The ports the agent's parts are joined through, and the verdicts they pass.
using System.Text.Json;

namespace Zenrorel.Agent.Service;

/// <summary>Encrypts data kept at rest, such as the offline event queue.</summary>
public interface IAtRestCrypto
{
    byte[] Encrypt(byte[] plaintext);
    byte[] Decrypt(byte[] ciphertext);
}

/// <summary>Judges one file, given its "sha256:" hash.</summary>
public interface IFileScanner
{
    ScanVerdict Scan(string filePath, string fileHash);
}

public enum ScanVerdict { Clean, Suspicious, Malicious }

/// <summary>What happens to a downloaded file.</summary>
public enum DownloadVerdict { Allowed, Blocked, Quarantined }

/// <summary>Carries out a verified command; an unsupported or failing one throws.</summary>
public interface ICommandExecutor
{
    void Execute(string type, JsonElement args);
}

/// <summary>US2: the port the response engine requests host isolation through.</summary>
public interface IUs2CommandPort
{
    IsolationOutcome RequestIsolation(IsolationRequest request);
}

public enum IsolationOutcome { Isolated, PendingApproval, Failed }
