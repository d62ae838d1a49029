/*
 * Builds a JalveLorDocument from a preset definition and user options by checking the sizes first.
 * It then sends each preset kind down one of three paths: label sheets, folded brochure sides, or
 * the per-page loop for blank pages, newsletters, cards, flyers, posters and invitations. Every
 * path builds pages with the shared Page, Guide and Text helpers, adding guides and empty fixed
 * text frames in millimetres. Defaults gives a starting set of options for the dialog, and
 * Definitions lists the presets it offers. A small path comparer and a shape preset record sit
 * beside the factory.
 */
using System;using System.Buffers.Binary;using System.Collections;using System.Collections.Concurrent;using System.Collections.Generic;using System.Collections.ObjectModel;using System.ComponentModel;using System.Diagnostics;using System.Globalization;using System.IO;using System.IO.Compression;using System.IO.Pipes;using System.Linq;using System.Net;using System.Net.Http;using System.Reflection;using System.Runtime.CompilerServices;using System.Runtime.InteropServices;using System.Security;using System.Text;using System.Text.Json;using System.Text.Json.Serialization;using System.Text.RegularExpressions;using System.Windows;using System.Windows.Controls;using System.Windows.Documents;using System.Windows.Ink;using System.Windows.Input;using System.Windows.Interop;using System.Windows.Markup;using System.Windows.Media;using System.Windows.Media.Imaging;using System.Windows.Shapes;using System.Printing;using Microsoft.Win32;using PdfSharp.Drawing;using PdfSharp.Pdf;using PdfSharp.Pdf.IO;using SharpVectors.Converters;using SharpVectors.Renderers.Wpf;namespace CaldeVio;
public static class DocumentPresetFactory {
 /// <summary>
 /// Landscape is true only when the preset is wider than tall, so the folds and the 85 × 55 card
 /// start in landscape. Newsletters start with two pages. A preset's own margin is taken when given;
 /// otherwise margins default to 5 mm for cards, 8 mm for folds and 15 mm otherwise.
 /// </summary>
 public static DocumentPresetOptions Defaults(DocumentPresetDefinition p)=>new(){WidthMm=p.WidthMm,HeightMm=p.HeightMm,Landscape=p.WidthMm>p.HeightMm,PageCount=p.Kind==DocumentPresetKind.Newsletter?2:1,MarginMm=p.MarginMm??(p.Kind==DocumentPresetKind.BusinessCard?5:p.IsFold?8:15)};
 /// <summary>
 /// The options are reordered by Landscape, so a 210 × 297 entry with Landscape set becomes 297 ×
 /// 210. Folds then always use a 297 × 210 sheet, and newsletters always use 210 × 297, whatever
 /// was typed. The margin may be at most half the shorter side minus 3 mm, so on A4 that is 105 − 3
 /// = 102 mm. Labels skip this check because their margins come from the label fields.
 /// </summary>
 public static JalveLorDocument Create(DocumentPresetDefinition p,DocumentPresetOptions o){if(!Enum.IsDefined(p.Kind))throw new ArgumentException("Unknown preset type.");if(p.Kind==DocumentPresetKind.Newsletter&&p.Columns is not(2 or 3))throw new ArgumentException("Choose two or three newsletter columns.");Range(o.WidthMm,20,2000,"Page width");Range(o.HeightMm,20,2000,"Page height");double w=o.Landscape?Math.Max(o.WidthMm,o.HeightMm):Math.Min(o.WidthMm,o.HeightMm),h=o.Landscape?Math.Min(o.WidthMm,o.HeightMm):Math.Max(o.WidthMm,o.HeightMm);if(p.IsFold){w=297;h=210;}if(p.Kind==DocumentPresetKind.Newsletter){w=210;h=297;}if(p.Kind!=DocumentPresetKind.Labels)Range(o.MarginMm,0,Math.Min(w,h)/2-3,"Margin");var d=new JalveLorDocument{Title=p.Name,MarginMm=o.MarginMm,ShowMargins=true,SnapToGrid=false,SnapToGuides=true,ShowRulers=true,Pages=[]};
 // Label sheets return early with a single page built from the label grid options.
 if(p.Kind==DocumentPresetKind.Labels){AddLabelSheet(d,w,h,o);return d;}
 // The outside side gets the panels left to right and the inside side gets them reversed, so each
 // panel lines up back to back with its partner. For a roll fold, the narrow tuck panel is first
 // outside and last inside.
 if(p.IsFold){Range(o.FoldAllowanceMm,0,12,"Roll-fold tuck allowance");var panels=Panels(p.Kind,w,o.FoldAllowanceMm);AddFoldSide(d,p.Kind,panels,h,o.MarginMm,false,o.FoldAllowanceMm);AddFoldSide(d,p.Kind,panels.Reverse().ToArray(),h,o.MarginMm,true,o.FoldAllowanceMm);return d;}
 // Only newsletters use PageCount, and two-sided business cards get two pages. The 1–40 limit is
 // still checked when the count is fixed.
 int count=p.Kind==DocumentPresetKind.Newsletter?o.PageCount:p.Kind==DocumentPresetKind.BusinessCard&&o.TwoSided?2:1;if(count<1||count>40)throw new ArgumentException("Starting page count must be between 1 and 40. More pages can be added in the editor.");
 // Column width is the text width minus the gutters, split evenly. On A4 with a 15 mm margin, a 5
 // mm gutter and three columns, that gives (210 − 30 − 10) / 3 ≈ 56.67 mm, and the second column
 // starts at 15 + 61.67 = 76.67 mm. Each column gets guides at both edges and one full-height
 // frame.
 for(int i=0;i<count;i++){var pg=Page(w,h,p.Kind==DocumentPresetKind.BusinessCard?(i==0?"Front":"Back"):$"Page {i+1}",o.MarginMm);if(p.Kind==DocumentPresetKind.Newsletter){Range(o.GutterMm,0,30,"Column gutter");double cw=(w-2*o.MarginMm-(p.Columns-1)*o.GutterMm)/p.Columns;if(cw<15||h-2*o.MarginMm<25)throw new ArgumentException("Margins and gutters leave too little space for the columns.");for(int c=0;c<p.Columns;c++){double x=o.MarginMm+c*(cw+o.GutterMm);Guide(pg,true,x);Guide(pg,true,x+cw);pg.Items.Add(Text($"Article {c+1} — independent column",x,o.MarginMm,cw,h-2*o.MarginMm,11));}pg.LayoutNotes=$"{p.Columns} independent article columns; {o.GutterMm:0.##} mm gutter. No linked-column flow.";}else if(p.Kind==DocumentPresetKind.BusinessCard){pg.Items.Add(Text(i==0?"Name / business":"Contact details",o.MarginMm,o.MarginMm,w-2*o.MarginMm,h-2*o.MarginMm,10));pg.LayoutNotes="One card per document page. No automatic multi-up or assumed duplex printing.";}
 else if(p.Kind is DocumentPresetKind.Flyer or DocumentPresetKind.Poster or DocumentPresetKind.Invitation){double tw=w-2*o.MarginMm,th=h-2*o.MarginMm;pg.Items.Add(Text("Headline",o.MarginMm,o.MarginMm,tw,th*.24,p.Kind==DocumentPresetKind.Poster?36:24));pg.Items.Add(Text("Details",o.MarginMm,o.MarginMm+th*.32,tw,th*.48,12));pg.Items.Add(Text("Contact / RSVP",o.MarginMm,o.MarginMm+th*.86,tw,th*.14,10));Guide(pg,false,o.MarginMm+th*.28);Guide(pg,false,o.MarginMm+th*.83);pg.LayoutNotes="Editable headline, body and contact frames. Guides do not print.";}
 // Blank presets reach here with only the four margin guides from Page.
 d.Pages.Add(pg);}return d;}
 /// <summary>
 /// A roll fold gives two equal faces and a tuck panel shorter by the allowance, so the panels
 /// always add up to the sheet width. With width 297 and a 3 mm allowance, the face is 300 / 3 =
 /// 100, giving [97, 100, 100].
 /// </summary>
 public static double[] Panels(DocumentPresetKind kind,double width,double allowance){Range(width,20,2000,"Sheet width");if(kind==DocumentPresetKind.HalfFold)return[width/2,width/2];if(kind==DocumentPresetKind.ZFold)return[width/3,width/3,width/3];if(kind!=DocumentPresetKind.RollFold)throw new ArgumentException("Choose half-fold, Z-fold or roll-fold.");Range(allowance,0,12,"Roll-fold tuck allowance");double face=(width+allowance)/3;if(face-allowance<=5)throw new ArgumentException("The fold allowance leaves too little space for the tuck panel.");return[face-allowance,face,face];}
 /// <summary>
 /// The page width is the sum of the panels, which is the sheet width for every fold kind. The
 /// names are ordered left to right to match the panel array for that side.
 /// </summary>
 static void AddFoldSide(JalveLorDocument doc,DocumentPresetKind kind,double[] panels,double h,double margin,bool inside,double allowance){var pg=Page(panels.Sum(),h,inside?"Inside / side B":"Outside / side A",margin);string[] names=kind==DocumentPresetKind.HalfFold?(inside?["2 Inside left","3 Inside right"]:["4 Back","1 Front cover"]):kind==DocumentPresetKind.ZFold?(inside?["6 Contact / back","5 Delivery","4 Planning"]:["1 Cover","2 Approach","3 Introduction"]):(inside?["Inside left","Inside centre","Tuck reverse"]:["Tuck flap","Back","Front cover"]);
 // Each panel must be wider than both margins plus 5 mm. A vertical guide marks each inner panel
 // edge, and each frame is inset by the margin inside its own panel, not the page.
 double x=0;for(int i=0;i<panels.Length;i++){if(panels[i]<=2*margin+5)throw new ArgumentException("Panel margins are too large.");if(i>0)Guide(pg,true,x);pg.Items.Add(Text(names[i],x+margin,margin,panels[i]-2*margin,h-2*margin,11));x+=panels[i];}
 // The notes pair each panel name with its width in order. For example: "Tuck flap (97 mm) | Back
 // (100 mm) | Front cover (100 mm)".
 pg.LayoutNotes="Left → right: "+string.Join(" | ",names.Zip(panels,(n,v)=>$"{n} ({v:0.##} mm)"))+(kind==DocumentPresetKind.RollFold?$". Tuck allowance {allowance:0.##} mm: proof on your paper; not a stock guarantee.":". Make a fold dummy; these are flat sheet sides, not automatic imposition.");doc.Pages.Add(pg);}
 /// <summary>
 /// The grid needs the outer margins plus the label sizes plus the gaps between them. Three 70 mm
 /// columns with no margins or gaps need exactly 210 mm, which fits A4. The .001 mm slack lets
 /// rounding errors in exact fits pass.
 /// </summary>
 static void AddLabelSheet(JalveLorDocument doc,double w,double h,DocumentPresetOptions o){Range(o.LabelWidthMm,5,w,"Label width");Range(o.LabelHeightMm,5,h,"Label height");Range(o.LeftMm,0,w,"Left margin");Range(o.RightMm,0,w,"Right margin");Range(o.TopMm,0,h,"Top margin");Range(o.BottomMm,0,h,"Bottom margin");Range(o.HorizontalGapMm,0,w,"Horizontal gap");Range(o.VerticalGapMm,0,h,"Vertical gap");if(o.LabelRows is<1 or>50||o.LabelColumns is<1 or>50||o.LabelRows*o.LabelColumns>500)throw new ArgumentException("Use 1–50 rows/columns and at most 500 labels per sheet.");double neededW=o.LeftMm+o.LabelColumns*o.LabelWidthMm+(o.LabelColumns-1)*o.HorizontalGapMm+o.RightMm,neededH=o.TopMm+o.LabelRows*o.LabelHeightMm+(o.LabelRows-1)*o.VerticalGapMm+o.BottomMm;if(neededW>w+.001||neededH>h+.001)throw new ArgumentException($"Labels and margins need {neededW:0.##} × {neededH:0.##} mm but the sheet is {w:0.##} × {h:0.##} mm.");
 // The hash sets remove repeated edges, so labels with no gap get one shared guide instead of two.
 // The frame padding is the smaller of 2 mm and a sixth of the shorter label side, so a 9 mm tall
 // label gets 1.5 mm.
 var pg=new PageModel{WidthMm=w,HeightMm=h,Name="Label sheet"};var xs=new HashSet<double>();var ys=new HashSet<double>();for(int row=0;row<o.LabelRows;row++)for(int col=0;col<o.LabelColumns;col++){double x=o.LeftMm+col*(o.LabelWidthMm+o.HorizontalGapMm),y=o.TopMm+row*(o.LabelHeightMm+o.VerticalGapMm);xs.Add(x);xs.Add(x+o.LabelWidthMm);ys.Add(y);ys.Add(y+o.LabelHeightMm);double pad=Math.Min(2,Math.Min(o.LabelWidthMm,o.LabelHeightMm)/6);pg.Items.Add(Text($"Label R{row+1} C{col+1}",x+pad,y+pad,o.LabelWidthMm-2*pad,o.LabelHeightMm-2*pad,9));}
 // The sheet is built without Page, so it has no margin guides. Document margins are turned off
 // because the label fields take their place.
 foreach(var v in xs)Guide(pg,true,v);foreach(var v in ys)Guide(pg,false,v);pg.LayoutNotes=$"Generic {o.LabelColumns} × {o.LabelRows} sheet, {o.LabelWidthMm:0.##} × {o.LabelHeightMm:0.##} mm labels. Not verified branded stock. Guides do not print; proof at 100%.";doc.ShowMargins=false;doc.MarginMm=0;doc.Pages.Add(pg);}
 /// <summary>
 /// Adds one guide at each of the four margin lines.
 /// </summary>
 static PageModel Page(double w,double h,string name,double margin){var p=new PageModel{WidthMm=w,HeightMm=h,Name=name};Guide(p,true,margin);Guide(p,true,w-margin);Guide(p,false,margin);Guide(p,false,h-margin);return p;}
 /// <summary>
 /// The guides made here are never marked as folds, including the panel edges on brochure sides.
 /// </summary>
 static void Guide(PageModel p,bool vertical,double position)=>p.Guides.Add(new GuideModel{Orientation=vertical?GuideOrientation.Vertical:GuideOrientation.Horizontal,PositionMm=position,IsFold=false});
 /// <summary>
 /// Frames start empty, with no inner padding, a fixed-frame mode and a minimum height equal to the
 /// frame height.
 /// </summary>
 static DesignObjectModel Text(string name,double x,double y,double w,double h,double font)=>new(){Type=DesignObjectType.Text,Name=name,Text="",Xmm=x,Ymm=y,WidthMm=w,HeightMm=h,FontFamily="Arial",FontSizePt=font,TextAlignment="Left",TextVerticalAlignment="Top",TextFrameMode=TextFrameMode.FixedFrame,TextMinimumHeightMm=h,TextMarginLeftMm=0,TextMarginTopMm=0,TextMarginRightMm=0,TextMarginBottomMm=0};
 /// <summary>
 /// NaN and infinity fail the IsFinite check, so they are rejected along with out-of-range values.
 /// </summary>
 static void Range(double value,double min,double max,string name){if(!double.IsFinite(value)||value<min||value>max)throw new ArgumentException($"{name} must be between {min:0.##} and {max:0.##} mm.");}
 /// <summary>
 /// Sizes are in millimetres, width then height. The trailing 2 or 3 on the newsletter entries is
 /// the column count that Create checks. The custom entries have the same sizes as their standard
 /// partners; their difference lies only in their Id and name.
 /// </summary>
 public static IReadOnlyList<DocumentPresetDefinition> Definitions{get;}=[new("blank-a4","Blank document — A4","Blank documents",DocumentPresetKind.Blank,210,297),new("blank-a3","A3 blank","Blank documents",DocumentPresetKind.Blank,297,420),new("blank-a5","A5 blank","Blank documents",DocumentPresetKind.Blank,148,210),new("blank-a6","A6 blank","Blank documents",DocumentPresetKind.Blank,105,148),new("blank-letter","US Letter","Blank documents",DocumentPresetKind.Blank,215.9,279.4),new("blank-custom","Custom document","Blank documents",DocumentPresetKind.Blank,210,297),new("newsletter-2","Two-column newsletter","Newsletters",DocumentPresetKind.Newsletter,210,297,2),new("newsletter-3","Three-column newsletter","Newsletters",DocumentPresetKind.Newsletter,210,297,3),new("half-fold","A4 half-fold brochure","Brochures",DocumentPresetKind.HalfFold,297,210),new("z-fold","A4 equal-panel Z-fold","Brochures",DocumentPresetKind.ZFold,297,210),new("roll-fold","A4 roll-fold / letter-fold","Brochures",DocumentPresetKind.RollFold,297,210),new("flyer-a5","A5 flyer","Flyers & posters",DocumentPresetKind.Flyer,148,210),new("flyer-a4","A4 flyer","Flyers & posters",DocumentPresetKind.Flyer,210,297),new("poster-a3","A3 poster","Flyers & posters",DocumentPresetKind.Poster,297,420),new("business-85","85 × 55 mm business card","Business Cards",DocumentPresetKind.BusinessCard,85,55),new("business-custom","Custom business card","Business Cards",DocumentPresetKind.BusinessCard,85,55),new("labels","Configurable label sheet","Labels",DocumentPresetKind.Labels,210,297),new("invite-a5","A5 invitation","Invitations",DocumentPresetKind.Invitation,148,210),new("invite-a6","A6 invitation","Invitations",DocumentPresetKind.Invitation,105,148),new("invite-5x7","5 × 7 inch invitation","Invitations",DocumentPresetKind.Invitation,127,177.8),new("invite-custom","Custom invitation","Invitations",DocumentPresetKind.Invitation,127,177.8)];
}
static class DocumentWindowPaths {
    /// <summary>
    /// Blank or null paths never match. Relative paths are resolved against the current directory,
    /// then compared ignoring case.
    /// </summary>
    public static bool AreSame(string? first, string? second) {
        if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second)) return false;
        // Paths that GetFullPath rejects count as different instead of throwing.
        try { return string.Equals(System.IO.Path.GetFullPath(first), System.IO.Path.GetFullPath(second), StringComparison.OrdinalIgnoreCase); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return false; }
    }
}
/// <summary>
/// Holds a reusable shape as path data with a size in millimetres and a stroke width in points.
/// Record equality compares all ten values.
/// </summary>
public sealed record ElementPreset(string Id,string Name,string Category,string Tags,string PathData,double WidthMm,double HeightMm,string FillColor,string StrokeColor,double StrokeWidthPt);
