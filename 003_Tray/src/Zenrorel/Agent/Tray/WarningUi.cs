using System;
using System.Runtime.Versioning;
using System.Windows.Forms;

namespace Zenrorel.Agent.Tray;

/// <summary>
/// The warning UI.
///
/// The message is always the fixed, safe "warning + advice + factual
/// containment" text. It never echoes captured content and never implies a
/// violation or an attack.
///
/// The composed <see cref="WarningView"/> carries only the fixed per-response
/// title/body strings and the guidance URL built from the base URL and the
/// guidance token. No parameter here injects captured content.
/// </summary>
public sealed class WarningUi
{
    private readonly string _awareBaseUrl;

    /// <summary>
    /// Trimming trailing slashes keeps the "/g/" join from doubling a slash, so "base/" and "base"
    /// compose the same URL.
    /// </summary>
    public WarningUi(string awareBaseUrl) => _awareBaseUrl = awareBaseUrl.TrimEnd('/');

    /// <summary>
    /// The match is exact and case-sensitive. "Warn", null or any unlisted response falls to the
    /// generic notice.
    /// </summary>
    private static string TitleFor(string response) => response switch
    {
        "warn" => "Zenrorel noticed something",
        "restrict" => "Zenrorel limited an action to keep you safe",
        "isolate" => "Zenrorel isolated this device to contain a threat",
        _ => "Zenrorel security notice",
    };

    /// <summary>
    /// Keep these keys identical to TitleFor so a title never pairs with another response's body.
    /// </summary>
    private static string BodyFor(string response) => response switch
    {
        "warn" => "A possible threat was detected and is being watched. No action is needed from you right now.",
        "restrict" => "An action was blocked or limited while a possible threat is checked. This is intentional.",
        "isolate" => "This device was disconnected from the network to stop a threat from spreading. Your IT team has been notified and can restore access.",
        _ => "A security event occurred on this device.",
    };

    /// <summary>Compose the fixed warning text and the browser guidance target.</summary>
    public WarningView Compose(string appliedResponse, string guidanceToken)
    {
        // Uri.EscapeDataString percent-encodes the token so it stays one path segment: "a/b?c"
        // becomes "a%2Fb%3Fc". A null token throws, and an empty token leaves the URL ending in
        // "/g/".
        var guidanceUrl = $"{_awareBaseUrl}/g/{Uri.EscapeDataString(guidanceToken)}";
        return new WarningView(
            Title: TitleFor(appliedResponse),
            Body: BodyFor(appliedResponse),
            GuidanceUrl: guidanceUrl);
    }

    /// <summary>
    /// Marks only the display as Windows-only; Compose stays callable on any platform.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public void Show(WarningView view, IWarningSink sink) => sink.ShowBalloon(view);

    /// <summary>
    /// The fully-formed, display-safe warning. Built only from fixed strings
    /// and the guidance URL; no captured content is ever one of these fields.
    /// </summary>
    public sealed record WarningView(string Title, string Body, string GuidanceUrl);
}

/// <summary>
/// Abstraction over the real WinForms notification surface so the composition
/// logic above stays pure and testable.
/// </summary>
public interface IWarningSink
{
    void ShowBalloon(WarningUi.WarningView view);
}
