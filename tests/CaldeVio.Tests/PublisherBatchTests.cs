using System.Text.Json;
using CaldeVio.NativePub;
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

        var shallow = PublisherBatchDiscovery.Discover([], [folder], false, CancellationToken.None);
        Assert.Equal([Path.Combine(folder, "menu.pub")], shallow.Files);

        var deep = PublisherBatchDiscovery.Discover([Path.Combine(folder, "notes.txt"), Path.Combine(folder, "menu.pub")], [folder], true, CancellationToken.None);
        Assert.Equal(2, deep.Files.Count);
        Assert.Contains(deep.Warnings, w => w.StartsWith("notes.txt was skipped"));
        Assert.Throws<OperationCanceledException>(() => PublisherBatchDiscovery.Discover([], [folder], true, new CancellationToken(true)));
    }

    [Fact]
    public void ConverterStandInWritesTheImportersMetadataFromPub2xhtmlOutput()
    {
        // Written as pub2xhtml writes it: page size in inches, viewBox in points, one tspan per run.
        string xhtml = Path.Combine(Directory.CreateTempSubdirectory("caldevio-pub-").FullName, "publication.xhtml");
        File.WriteAllText(xhtml, """
            <?xml version="1.0" encoding="UTF-8"?>
            <!DOCTYPE html PUBLIC "-//W3C//DTD XHTML 1.0 Strict//EN" "http://www.w3.org/TR/xhtml1/DTD/xhtml1-strict.dtd">
            <html xmlns="http://www.w3.org/1999/xhtml" xmlns:svg="http://www.w3.org/2000/svg" xmlns:xlink="http://www.w3.org/1999/xlink"><body>
            <svg:svg version="1.1" width="8.5000in" height="11.0000in" viewBox="0 0 612.0000 792.0000" >
            <svg:text x="79.2000" y="216.0000" transform="rotate(15.0000, 180.0000, 180.0000)" >
            <svg:tspan font-family="Arial" font-weight="bold" font-size="14.0000" fill="#ff0000" >
            Hello</svg:tspan>
            <svg:tspan font-family="Times New Roman" font-size="10.0000" >
             world</svg:tspan>
            </svg:text>
            <svg:image x="36.0000" y="288.0000" width="144.0000" height="72.0000" xlink:href="data:image/png;base64,iVBORw==" />
            </svg:svg>
            <hr/>
            <svg:svg version="1.1" width="8.5000in" height="11.0000in" viewBox="0 0 612.0000 792.0000" >
            </svg:svg>
            </body></html>
            """);

        using var json = JsonDocument.Parse(PubMetadata.FromXhtml(xhtml));
        Assert.Equal(1, json.RootElement.GetProperty("schemaVersion").GetInt32());
        var pages = json.RootElement.GetProperty("pages");
        Assert.Equal(2, pages.GetArrayLength());
        Assert.Equal(0, pages[1].GetProperty("textObjects").GetArrayLength());
        var text = pages[0].GetProperty("textObjects")[0];
        Assert.Equal(0, text.GetProperty("svgTextIndex").GetInt32());
        Assert.Equal(("27.94mm", "15.0000"), (text.GetProperty("properties").GetProperty("svg:x").GetString(), text.GetProperty("properties").GetProperty("librevenge:rotate").GetString()));
        var spans = text.GetProperty("paragraphs")[0].GetProperty("spans");
        Assert.Equal(["Hello", " world"], spans.EnumerateArray().Select(s => s.GetProperty("text").GetString()));
        var run = spans[0].GetProperty("properties");
        Assert.Equal(("Arial", "bold", "4.9389mm", "#ff0000"), (run.GetProperty("style:font-name").GetString(), run.GetProperty("fo:font-weight").GetString(), run.GetProperty("fo:font-size").GetString(), run.GetProperty("fo:color").GetString()));
        var image = pages[0].GetProperty("images")[0];
        Assert.Equal((0, "50.8mm"), (image.GetProperty("svgImageIndex").GetInt32(), image.GetProperty("properties").GetProperty("svg:width").GetString()));
    }
}
