/*
 * Checks that the first entry in the loaded release notes carries the assembly's three-part
 * version and lists at least one item.
 */
using TelephoneSip.Core;
using Xunit;

namespace TelephoneSip.Tests;

public sealed class ReleaseNotesTests
{
    [Fact]
    public void TheShippedNotesOpenOnTheCurrentVersion()
    {
        var latest = ReleaseNotes.Load().First();
        Assert.Equal(typeof(ReleaseNotes).Assembly.GetName().Version!.ToString(3), latest.Version);
        Assert.NotEmpty(latest.Items);
    }
}
