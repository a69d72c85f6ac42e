// Response layer: 2-step Host Isolation gate when a threat is detected. High-confidence
// detections request isolation via US2; medium-confidence detections need an EXPLICIT
// per-detection approval so work is never silently cut off.
using System.Runtime.Versioning;

namespace Zenrorel.Agent.Service;

/// <summary>
/// What to do for a detection. Pure data in/out so it is unit-testable and security-checkable.
/// </summary>
public sealed record IsolationRequest(
    string TenantId,
    string DeviceId,
    string? ThreatCategory,
    bool HighConfidence,
    string? ApprovalRef);

/// <summary>
/// Response engine: confidence-based WARN / RESTRICT / ISOLATE with a 2-step Host
/// Isolation gate. If US2 does not isolate, the engine falls back to RESTRICT.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ResponseEngine
{
    /// <summary>Confidence of a detection.</summary>
    public enum Confidence { Low, Medium, High }

    /// <summary>What the agent ended up doing.</summary>
    public enum ResponseLevel { Warn, Restrict, Isolate }

    /// <summary>Input to a detection's response gate.</summary>
    public sealed record Detection(
        string TenantId,
        string DeviceId,
        string Category,
        Confidence Confidence,
        bool PolicyWantsIsolation,
        string? ApprovalRef = null);

    /// <summary>Result of the gate for a detection.</summary>
    public sealed record ResponseDecision(ResponseLevel Applied, bool IsolationPendingApproval)
    {
        /// <summary>Wire value for the ThreatReport response field.</summary>
        public string ResponseWireValue => Applied switch
        {
            ResponseLevel.Warn => "warn",
            ResponseLevel.Restrict => "restrict",
            ResponseLevel.Isolate => "isolate",
            _ => "warn",
        };
    }

    private readonly IUs2CommandPort _us2;

    public ResponseEngine(IUs2CommandPort us2) => _us2 = us2;

    /// <summary>
    /// 2-step gate for a single detection.
    /// </summary>
    public ResponseDecision Respond(Detection detection)
    {
        // Low is tested before the policy, so a Low detection never reaches US2, even when the
        // policy asks for isolation.
        if (detection.Confidence is Confidence.Low)
        {
            // Low confidence NEVER enforces destructively.
            return new ResponseDecision(ResponseLevel.Warn, IsolationPendingApproval: false);
        }

        if (!detection.PolicyWantsIsolation)
        {
            // Policy did not call for isolation: Restrict, never isolate.
            return new ResponseDecision(ResponseLevel.Restrict, IsolationPendingApproval: false);
        }

        // Separate gating for high vs medium.
        var high = detection.Confidence == Confidence.High;
        // An empty string counts as no approval. Any non-empty ref is accepted as given and is not
        // validated here.
        var hasApproval = !string.IsNullOrEmpty(detection.ApprovalRef);

        // High passes with or without approval. Medium passes only with an approval ref.
        if (!(high || hasApproval))
        {
            // Medium confidence without explicit per-detection approval: NO isolation — it
            // waits for an administrator approval.
            return new ResponseDecision(ResponseLevel.Restrict, IsolationPendingApproval: true);
        }

        // High confidence or approved: request isolation through US2.
        var req = new IsolationRequest(
            detection.TenantId,
            detection.DeviceId,
            detection.Category,
            HighConfidence: high,
            ApprovalRef: detection.ApprovalRef);

        // Only an Isolated outcome yields Isolate. Every other outcome falls through to Restrict
        // with isolation still pending.
        var outcome = _us2.RequestIsolation(req);

        if (outcome == IsolationOutcome.Isolated)
            return new ResponseDecision(ResponseLevel.Isolate, IsolationPendingApproval: false);

        // US2 did not isolate: fall back to Restrict, isolation stays pending.
        return new ResponseDecision(ResponseLevel.Restrict, IsolationPendingApproval: true);
    }
}
