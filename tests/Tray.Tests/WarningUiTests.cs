/*
 * Checks that the tray's warning composer maps each response value to a fixed title and body and
 * builds a guidance URL from the escaped token. The last case shows that matching is
 * case-sensitive: "Isolate" falls back to the generic text.
 */
using Zenrorel.Agent.Tray;

namespace Zenrorel.Agent.Tray.Tests;

public class WarningUiTests
{
    [Theory]
    [InlineData("warn", "Zenrorel noticed something",
        "A possible threat was detected and is being watched. No action is needed from you right now.")]
    [InlineData("restrict", "Zenrorel limited an action to keep you safe",
        "An action was blocked or limited while a possible threat is checked. This is intentional.")]
    [InlineData("isolate", "Zenrorel isolated this device to contain a threat",
        "This device was disconnected from the network to stop a threat from spreading. Your IT team has been notified and can restore access.")]
    [InlineData("Isolate", "Zenrorel security notice", "A security event occurred on this device.")]
    public void ComposesTheFixedTextAndTheEscapedGuidanceUrl(string response, string title, string body)
    {
        // The token "a/b?c" is escaped to a%2Fb%3Fc and appended after "g/" on the configured
        // base.
        var view = new WarningUi("https://aware.vendor.example/").Compose(response, "a/b?c");

        Assert.Equal(new WarningUi.WarningView(title, body, "https://aware.vendor.example/g/a%2Fb%3Fc"), view);
    }
}
