/*
 * Round-trips documents, settings and recovery data through temporary files. A saved document must
 * load back to the same JSON with a matching file fingerprint; damaged JSON must fail, and an
 * empty object must still gain a page. Saves must back up the previous file and refuse when the
 * file changed on disk. Output must stay off the open project and leave nothing behind on failure.
 * A recovery written by one session must be found and deletable by the next.
 */
using System.Text.Json;
using Xunit;

namespace CaldeVio.Tests;

/// <summary>
/// These tests read and write the settings file that SettingsStore uses, so the shared collection
/// keeps them from running in parallel with other classes in it.
/// </summary>
[Collection("Settings file")]
public class PersistenceTests
{
    /// <summary>
    /// Each call makes its own temporary subfolder, so files from different tests never collide.
    /// </summary>
    private static string TempFile(string name) => Path.Combine(Directory.CreateTempSubdirectory("caldevio-doc-").FullName, name);

    [Fact]
    public void DocumentWithTextPictureAndTableLoadsBackEqual()
    {
        var document = new JalveLorDocument { Title = "Spring fair" };
        var table = new TableModel { RowHeights = [8, 8], ColumnWidths = [30, 30] };
        table.Cells.Add(new TableCellModel { Row = 0, Column = 0, Text = "Stall" });
        document.Pages.Add(new PageModel { Name = "Page 1", Items =
        [
            new DesignObjectModel { Type = DesignObjectType.Text, Text = "Welcome", FontSizePt = 24, Bold = true },
            new DesignObjectModel { Type = DesignObjectType.Image, ImagePngBase64 = Convert.ToBase64String([137, 80, 78, 71]), ImageFit = ImageFitMode.Fill },
        ] });
        document.Pages.Add(new PageModel { Name = "Page 2", Guides = [new GuideModel { Orientation = GuideOrientation.Vertical, PositionMm = 105, IsFold = true }],
            Items = [new DesignObjectModel { Type = DesignObjectType.Table, Table = table }] });
        var path = TempFile("fair.jalvelor");

        DocumentPersistence.SaveAtomic(path, document);
        var loaded = NativeDocumentFile.Open(path, out var fingerprint);

        // Comparing the serialised JSON checks every saved property at once.
        Assert.Equal(JsonSerializer.Serialize(document, JsonOptions.Default), JsonSerializer.Serialize(loaded, JsonOptions.Default));
        // The fingerprint returned by Open should equal a fresh capture of the same unchanged
        // file.
        Assert.Equal(DocumentFileFingerprint.Capture(path), fingerprint);
        Assert.Equal("Stall", loaded.Pages[1].Items[0].Table!.Cells[0].Text);
    }

    [Fact]
    public void DamagedOrEmptyFilesFailOrAreNormalised()
    {
        var damaged = TempFile("damaged.jalvelor");
        File.WriteAllText(damaged, "{ \"Pages\": [ {");
        // Truncated JSON is expected to surface as InvalidDataException, while an empty object
        // loads with a single page.
        Assert.Throws<InvalidDataException>(() => DocumentPersistence.Load(damaged));

        var empty = TempFile("empty.jalvelor");
        File.WriteAllText(empty, "{}");
        Assert.Single(DocumentPersistence.Load(empty).Pages);
    }

    [Fact]
    public void SaveRefusesAProjectChangedOnDiskAndBacksUpTheOldVersion()
    {
        var path = TempFile("project.jalvelor");
        var backups = Path.GetDirectoryName(path)! + "/backups";
        var first = NativeDocumentFile.Save(path, JalveLorDocument.Create(210, 297), null, backups);
        // The first save has no earlier file and passes no fingerprint (null), so no backup is
        // expected.
        Assert.Null(first.BackupPath);

        // Passing the fingerprint from the first save lets the overwrite go ahead, and the
        // previous file is copied into the backup folder.
        var second = NativeDocumentFile.Save(path, JalveLorDocument.Create(148, 210), first.Fingerprint, backups);
        Assert.True(File.Exists(second.BackupPath));
        Assert.Single(AdvancedDocumentServiceVersionFolder(path, backups));

        // Appending one space changes the file on disk, so second.Fingerprint no longer matches
        // and the save must throw.
        File.AppendAllText(path, " ");
        Assert.Throws<DocumentChangedOnDiskException>(() => NativeDocumentFile.Save(path, JalveLorDocument.Create(210, 297), second.Fingerprint, backups));
    }

    [Fact]
    public void SavesInARowEachKeepTheirOwnBackup()
    {
        var path = TempFile("quick.jalvelor");
        var backups = Path.GetDirectoryName(path)! + "/backups";
        var saved = NativeDocumentFile.Save(path, JalveLorDocument.Create(210, 297), null, backups);
        // The first save makes no backup and each of the three following overwrites makes one, so
        // three backups mean quick saves don't replace each other's copy.
        for (int i = 0; i < 3; i++) saved = NativeDocumentFile.Save(path, JalveLorDocument.Create(210, 297), saved.Fingerprint, backups);
        Assert.Equal(3, AdvancedDocumentServiceVersionFolder(path, backups).Length);
    }

    /// <summary>
    /// Lists the .jalvelor backups in the folder that NativeDocumentFile picks for this project and
    /// backup root.
    /// </summary>
    private static string[] AdvancedDocumentServiceVersionFolder(string path, string backups) =>
        Directory.GetFiles(NativeDocumentFile.BackupFolderFor(path, backups), "*.jalvelor");

    [Fact]
    public void OutputNeverReplacesTheOpenProjectAndKeepsItsExtension()
    {
        var project = TempFile("open.jalvelor");
        File.WriteAllText(project, "{}");
        // Writing is refused when the target's extension is not among those allowed, and also when
        // the target is the open project itself, even with its extension allowed.
        Assert.Throws<InvalidOperationException>(() => SafeFileOutput.Write(project.Replace(".jalvelor", ".pdf"), [".png"], project, _ => { }));
        Assert.Throws<InvalidOperationException>(() => SafeFileOutput.Write(project, [".jalvelor"], project, _ => { }));

        var output = Path.ChangeExtension(project, ".pdf");
        // The writer callback receives a temporary path. If it throws, the exception passes
        // through and the target is never created; if it succeeds, its content appears at the
        // target.
        Assert.Throws<IOException>(() => SafeFileOutput.Write(output, [".pdf"], project, _ => throw new IOException("disk full")));
        Assert.False(File.Exists(output));
        SafeFileOutput.Write(output, [".pdf"], project, temporary => File.WriteAllText(temporary, "%PDF"));
        Assert.Equal("%PDF", File.ReadAllText(output));
        // The slash, which a file name can't hold, becomes a dash.
        Assert.Equal("Q1-Q2 report", SafeFileOutput.SuggestedName("Q1/Q2 report"));
    }

    [Fact]
    public void SettingsRoundTripAndFailedSavePutsTheOldChoiceBack()
    {
        var settings = SettingsStore.Load();
        settings.LastFolder = "/tmp/designs";
        settings.PrintCopies = 3;
        settings.FontSubstitutions["Garamond"] = "Georgia";
        SettingsStore.Save(settings);

        var loaded = SettingsStore.Load();
        Assert.Equal("/tmp/designs", loaded.LastFolder);
        Assert.Equal(3, loaded.PrintCopies);
        // Looking up "GARAMOND" expects the loaded substitution map to ignore case.
        Assert.Equal("Georgia", loaded.FontSubstitutions["GARAMOND"]);

        // The save delegate fails with "read-only". TryUpdate is expected to return false, leave
        // AutomaticDocumentChecks at its old value (true) and hand back that error.
        Assert.False(OutputCheckPreferences.TryUpdate(loaded, false, (AppSettings _, out string? error) => { error = "read-only"; return false; }, out var message));
        Assert.True(loaded.AutomaticDocumentChecks);
        Assert.Equal("read-only", message);
    }

    [Fact]
    public async Task RecoverySessionIsFoundByTheNextSessionAndDeleted()
    {
        var folder = Directory.CreateTempSubdirectory("caldevio-recovery-").FullName;
        var crashed = new DocumentRecoverySession(folder);
        crashed.Begin();
        await crashed.WriteAsync(JsonSerializer.SerializeToUtf8Bytes(new JalveLorDocument { Title = "Unsaved" }, JsonOptions.Default));
        // The writing session doesn't count its own file as a recovery. Only a later session over
        // the same folder sees it, as after a restart following a crash.
        Assert.False(crashed.HasCurrentRecovery);

        var next = new DocumentRecoverySession(folder);
        next.Begin();
        Assert.True(next.HasCurrentRecovery);
        Assert.Equal("Unsaved", next.LoadRecovery()!.Title);
        next.Delete();
        Assert.False(next.HasCurrentRecovery);
        Assert.Null(next.LoadRecovery());
    }
}
