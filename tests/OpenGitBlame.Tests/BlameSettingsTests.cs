/*
 * Checks that Update with a whitespace-only format stores the disabled flag, falls back to the
 * options page default, and raises Changed exactly once.
 */
using OpenGitBlame.Options;
using Xunit;

namespace OpenGitBlame.Tests;

public class BlameSettingsTests
{
    [Fact]
    public void Update_FallsBackToTheDefaultFormatForABlankOne()
    {
        var settings = new BlameSettings();
        var changes = 0;
        settings.Changed += (_, _) => changes++;

        settings.Update(false, "  ");

        Assert.False(settings.Enabled);
        Assert.Equal(GeneralOptionsPage.DefaultFormat, settings.Format);
        Assert.Equal(1, changes);
    }
}
