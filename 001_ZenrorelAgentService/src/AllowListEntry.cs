namespace Zenrorel.Agent.Service;

/// <summary>One Allow-list entry: its kind ("file_hash" or "domain") and the value it matches.</summary>
public sealed record AllowListEntry(string Kind, string Value);
