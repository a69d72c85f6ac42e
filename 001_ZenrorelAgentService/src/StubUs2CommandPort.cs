// Test / fallback IUs2CommandPort double for the response engine. Returns Isolated ONLY
// when the request is high-confidence or carries an approval ref. This is NOT the
// production US2 transport.
using System.Runtime.Versioning;

namespace Zenrorel.Agent.Service;

/// <summary>Returns Isolated for any request that is high-confidence or carries an approval ref; PendingApproval otherwise.</summary>
[SupportedOSPlatform("windows")]
public sealed class StubUs2CommandPort : IUs2CommandPort
{
    public IsolationOutcome RequestIsolation(IsolationRequest request)
    {
        // This repeats the engine's own gate, so calls coming through ResponseEngine always get
        // Isolated. PendingApproval is only returned on direct calls.
        if (request.HighConfidence || !string.IsNullOrEmpty(request.ApprovalRef))
            return IsolationOutcome.Isolated;
        return IsolationOutcome.PendingApproval;
    }
}
