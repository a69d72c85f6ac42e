using System;
using System.Collections.Generic;
using System.Text.Json;
using Zenrorel.Agent.Protocol;

namespace Zenrorel.Agent.Service;

/// <summary>
/// A Command is executed only when its origin, integrity, freshness and uniqueness all check out
/// (docs/requirements.md #6; docs/design.md §8.2). Verification happens before execution, and every
/// command produces a CommandResult.
/// </summary>
public sealed class CommandHandler
{
    private readonly CommandVerifier _verifier;
    private readonly ReplayCache _replayCache;
    private readonly ICommandExecutor _executor;
    private readonly Func<DateTimeOffset> _now;

    public CommandHandler(
        CommandVerifier verifier,
        ReplayCache replayCache,
        ICommandExecutor executor,
        Func<DateTimeOffset>? now = null)
    {
        _verifier = verifier;
        _replayCache = replayCache;
        _executor = executor;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Verifies <paramref name="command"/> and, only if it passes every check, executes it.</summary>
    public Envelope Handle(Envelope command)
    {
        // The signature is checked before the nonce is recorded, so an envelope that fails
        // verification never enters the replay cache.
        if (!_verifier.Verify(command))
        {
            return Result(command, "rejected", "bad_signature");
        }
        // The nonce is recorded before expiry is checked. An expired command therefore still
        // consumes its nonce, and a resend with the same nonce is reported as replayed.
        if (!_replayCache.TryRecord(command.Nonce))
        {
            return Result(command, "rejected", "replayed_nonce");
        }
        if (IsExpired(command))
        {
            return Result(command, "expired", "past_expiry");
        }

        var (type, args) = ParseCommand(command);
        try
        {
            _executor.Execute(type, args);
        }
        catch (Exception ex)
        {
            // The executor's exception message becomes the detail of the result that is sent back.
            return Result(command, "failure", ex.Message);
        }

        return Result(command, "success", null);
    }

    /// <summary>
    /// A missing or unparseable expiry counts as expired. A command stays live only while now is
    /// not past its expiry, so now equal to expiry still passes.
    /// </summary>
    private bool IsExpired(Envelope command)
    {
        if (string.IsNullOrEmpty(command.Expiry))
        {
            return true;
        }
        return !DateTimeOffset.TryParse(command.Expiry, out var expiry) || _now() > expiry;
    }

    private static (string Type, JsonElement Args) ParseCommand(Envelope command)
    {
        var innerCommand = command.Payload.GetProperty("command");
        var type = innerCommand.GetProperty("type").GetString() ?? "";
        // Args is optional. Without it, the default JsonElement (ValueKind Undefined) is handed to
        // the executor.
        var args = innerCommand.TryGetProperty("args", out var a)
            ? a
            : default;
        return (type, args);
    }

    /// <summary>Every result c&lt;-&gt;s is an Envelope, so the command path is visible in one wire format (design.md §8.1).</summary>
    private static Envelope Result(Envelope command, string result, string? detail)
    {
        var payload = new Dictionary<string, object?> { ["command_id"] = command.Id, ["result"] = result };
        // Detail is left out rather than sent as null, so a success result carries only command_id
        // and result.
        if (detail is not null)
        {
            payload["detail"] = detail;
        }
        return new Envelope
        {
            Type = "command_result",
            TenantId = command.TenantId,
            DeviceId = command.DeviceId,
            Payload = JsonSerializer.SerializeToElement(payload),
        };
    }
}
