/*
 * Checks the print rules through the static helpers of DirectPrintService. ChoosePlan turns a
 * requested media mode, a document size in millimetres and up to two media probes into an
 * effective mode and probe, or refuses the job. Paper is compared and named, PrintJobSequence
 * applies job limits, and printer profiles must survive a save and reload of the settings file.
 * The class shares the "Settings file" collection, so xUnit does not run it in parallel with other
 * classes that write that file.
 */
using Xunit;
using static CaldeVio.DirectPrintService;

namespace CaldeVio.Tests;

[Collection("Settings file")]
public class PrintRulesTests
{
    /// <summary>
    /// The A4 probe's last four values differ from its paper size and its last two are nonzero,
    /// which the naming test expects to report HasHardMargins; A3 has zeros there and reports no
    /// hard margins.
    /// </summary>
    private static readonly MediaProbe A4 = new(210, 297, 203.2, 290.2, 3.4, 3.4);
    private static readonly MediaProbe A3 = new(297, 420, 297, 420, 0, 0);

    [Fact]
    public void AutomaticKeepsPaperThatHoldsTheDocumentAndOtherwiseAsksForDocumentSize()
    {
        // A 148×210 document fits on the A4 paper, so Automatic keeps the selected printer paper
        // and the first probe.
        var kept = ChoosePlan(PrintMediaMode.Automatic, 148, 210, A4, null);
        Assert.Equal(PrintMediaMode.SelectedPrinterPaper, kept.EffectiveMode);
        Assert.Same(A4, kept.Probe);

        // A 297×420 document does not fit A4, so AutomaticPaper switches to MatchDocumentSize and
        // takes the second probe, A3.
        var matched = ChoosePlan(PrintMediaMode.AutomaticPaper, 297, 420, A4, A3);
        Assert.Equal(PrintMediaMode.MatchDocumentSize, matched.EffectiveMode);
        Assert.Same(A3, matched.Probe);
    }

    [Fact]
    public void TooSmallOrSubstitutedPaperBlocksTheJob()
    {
        // A document that is too big for the selected paper, a probe that reports a size other
        // than the one requested, and a too-big document with no second probe all refuse the job.
        Assert.Throws<InvalidOperationException>(() => ChoosePlan(PrintMediaMode.SelectedPrinterPaper, 297, 420, A4, A3));
        Assert.Throws<InvalidOperationException>(() => ChoosePlan(PrintMediaMode.MatchDocumentSize, 99, 210, A4, A4));
        Assert.Throws<InvalidOperationException>(() => ChoosePlan(PrintMediaMode.Automatic, 297, 420, A4, null));
    }

    [Fact]
    public void PaperIsMatchedWithoutTurningAndNamed()
    {
        // A difference of 0.4 mm still matches, but swapped width and height do not, so
        // orientation counts.
        Assert.True(MediaMatches(210.4, 296.6, 210, 297));
        Assert.False(MediaMatches(297, 210, 210, 297));
        Assert.Equal("A4 portrait", DescribeMediaSize(210, 297));
        Assert.Equal("A5 landscape", DescribeMediaSize(210, 148));
        Assert.Equal("custom size", DescribeMediaSize(123, 45));
        Assert.True(A4.HasHardMargins);
        Assert.False(A3.HasHardMargins);
    }

    [Fact]
    public void JobLimitsRefuseEmptyJobsAndTooManyCopies()
    {
        // The third case refuses 20 with 999 although 4 with 999 passes, so the limit also depends
        // on the first argument.
        PrintJobSequence.Validate(4, 999);
        Assert.Throws<ArgumentException>(() => PrintJobSequence.Validate(0, 1));
        Assert.Throws<ArgumentException>(() => PrintJobSequence.Validate(1, 1000));
        Assert.Throws<ArgumentException>(() => PrintJobSequence.Validate(20, 999));
    }

    [Fact]
    public void PrinterProfileOffsetsAreSavedAndReadBack()
    {
        var settings = SettingsStore.Load();
        settings.PrinterProfiles = new() { ["Office Laser"] = new SavedPrinterProfileSettings { PrintOffsetXmm = -1.5, PrintOffsetYmm = 2.25, PrintCopies = 2, PrintMediaMode = PrintMediaMode.MatchDocumentSize } };
        SettingsStore.Save(settings);
        // The profile is read back under a lower-case key, so the loaded profile lookup ignores
        // case.
        var profile = SettingsStore.Load().PrinterProfiles!["office laser"];
        Assert.Equal((-1.5, 2.25, 2, PrintMediaMode.MatchDocumentSize), (profile.PrintOffsetXmm, profile.PrintOffsetYmm, profile.PrintCopies, profile.PrintMediaMode));
    }
}
