/*
 * Checks that PublisherBatchDiscovery.Discover gathers .pub files from the given files and
 * folders, matches the extension in any case, searches subfolders only when asked, reports skipped
 * files as warnings and stops on a cancelled token.
 */
using Xunit;

namespace CaldeVio.Tests;

public class PublisherBatchTests
{
    [Fact]
    public void DiscoveryFindsPubFilesAndSkipsOthersWithAWarning()
    {
        string folder = Directory.CreateTempSubdirectory("caldevio-pub-").FullName;
        Directory.CreateDirectory(Path.Combine(folder, "old"));
        File.WriteAllText(Path.Combine(folder, "menu.pub"), "x");
        File.WriteAllText(Path.Combine(folder, "old", "flyer.PUB"), "x");
        File.WriteAllText(Path.Combine(folder, "notes.txt"), "x");

        // Without the recursive flag only the top-level menu.pub is found, and notes.txt is left
        // out of the results.
        var shallow = PublisherBatchDiscovery.Discover([], [folder], false, CancellationToken.None);
        Assert.Equal([Path.Combine(folder, "menu.pub")], shallow.Files);

        // menu.pub arrives both by name and through the folder but is counted once, so with
        // old/flyer.PUB the total is two.
        var deep = PublisherBatchDiscovery.Discover([Path.Combine(folder, "notes.txt"), Path.Combine(folder, "menu.pub")], [folder], true, CancellationToken.None);
        Assert.Equal(2, deep.Files.Count);
        Assert.Contains(deep.Warnings, w => w.StartsWith("notes.txt was skipped"));
        Assert.Throws<OperationCanceledException>(() => PublisherBatchDiscovery.Discover([], [folder], true, new CancellationToken(true)));
    }
}
