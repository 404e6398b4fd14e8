/*
 * Checks that LocalPack.Apply puts an entry for the local zip first in a release's history and
 * keeps at most thirty entries.
 */
namespace Lorlelio.Tests;

public class LocalPackTests
{
    [Fact]
    public void LocalPackGoesFirstInAHistoryOfAtMostThirty()
    {
        var pack = new LocalPack("Моя сборка", new string('A', 64));
        var local = pack.Apply(Release.BuiltIn);
        // The revision is "local-" followed by the first 12 characters of the pack's hash.
        Assert.Equal(new Update("local-AAAAAAAAAAAA", "Моя сборка", "Локальная сборка", DateTimeOffset.MinValue), local.History[0]);
        Assert.Equal(Release.BuiltIn.History, local.History.Skip(1));
        Assert.Equal(("local-zip", pack.Hash), (local.DriveId, local.Hash));

        var thirty = Release.BuiltIn with { History = Enumerable.Range(0, 30).Select(i => new Update("r" + i, "n" + i, "", default)).ToArray() };
        var capped = pack.Apply(thirty).History;
        Assert.Equal(30, capped.Length);
        Assert.Equal("r28", capped[^1].Revision);
    }
}
