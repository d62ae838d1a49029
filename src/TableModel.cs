/*
 * Holds a table as row heights and column widths, whose counts fix the grid size, plus cells that
 * each cover a block of grid positions and one border per grid edge. Clone gives a copy whose
 * lists and items are separate from the source. TableValidation.Validate throws
 * InvalidDataException unless the data is within its limits, the cells tile the grid exactly with
 * no gaps or overlaps, and the border lists match the grid. TableMoveHandleLayout.Place tries
 * fixed spots around the controls rectangle, then spots along the viewport edges, and returns the
 * first free one or Rect.Empty.
 */
using System.IO;

using System.Windows;

namespace CaldeVio;

public sealed class TableModel {
public int Version { get; set; } = 1;
public List<double> RowHeights { get; set; } = []; public List<double> ColumnWidths { get; set; } = [];
public List<TableCellModel> Cells { get; set; } = [];
[System.Text.Json.Serialization.JsonIgnore] public int Rows => RowHeights.Count; [System.Text.Json.Serialization.JsonIgnore] public int Columns => ColumnWidths.Count;
public List<TableBorderModel> HorizontalBorders { get; set; } = []; public List<TableBorderModel> VerticalBorders { get; set; } = [];
/// <summary>
/// New lists and per-item clones keep edits to the copy out of the source; cells and borders hold
/// only strings and numbers, so a member-wise clone separates them.
/// </summary>
public TableModel Clone() => new() {
Version=Version,
RowHeights=new List<double>(RowHeights),
ColumnWidths=new List<double>(ColumnWidths),
Cells=[..Cells.Select(c=>c.Clone())],
HorizontalBorders=[..HorizontalBorders.Select(b=>b.Clone())],
VerticalBorders=[..VerticalBorders.Select(b=>b.Clone())]
};
}
public sealed class TableCellModel {
public int Row { get; set; } public int Column { get; set; } public int RowSpan { get; set; } = 1; public int ColumnSpan { get; set; } = 1;
public string Text { get; set; } = "";
public string FontFamily { get; set; } = "Segoe UI"; public double FontSizePt { get; set; } = 11;
public bool Bold { get; set; } public bool Italic { get; set; } public bool Underline { get; set; } public bool Strikethrough { get; set; }
public string TextColor { get; set; } = "#FF202124"; public string FillColor { get; set; } = "#FFFFFFFF";
public string Alignment { get; set; } = "Left"; public string VerticalAlignment { get; set; } = "Top"; public double PaddingMm { get; set; } = 1.2;
public TableCellModel Clone() => (TableCellModel)MemberwiseClone();
/// <summary>
/// Keeps the source cell's styling but gives a 1×1 cell with empty text at the new position.
/// </summary>
public TableCellModel EmptyAt(int row,int column) { var c = Clone(); c.Row=row; c.Column=column; c.RowSpan=c.ColumnSpan=1; c.Text=""; return c; }
}
public sealed class TableBorderModel { public string Color { get; set; } = "#FF64748B"; public double WidthPt { get; set; } = 0.5; public TableBorderModel Clone()=>(TableBorderModel)MemberwiseClone(); }
public readonly record struct TableRange(int Top,int Left,int Bottom,int Right) {
public static TableRange At(int row,int column)=>new(row,column,row,column);
/// <summary>
/// Bounds are inclusive and the whole span must fit: a cell at row 2 with RowSpan 3 covers rows
/// 2–4, so a range with Bottom 3 does not contain it.
/// </summary>
public bool Contains(TableCellModel c)=>c.Row>=Top&&c.Column>=Left&&c.Row+c.RowSpan-1<=Bottom&&c.Column+c.ColumnSpan-1<=Right;
/// <summary>
/// True if any covered position lies in the range; the same cell intersects a range with Top 4,
/// because 2+3 &gt; 4.
/// </summary>
public bool Intersects(TableCellModel c)=>c.Row<=Bottom&&c.Column<=Right&&c.Row+c.RowSpan>Top&&c.Column+c.ColumnSpan>Left;
}
public readonly record struct TableBoundarySegment(bool Rows,int Boundary,int First,int Last);
public static class TableValidation {
public const int MaxRows=100, MaxColumns=50, MaxCells=2000, MaxCellCharacters=100_000, MaxTableCharacters=1_000_000;
/// <summary>
/// Summing as long avoids int overflow; null cells and null text count as zero.
/// </summary>
public static long CharacterCount(TableModel? table)=>table==null?0:table.Cells.Sum(c=>(long)(c?.Text?.Length??0));
public static void Validate(TableModel? t) {
if(t==null||t.Version!=1)throw new InvalidDataException("Missing or unsupported native table data.");
if(t.RowHeights==null||t.ColumnWidths==null||t.Cells==null||t.HorizontalBorders==null||t.VerticalBorders==null)throw new InvalidDataException("Incomplete table data.");
int rows=t.Rows, columns=t.Columns;
// At most 100×50 = 5000, so the product cannot overflow. The cell cap still applies: 100×20
// passes, 100×21 fails.
if(rows<1||rows>MaxRows||columns<1||columns>MaxColumns||rows*columns>MaxCells)throw new InvalidDataException($"Tables support 1–{MaxRows} rows, 1–{MaxColumns} columns and at most {MaxCells} grid cells.");
if(t.RowHeights.Concat(t.ColumnWidths).Any(v=>!double.IsFinite(v)||v<.001||v>5000))throw new InvalidDataException("Invalid table row or column dimensions.");
// Each cell covers at least one position, so the count cannot exceed rows×columns; merged spans
// make it smaller.
if(t.Cells.Count<1||t.Cells.Count>rows*columns)throw new InvalidDataException("Invalid table cell count.");
var covered=new bool[rows,columns]; long characters=0;
foreach(var c in t.Cells){
// Spans are compared against rows−Row and columns−Column rather than summed, so a huge span cannot
// overflow. This lets the loops below index safely.
if(c==null||c.Row<0||c.Column<0||c.RowSpan<1||c.ColumnSpan<1||c.Row>=rows||c.Column>=columns||c.RowSpan>rows-c.Row||c.ColumnSpan>columns-c.Column)throw new InvalidDataException("A table cell span is outside its grid.");
// The running total only grows when Text is non-null and within the per-cell limit, because ||
// stops early.
if(c.Text==null||c.Text.Length>MaxCellCharacters||(characters+=c.Text.Length)>MaxTableCharacters)throw new InvalidDataException("Table text exceeds the safe editing limit; split it across smaller tables.");
if(string.IsNullOrWhiteSpace(c.FontFamily)||c.FontFamily.Length>512||!FontReferencePolicy.IsLocalFamilyList(c.FontFamily))throw new InvalidDataException("Table fonts must be local family names, not paths or URLs.");
if(!double.IsFinite(c.FontSizePt)||c.FontSizePt<3||c.FontSizePt>400||!double.IsFinite(c.PaddingMm)||c.PaddingMm<0||c.PaddingMm>20)throw new InvalidDataException("Invalid table cell typography or padding.");
if(c.Alignment is not ("Left"or"Center"or"Right"or"Justify")||c.VerticalAlignment is not ("Top"or"Center"or"Bottom"))throw new InvalidDataException("Invalid table cell alignment.");
ValidateColour(c.TextColor);ValidateColour(c.FillColor);
// A position claimed a second time means two cells overlap.
for(int r=c.Row;r<c.Row+c.RowSpan;r++)for(int q=c.Column;q<c.Column+c.ColumnSpan;q++){if(covered[r,q])throw new InvalidDataException("Table cells overlap.");covered[r,q]=true;}
}
// With overlaps already rejected, no uncovered position means the cells tile the grid exactly.
foreach(bool x in covered)if(!x)throw new InvalidDataException("Table grid has an uncovered cell.");
// One horizontal border per column on each of rows+1 lines, and one vertical border per row on
// each of columns+1 lines. A 2×3 table needs 9 and 8.
if(t.HorizontalBorders.Count!=(rows+1)*columns||t.VerticalBorders.Count!=rows*(columns+1))throw new InvalidDataException("Table border grid does not match its rows and columns.");
foreach(var b in t.HorizontalBorders.Concat(t.VerticalBorders)){if(b==null||!double.IsFinite(b.WidthPt)||b.WidthPt<0||b.WidthPt>12)throw new InvalidDataException("Invalid table border width.");ValidateColour(b.Color);}
}
/// <summary>
/// Accepts '#' followed by exactly 6 or 8 hex digits.
/// </summary>
static void ValidateColour(string value){if(value==null||(value.Length!=7&&value.Length!=9)||value[0]!='#'||value.Skip(1).Any(c=>!Uri.IsHexDigit(c)))throw new InvalidDataException("Invalid table colour.");}
}
public static class TableMoveHandleLayout {
public const double Width=110, Height=32, Gap=8;
public static Rect Place(Rect table,Rect controls,Rect viewport,IReadOnlyList<Rect>? grips=null){
// Both viewport sides must be at least Height, so a Height×Height handle can always fit.
if(!Finite(table)||!Finite(controls)||!Finite(viewport)||viewport.Width<Height||viewport.Height<Height||!table.IntersectsWith(viewport))return Rect.Empty;
// In a viewport narrower than 110 the handle shrinks to 32×32. Clamp bounds stay ordered because
// the viewport is at least w wide and h high.
double w=viewport.Width>=Width?Width:Height,h=Height;double X(double x)=>Math.Clamp(x,viewport.Left,viewport.Right-w);double Y(double y)=>Math.Clamp(y,viewport.Top,viewport.Bottom-h);
// A spot is free only if it lies fully inside the viewport and touches no non-empty grip.
bool Clear(Rect r)=>viewport.Contains(r)&&(grips==null||!grips.Any(g=>!g.IsEmpty&&r.IntersectsWith(g)));
// Tries above, left of, right of, then below the controls. Only one axis is clamped, so a spot
// off-screen on the other axis fails Clear.
foreach(var r in new[]{new Rect(X(controls.Left),controls.Top-h-Gap,w,h),new Rect(controls.Left-w-Gap,Y(controls.Top),w,h),new Rect(controls.Right+Gap,Y(controls.Top),w,h),new Rect(X(controls.Left),controls.Bottom+Gap,w,h)})if(Clear(r)&&!r.IntersectsWith(controls))return r;
// Fallbacks are the viewport top at the table's left edge, then the four corners; these do not
// check overlap with the controls.
foreach(var r in new[]{new Rect(X(table.Left),viewport.Top,w,h),new Rect(viewport.Left,viewport.Top,w,h),new Rect(viewport.Right-w,viewport.Top,w,h),new Rect(viewport.Left,viewport.Bottom-h,w,h),new Rect(viewport.Right-w,viewport.Bottom-h,w,h)})if(Clear(r))return r;
return Rect.Empty;
}
/// <summary>
/// Rejects empty or zero-size rectangles and any non-finite edge.
/// </summary>
static bool Finite(Rect r)=>!r.IsEmpty&&r.Width>0&&r.Height>0&&double.IsFinite(r.X)&&double.IsFinite(r.Y)&&double.IsFinite(r.Width)&&double.IsFinite(r.Height)&&double.IsFinite(r.Right)&&double.IsFinite(r.Bottom);
}
