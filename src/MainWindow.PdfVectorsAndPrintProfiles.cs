/*
 * Draws design objects into a PDF page and manages the printer profiles and File backstage pages
 * for the main window. DrawVectorObject tries to paint an object as native PDFsharp vectors and
 * returns false when the object needs the raster fallback, which DrawRasterObjectToPdf provides as
 * a 300 DPI bitmap. Printer profiles live in three places: a per-session dictionary, the computer
 * settings in _settings (with a per-printer map capped at 64 entries), and the document's
 * PrintSettings when SaveWithDocument is set. ReadActivePrintProfile and WriteActivePrintProfile
 * pick which of these applies, and the backstage handlers switch panels and resynchronise the
 * print fields from the active profile.
 */
using Microsoft.Win32;
using SharpVectors.Converters;
using SharpVectors.Renderers.Wpf;
using PdfSharp.Drawing;
using PdfSharp.Drawing.Layout;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.Content;
using PdfSharp.Pdf.Content.Objects;
using PdfSharp.Pdf.IO;
using System.IO;
using System.IO.Compression;
using System.IO.Packaging;
using System.IO.Pipes;
using System.Linq;
using System.Printing;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Xml.Linq;

namespace CaldeVio;

public partial class MainWindow
{
    /// <summary>
    /// Returns true only when the object was fully drawn as vectors; false tells the caller to use
    /// another path, and no partial output is left behind because every exit restores the saved
    /// graphics state.
    /// </summary>
    private bool DrawVectorObject(XGraphics gfx, DesignObjectModel m)
    {
        // Objects with custom paths, WordArt paint, images, groups, OLE content, or text needing
        // rich layout, decorations, letter spacing, a fixed frame or a non top-left origin are
        // rejected before anything is drawn.
        if ((!string.IsNullOrWhiteSpace(m.VectorPathData) || m.WordArtEffects?.HasPaint == true) ||
            (m.Type == DesignObjectType.Text && m.TableRowCount > 0 && m.TableColumnCount > 0) ||
            m.Type == DesignObjectType.Image || m.Type == DesignObjectType.Group || m.Type == DesignObjectType.Ole ||
            (m.Type == DesignObjectType.Text && (m.TextFrameMode == TextFrameMode.FixedFrame || !string.IsNullOrWhiteSpace(m.RichTextRtfBase64) ||
                                                 m.RichTextParagraphMetrics?.Count > 0 || m.Underline || m.Strikethrough ||
                                                 Math.Abs(m.LetterSpacingPt) >= .0001 ||
                                                 m.TextLayoutOrigin is { Mode: not TextLayoutOriginMode.TopLeft } ||
                                                 m.RichTextDecorations?.Any(s => s.Superscript || s.Subscript) == true)))
            return false;

        // Millimetres become PDF points here, so 25.4 mm gives 72 pt; the centre point is the
        // pivot for rotation and flipping.
        var w = XUnit.FromMillimeter(m.WidthMm).Point;
        var h = XUnit.FromMillimeter(m.HeightMm).Point;
        var cx = XUnit.FromMillimeter(m.Xmm + m.WidthMm / 2).Point;
        var cy = XUnit.FromMillimeter(m.Ymm + m.HeightMm / 2).Point;
        // The transform order is translate to the centre, rotate, then mirror, so rotation and
        // flips both pivot on the object's centre and the shape is drawn in local coordinates
        // around the origin.
        var s = gfx.Save();
        gfx.TranslateTransform(cx, cy);
        gfx.RotateTransform(m.Rotation);
        gfx.ScaleTransform(m.FlipHorizontal ? -1 : 1, m.FlipVertical ? -1 : 1);
        // Local top-left corner, so a 100 × 50 pt object spans x from -50 to 50 and y from -25 to
        // 25.
        double x = -w / 2, y = -h / 2;
        var stroke = ToXColor(m.StrokeColor, m.Opacity);
        var fill = ToXColor(m.FillColor, m.Opacity);
        // The pen width is floored at 0.1 pt, so a zero or negative stroke width still produces a
        // hairline outline.
        var pen = new XPen(stroke, Math.Max(.1, m.StrokeWidthPt));
        var brush = new XSolidBrush(fill);
        if (m.Type == DesignObjectType.Text)
        {
            // DrawString places a single line, so text with line breaks or tabs falls back after
            // restoring the state.
            if ((m.Text ?? string.Empty).Contains('\n') || (m.Text ?? string.Empty).Contains('\r') || (m.Text ?? string.Empty).Contains('\t'))
            {
                gfx.Restore(s);
                return false;
            }
            var foxitFont = string.IsNullOrWhiteSpace(m.FontFamily) ? "Segoe UI" : m.FontFamily;
            var style = m.Bold && m.Italic ? XFontStyleEx.BoldItalic : m.Bold ? XFontStyleEx.Bold : m.Italic ? XFontStyleEx.Italic : XFontStyleEx.Regular;
            // The size is floored at 3 pt, and the style flags map to one of the four XFontStyleEx
            // values.
            var font = new XFont(foxitFont, Math.Max(3, m.FontSizePt), style);
            var textBrush = new XSolidBrush(ToXColor(m.TextColor, m.Opacity));
            var text = m.Text ?? string.Empty;
            var measured = gfx.MeasureString(text, font);
            // Negative margins count as zero; the inner box is the frame minus the four margins,
            // clamped at zero.
            var left = XUnit.FromMillimeter(Math.Max(0, m.TextMarginLeftMm)).Point;
            var top = XUnit.FromMillimeter(Math.Max(0, m.TextMarginTopMm)).Point;
            var right = XUnit.FromMillimeter(Math.Max(0, m.TextMarginRightMm)).Point;
            var bottom = XUnit.FromMillimeter(Math.Max(0, m.TextMarginBottomMm)).Point;
            var innerX = x + left;
            var innerY = y + top;
            var innerWidth = Math.Max(0, w - left - right);
            var innerHeight = Math.Max(0, h - top - bottom);
            // Text that has no room or is wider than the inner box is never clipped or wrapped
            // here; it goes to the fallback instead.
            if (innerWidth <= 0 || innerHeight <= 0 || measured.Width > Math.Max(1, innerWidth))
            {
                gfx.Restore(s);
                return false;
            }
            // A null or unrecognised alignment centres the text. With an inner width of 100 pt and
            // text measuring 40 pt, left gives innerX, right gives innerX + 60 and centre gives
            // innerX + 30.
            var horizontal = (m.TextAlignment ?? "Center").ToLowerInvariant() switch
            {
                "left" => innerX,
                "right" => innerX + innerWidth - measured.Width,
                _ => innerX + (innerWidth - measured.Width) / 2,
            };
            // Vertical placement works the same way on the measured line height, with centre as
            // the default.
            var vertical = (m.TextVerticalAlignment ?? "Center").ToLowerInvariant() switch
            {
                "top" => innerY,
                "bottom" => innerY + innerHeight - measured.Height,
                _ => innerY + (innerHeight - measured.Height) / 2,
            };
            // The point passed to DrawString is the baseline, placed 82 % of the measured height
            // below the top of the text line; a 20 pt line height puts it 16.4 pt down.
            var baseline = vertical + measured.Height * .82;
            gfx.DrawString(text, font, textBrush, new XPoint(horizontal, baseline));
            gfx.Restore(s);
            return true;
        }
        switch (m.Type)
        {
            case DesignObjectType.Rectangle:
                gfx.DrawRectangle(pen, brush, x, y, w, h);
                break;
            case DesignObjectType.RoundedRectangle:
                // The corner radius is limited to half the shorter side, then doubled because
                // DrawRoundedRectangle takes the corner ellipse size. For a 40 × 20 pt box with a
                // 5 mm radius (about 14.2 pt), min(10, 14.2) = 10, so the ellipse is 20 pt.
                var radius = Math.Min(Math.Min(w, h) / 2, XUnit.FromMillimeter(Math.Max(0, m.CornerRadiusMm)).Point) * 2;
                gfx.DrawRoundedRectangle(pen, brush, x, y, w, h, radius, radius);
                break;
            case DesignObjectType.Ellipse:
                gfx.DrawEllipse(pen, brush, x, y, w, h);
                break;
            case DesignObjectType.Line:
                // A line is always horizontal through the middle of its box; other angles come
                // only from the rotation transform.
                gfx.DrawLine(pen, x, y + h / 2, x + w, y + h / 2);
                break;
            case DesignObjectType.Triangle:
                // Polygon vertices are fractions of the box, mostly kept a few percent inside the
                // edges, and are scaled by DrawPolygon.
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.5, .03), (.97, .96), (.03, .96)]);
                break;
            case DesignObjectType.Diamond:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.5, .03), (.97, .5), (.5, .97), (.03, .5)]);
                break;
            case DesignObjectType.Pentagon:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.5, .03), (.97, .38), (.79, .96), (.21, .96), (.03, .38)]);
                break;
            case DesignObjectType.Hexagon:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.25, .04), (.75, .04), (.98, .5), (.75, .96), (.25, .96), (.02, .5)]);
                break;
            case DesignObjectType.Star:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.5, .03), (.61, .36), (.96, .36), (.68, .56), (.79, .91), (.5, .7), (.21, .91), (.32, .56), (.04, .36), (.39, .36)]);
                break;
            case DesignObjectType.ArrowRight:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.04, .32), (.6, .32), (.6, .1), (.97, .5), (.6, .9), (.6, .68), (.04, .68)]);
                break;
            case DesignObjectType.ArrowLeft:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.96, .32), (.4, .32), (.4, .1), (.03, .5), (.4, .9), (.4, .68), (.96, .68)]);
                break;
            case DesignObjectType.Plus:
                DrawPolygon(gfx, pen, brush, x, y, w, h, [(.36, .04), (.64, .04), (.64, .36), (.96, .36), (.96, .64), (.64, .64), (.64, .96), (.36, .96), (.36, .64), (.04, .64), (.04, .36), (.36, .36)]);
                break;
            // Any type without a case here is left undrawn and reported as not handled.
            default:
                gfx.Restore(s);
                return false;
        }
        gfx.Restore(s);
        return true;
    }

    /// <summary>
    /// Maps each fractional vertex into the box: in a 100 × 50 pt box at (-50, -25), the point (.5,
    /// .03) becomes (0, -23.5). The vertices are filled with the winding rule.
    /// </summary>
    private static void DrawPolygon(XGraphics gfx, XPen pen, XBrush brush, double x, double y, double w, double h, IEnumerable<(double x, double y)> normalized)
    {
        var points = normalized.Select(p => new XPoint(x + p.x * w, y + p.y * h)).ToArray();
        gfx.DrawPolygon(pen, brush, points, XFillMode.Winding);
    }

    /// <summary>
    /// Renders just this object at 300 DPI, passing the page items as context, and stretches the
    /// PNG over the object's paint bounds grown by 3 mm on each side, adding 6 mm to the width and
    /// the height.
    /// </summary>
    private void DrawRasterObjectToPdf(XGraphics gfx, DesignObjectModel m, PageModel page)
    {
        var png = ImageHelpers.ToPngBytes(RenderObjectsBitmap(new[] { m }, 300, page.Items));
        var bounds = GetObjectPaintBoundsMm(m);
        using var ms = new MemoryStream(png);
        using var image = XImage.FromStream(ms);
        gfx.DrawImage(image, XUnit.FromMillimeter(bounds.Left - 3).Point, XUnit.FromMillimeter(bounds.Top - 3).Point, XUnit.FromMillimeter(bounds.Width + 6).Point, XUnit.FromMillimeter(bounds.Height + 6).Point);
    }

    /// <summary>
    /// An unparsable colour becomes opaque black. Opacity is clamped to 0–1 and multiplies the
    /// colour's own alpha: alpha 128 at opacity 0.5 gives 64.
    /// </summary>
    private static XColor ToXColor(string hex, double opacity)
    {
        Color color;
        try { color = (Color)ColorConverter.ConvertFromString(Units.NormalizeHex(hex, "#FF000000"))!; }
        catch { color = Colors.Black; }
        var alpha = (int)Math.Round(color.A * Math.Clamp(opacity, 0, 1));
        return XColor.FromArgb(alpha, color.R, color.G, color.B);
    }

    /// <summary>
    /// Rebuilds the session dictionary from the computer settings. Stored per-printer profiles are
    /// loaded first, then the current computer printer's own settings overwrite that printer's
    /// entry.
    /// </summary>
    private void SeedSessionPrinterProfiles()
    {
        _sessionPrinterProfiles.Clear();
        if (_settings.PrinterProfiles is not null)
            foreach (var (printerName, saved) in _settings.PrinterProfiles)
                if (!string.IsNullOrWhiteSpace(printerName) && saved is not null)
                    _sessionPrinterProfiles[printerName] = PrintProfileFromSaved(printerName, saved);
        if (!string.IsNullOrWhiteSpace(_settings.PrinterFullName))
            _sessionPrinterProfiles[_settings.PrinterFullName] = new(
                _settings.PrinterFullName,
                _settings.PrintTicketBase64,
                _settings.RawDevModeBase64,
                _settings.PrintOffsetXmm,
                _settings.PrintOffsetYmm,
                Math.Clamp(_settings.PrintCopies, 1, PrintJobSequence.MaxCopies),
                Enum.IsDefined(_settings.PrintMediaMode) ? _settings.PrintMediaMode : PrintMediaMode.AutomaticPaper);
    }

    /// <summary>
    /// Cleans up stored values: non-finite offsets become 0 and are clamped to ±50 mm, copies to
    /// 1–999, and an undefined media mode becomes AutomaticPaper.
    /// </summary>
    private static PrintProfile PrintProfileFromSaved(string printerName, SavedPrinterProfileSettings saved) => new(
        printerName,
        saved.PrintTicketBase64,
        saved.RawDevModeBase64,
        Math.Clamp(double.IsFinite(saved.PrintOffsetXmm) ? saved.PrintOffsetXmm : 0d, -50, 50),
        Math.Clamp(double.IsFinite(saved.PrintOffsetYmm) ? saved.PrintOffsetYmm : 0d, -50, 50),
        Math.Clamp(saved.PrintCopies, 1, PrintJobSequence.MaxCopies),
        Enum.IsDefined(saved.PrintMediaMode) ? saved.PrintMediaMode : PrintMediaMode.AutomaticPaper);

    /// <summary>
    /// Profiles without a printer name are ignored; otherwise the latest profile replaces any
    /// earlier one for that printer.
    /// </summary>
    private void RememberSessionPrinterProfile(PrintProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.PrinterFullName))
            return;
        _sessionPrinterProfiles[profile.PrinterFullName] = profile;
    }

    /// <summary>
    /// Keeps a per-printer copy in the computer settings. A dictionary created here compares names
    /// case-insensitively.
    /// </summary>
    private void RememberComputerPrinterProfile(PrintProfile profile)
    {
        if (string.IsNullOrWhiteSpace(profile.PrinterFullName))
            return;
        _settings.PrinterProfiles ??= new(StringComparer.OrdinalIgnoreCase);
        // When a new printer would push the map past 64 entries, whichever key the dictionary
        // enumerates first is removed, so 64 entries plus one new name still leaves 64.
        if (!_settings.PrinterProfiles.ContainsKey(profile.PrinterFullName) &&
            _settings.PrinterProfiles.Count >= 64 &&
            _settings.PrinterProfiles.Keys.FirstOrDefault() is { } evictedKey &&
            !string.IsNullOrWhiteSpace(evictedKey))
            _settings.PrinterProfiles.Remove(evictedKey);
        _settings.PrinterProfiles[profile.PrinterFullName] = new SavedPrinterProfileSettings
        {
            PrintTicketBase64 = profile.PrintTicketBase64,
            RawDevModeBase64 = profile.RawDevModeBase64,
            PrintOffsetXmm = profile.OffsetXmm,
            PrintOffsetYmm = profile.OffsetYmm,
            PrintCopies = profile.Copies,
            PrintMediaMode = profile.MediaMode
        };
    }

    /// <summary>
    /// Looks in the session first and then in the computer settings; a hit in the computer settings
    /// is converted and cached in the session so later lookups find it there.
    /// </summary>
    private bool TryGetRememberedPrinterProfile(string printerName, out PrintProfile profile)
    {
        if (_sessionPrinterProfiles.TryGetValue(printerName, out profile))
            return true;
        if (_settings.PrinterProfiles is not null &&
            _settings.PrinterProfiles.TryGetValue(printerName, out var saved) &&
            saved is not null)
        {
            profile = PrintProfileFromSaved(printerName, saved);
            _sessionPrinterProfiles[printerName] = profile;
            return true;
        }
        profile = default;
        return false;
    }

    /// <summary>
    /// Document-level settings apply only when the document has PrintSettings with SaveWithDocument
    /// set; a null PrintSettings counts as off.
    /// </summary>
    private bool UseDocumentPrintProfile => _document.PrintSettings?.SaveWithDocument == true;

    /// <summary>
    /// Precedence: a temporary profile when StudioEntitlement.IsEditor is false, then the document
    /// settings, then the computer settings. Copies and media mode are normalised on read, but
    /// offsets are returned as stored.
    /// </summary>
    private PrintProfile ReadActivePrintProfile()
    {
        if (!StudioEntitlement.IsEditor && _viewerPrintProfile is { } temporary)
            return temporary;
        if (UseDocumentPrintProfile)
        {
            var settings = _document.PrintSettings;
            var mode = Enum.IsDefined(settings.PrintMediaMode) ? settings.PrintMediaMode : PrintMediaMode.AutomaticPaper;
            return new(
                settings.PrinterFullName,
                settings.PrintTicketBase64,
                settings.RawDevModeBase64,
                settings.PrintOffsetXmm,
                settings.PrintOffsetYmm,
                Math.Clamp(settings.PrintCopies, 1, PrintJobSequence.MaxCopies),
                mode);
        }
        var activeMode = Enum.IsDefined(_settings.PrintMediaMode) ? _settings.PrintMediaMode : PrintMediaMode.AutomaticPaper;
        return new(
            _settings.PrinterFullName,
            _settings.PrintTicketBase64,
            _settings.RawDevModeBase64,
            _settings.PrintOffsetXmm,
            _settings.PrintOffsetYmm,
            Math.Clamp(_settings.PrintCopies, 1, PrintJobSequence.MaxCopies),
            activeMode);
    }

    private bool WriteActivePrintProfile(PrintProfile profile, bool recordHistory = true)
    {
        // Normalises the profile before it is stored anywhere, using the same limits as
        // PrintProfileFromSaved.
        profile = profile with
        {
            OffsetXmm = Math.Clamp(double.IsFinite(profile.OffsetXmm) ? profile.OffsetXmm : 0, -50, 50),
            OffsetYmm = Math.Clamp(double.IsFinite(profile.OffsetYmm) ? profile.OffsetYmm : 0, -50, 50),
            Copies = Math.Clamp(profile.Copies, 1, PrintJobSequence.MaxCopies),
            MediaMode = Enum.IsDefined(profile.MediaMode) ? profile.MediaMode : PrintMediaMode.AutomaticPaper
        };
        // The error is cleared first so it only reflects this call, and the session copy is
        // updated whichever target is chosen below.
        _lastSettingsSaveError = null;
        RememberSessionPrinterProfile(profile);
        // Without editor entitlement, a document-level profile is kept in memory only, so the
        // document itself is not changed or marked modified.
        if (!StudioEntitlement.IsEditor && UseDocumentPrintProfile)
        {
            _viewerPrintProfile = profile;
            return true;
        }
        if (UseDocumentPrintProfile)
        {
            var settings = _document.PrintSettings;
            settings.PrinterFullName = profile.PrinterFullName;
            settings.PrintTicketBase64 = profile.PrintTicketBase64;
            settings.RawDevModeBase64 = profile.RawDevModeBase64;
            settings.PrintOffsetXmm = profile.OffsetXmm;
            settings.PrintOffsetYmm = profile.OffsetYmm;
            settings.PrintCopies = profile.Copies;
            settings.PrintMediaMode = profile.MediaMode;
            // With recordHistory set, the change becomes an undo history entry; otherwise the
            // document is only marked modified and the title and save state are refreshed.
            if (recordHistory)
                RecordHistory();
            else
            {
                _modified = true;
                UpdateTitleAndSaveState();
            }
            return true;
        }
        // The computer path writes the active fields and the per-printer map, then saves to disk.
        // The result is the save outcome, and any error is kept in _lastSettingsSaveError.
        _settings.PrinterFullName = profile.PrinterFullName;
        _settings.PrintTicketBase64 = profile.PrintTicketBase64;
        _settings.RawDevModeBase64 = profile.RawDevModeBase64;
        _settings.PrintOffsetXmm = profile.OffsetXmm;
        _settings.PrintOffsetYmm = profile.OffsetYmm;
        _settings.PrintCopies = profile.Copies;
        _settings.PrintMediaMode = profile.MediaMode;
        RememberComputerPrinterProfile(profile);
        var saved = SettingsStore.TrySave(_settings, out var saveError);
        _lastSettingsSaveError = saveError;
        return saved;
    }

    /// <summary>
    /// Each control is null-checked, so this can run while some of the print controls are absent.
    /// The media combo is set between _updatingUi flags.
    /// </summary>
    private void SyncPrintControlsFromActiveProfile()
    {
        var profile = ReadActivePrintProfile();
        if (PrintOffsetXBox is not null)
            PrintOffsetXBox.Text = profile.OffsetXmm.ToString("0.##");
        if (PrintOffsetYBox is not null)
            PrintOffsetYBox.Text = profile.OffsetYmm.ToString("0.##");
        if (PrintCopiesBox is not null)
            PrintCopiesBox.Text = profile.Copies.ToString();
        if (BackstageMediaModeCombo is not null)
        {
            _updatingUi = true;
            BackstageMediaModeCombo.SelectedIndex = MediaModeToIndex(profile.MediaMode);
            _updatingUi = false;
            UpdateBackstageMediaModeText(profile.MediaMode);
        }
        if (BackstageRememberPrinterCheck is not null)
            BackstageRememberPrinterCheck.IsChecked = UseDocumentPrintProfile;
    }

    /// <summary>
    /// Moves printer settings between the computer and the document. It does nothing without
    /// editing rights or when the checkbox already matches the current mode.
    /// </summary>
    private void BackstageRememberPrinterCheck_Click(object sender, RoutedEventArgs e)
    {
        if (!RequireEditing())
            return;
        var remember = BackstageRememberPrinterCheck.IsChecked == true;
        if (remember == UseDocumentPrintProfile)
            return;
        if (remember)
        {
            // Opting in copies the current computer defaults into the document;
            // after that this document's own selection persists independently.
            _document.PrintSettings = new DocumentPrintSettings
            {
                SaveWithDocument = true,
                PrinterFullName = _settings.PrinterFullName,
                PrintTicketBase64 = _settings.PrintTicketBase64,
                RawDevModeBase64 = _settings.RawDevModeBase64,
                PrintOffsetXmm = _settings.PrintOffsetXmm,
                PrintOffsetYmm = _settings.PrintOffsetYmm,
                PrintCopies = Math.Clamp(_settings.PrintCopies, 1, PrintJobSequence.MaxCopies),
                PrintMediaMode = Enum.IsDefined(_settings.PrintMediaMode) ? _settings.PrintMediaMode : PrintMediaMode.AutomaticPaper
            };
        }
        else
            _document.PrintSettings.SaveWithDocument = false;
        // The change is recorded in history, and then every print view is refreshed from the newly
        // active profile.
        RecordHistory();
        SyncPrintControlsFromActiveProfile();
        SyncBackstagePrintFields();
        PopulatePrinterList(false);
        RefreshBackstagePrintPreview();
        StatusText.Text = remember
            ? "Printer settings will be saved with this document."
            : "This document now uses the normal printer settings stored on this computer.";
    }

    private void FileTab_Click(object sender, RoutedEventArgs e)
    {
        OpenTemplateGallery(null);
    }

    private void OpenPrintPage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileBackstage("print");
    }

    private void OpenExportPage_Click(object sender, RoutedEventArgs e)
    {
        OpenFileBackstage("export");
    }

    /// <summary>
    /// Pending crop edits are applied before any page other than new or home opens, and the ribbon
    /// is hidden while the backstage is shown.
    /// </summary>
    private void OpenFileBackstage(string section)
    {
        if (section != "new" && section != "home")
            ApplyActiveCropEdits();
        RibbonChrome.Visibility = Visibility.Collapsed;
        FileBackstage.Visibility = Visibility.Visible;
        ShowBackstageSection(section);
    }

    private void CloseFileBackstage_Click(object sender, RoutedEventArgs e)
    {
        CloseFileBackstage();
    }

    private void CloseFileBackstage()
    {
        FileBackstage.Visibility = Visibility.Collapsed;
        RibbonChrome.Visibility = Visibility.Visible;
        DesignCanvas.Focus();
    }

    /// <summary>
    /// Exactly one panel is visible for a known section; "new" also hides the scroller that holds
    /// the other panels.
    /// </summary>
    private void ShowBackstageSection(string section)
    {
        BackstageNewPanel.Visibility = section == "new" ? Visibility.Visible : Visibility.Collapsed;
        BackstageContentScroller.Visibility = section == "new" ? Visibility.Collapsed : Visibility.Visible;
        BackstageHomePanel.Visibility = section == "home" ? Visibility.Visible : Visibility.Collapsed;
        BackstagePrintPanel.Visibility = section == "print" ? Visibility.Visible : Visibility.Collapsed;
        BackstageExportPanel.Visibility = section == "export" ? Visibility.Visible : Visibility.Collapsed;
        // Opening the print page drops the cached media verification so it is redone for the
        // current printer and page.
        if (section == "print")
        {
            _verifiedMediaRequest = null;
            _verifiedMedia = null;
            PopulatePrinterList(false);
            SyncBackstagePrintFields();
            RefreshBackstagePrintPreview();
        }
    }

    private void BackstageNew_Click(object sender, RoutedEventArgs e)
    {
        OpenTemplateGallery(null);
    }

    private void BackstagePackageDocument_Click(object sender, RoutedEventArgs e)
    {
        CloseFileBackstage();
        PublishingPackageDocument_Click(sender, e);
    }

    private void BackstageVersionHistory_Click(object sender, RoutedEventArgs e)
    {
        CloseFileBackstage();
        PublishingVersionHistory_Click(sender, e);
    }

    private void BackstageOpen_Click(object sender, RoutedEventArgs e)
    {
        CloseFileBackstage();
        Open_Click(sender, e);
    }

    /// <summary>
    /// After saving, the print fields are reloaded from the active profile.
    /// </summary>
    private void BackstageSave_Click(object sender, RoutedEventArgs e)
    {
        Save_Click(sender, e);
        SyncBackstagePrintFields();
    }

    private void BackstageSaveAs_Click(object sender, RoutedEventArgs e)
    {
        SaveAs_Click(sender, e);
        SyncBackstagePrintFields();
    }

    private void BackstageHomeTab_Click(object sender, RoutedEventArgs e)
    {
        ShowBackstageSection("home");
    }

    private void BackstagePrintTab_Click(object sender, RoutedEventArgs e)
    {
        ShowBackstageSection("print");
    }

    private void BackstageExportTab_Click(object sender, RoutedEventArgs e)
    {
        ShowBackstageSection("export");
    }

    /// <summary>
    /// Ignored while a print is running, and stopped when the backstage print settings cannot be
    /// saved.
    /// </summary>
    private void BackstageBatchPrint_Click(object sender, RoutedEventArgs e)
    {
        if (_printInProgress)
            return;
        // The print fields are filled once the Print section has been shown; until then they are
        // filled from the active profile so that saving them keeps its values.
        if (BackstageMediaModeCombo.SelectedIndex < 0)
            SyncBackstagePrintFields();
        if (!SaveBackstagePrintSettings())
            return;
        PublishingBatchPrint_Click(sender, e);
    }

    /// <summary>
    /// The driver dialog can change paper settings, so the verified media is cleared and the print
    /// view is rebuilt.
    /// </summary>
    private void BackstagePrinterProperties_Click(object sender, RoutedEventArgs e)
    {
        ShowNativePrinterProperties();
        _verifiedMediaRequest = null;
        _verifiedMedia = null;
        SyncBackstagePrintFields();
        RefreshBackstagePrintPreview();
    }

    /// <summary>
    /// Fills the print page from the active profile. Render DPI 300 maps to index 0 and 1200 to
    /// index 2; any other value shows index 1.
    /// </summary>
    private void SyncBackstagePrintFields()
    {
        var profile = ReadActivePrintProfile();
        BackstageCopiesBox.Text = profile.Copies.ToString();
        BackstageRenderQualityCombo.SelectedIndex = _settings.PrintRenderDpi switch { 300 => 0, 1200 => 2, _ => 1 };
        BackstagePrintOffsetXBox.Text = profile.OffsetXmm.ToString("0.##");
        BackstagePrintOffsetYBox.Text = profile.OffsetYmm.ToString("0.##");
        _updatingUi = true;
        BackstageMediaModeCombo.SelectedIndex = MediaModeToIndex(profile.MediaMode);
        BackstageRememberPrinterCheck.IsChecked = UseDocumentPrintProfile;
        _updatingUi = false;
        UpdateBackstageMediaModeText(profile.MediaMode);
        BackstagePrinterInfoText.Text = GetPrinterDetailText();
        BackstageDriverSettingsText.Text = GetDriverSettingsText();
        // The page number is shown one-based: index 0 of 3 pages reads "Page 1 of 3".
        BackstagePrintPageText.Text = $"Page {_currentPageIndex + 1} of {_document.Pages.Count} · {CurrentPage.WidthMm:0.#} × {CurrentPage.HeightMm:0.#} mm";
        UpdateBackstagePrinterStatus(false);
        UpdateBackstagePrintQueue(false);
        UpdateBackstagePaperMatchStatus();
        // The printer is matched case-insensitively by display text. When no item matches,
        // FirstOrDefault yields null and the selection is cleared.
        if (BackstagePrinterCombo.Items.Count > 0 && !string.IsNullOrWhiteSpace(profile.PrinterFullName))
        {
            _updatingUi = true;
            BackstagePrinterCombo.SelectedItem = BackstagePrinterCombo.Items.Cast<object>().FirstOrDefault(i => string.Equals(i?.ToString(), profile.PrinterFullName, StringComparison.OrdinalIgnoreCase));
            _updatingUi = false;
        }
    }
}
