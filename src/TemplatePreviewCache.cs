/*
 * Caches page preview bitmaps by caller key, requested long-side pixel size and guide flag,
 * evicting least recently used entries once their estimated bytes would pass 32 MiB. GetAsync
 * serves a hit by moving its node to the back of _order. On a miss it rejects oversized pages,
 * renders through the injected delegate on the dispatcher, optionally overlays guides, then
 * records the result. _cache and _order stay in step, one node per cached key, and _bytes is the
 * sum of the cached byte estimates.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace CaldeVio;

/// <summary>
/// Byte-bounded least-recently-used cache of gallery preview renders. Access remains UI-thread only
/// so ownership of a cached BitmapSource never crosses threads.
/// </summary>
public sealed class TemplatePreviewCache
{
    private const long Budget = 32L * 1024 * 1024;
    private long _bytes;
    private readonly Dispatcher _dispatcher;
    private readonly Func<PageModel, double, BitmapSource> _render;
    /// <summary>
    /// Holding the list node with each bitmap lets a hit move its key to the back without searching
    /// _order.
    /// </summary>
    private readonly Dictionary<string, (BitmapSource Bitmap, LinkedListNode<string> Node, long Bytes)> _cache = new();
    /// <summary>
    /// The front holds the least recently used key and the back the most recently used.
    /// </summary>
    private readonly LinkedList<string> _order = new();

    /// <summary>
    /// Creates a preview cache bound to the UI dispatcher and preview renderer. The delegate is
    /// injected to keep the rendering implementation separate from cache ownership rules.
    /// </summary>
    public TemplatePreviewCache(Dispatcher dispatcher, Func<PageModel, double, BitmapSource> renderer)
    {
        _dispatcher = dispatcher;
        _render = renderer;
    }

    public async Task<BitmapSource> GetAsync(string key, PageModel page, int longestPixels, bool guides, CancellationToken token)
    {
        _dispatcher.VerifyAccess();
        token.ThrowIfCancellationRequested();
        // Key "a" at 256 pixels with guides becomes "a:256:True", so each size and guide setting
        // is cached separately.
        var fullKey = $"{key}:{longestPixels}:{guides}";
        if (_cache.TryGetValue(fullKey, out var cached))
        {
            _order.Remove(cached.Node);
            _order.AddLast(cached.Node);
            return cached.Bitmap;
        }

        // Pages beyond the responsive preview limits are not rendered.
        if (page.Items.Count > 2000)
            throw new InvalidOperationException("Preview is limited to 2,000 objects per page. You can still create this document.");
        if (page.Items.Sum(i => (i.Table?.Rows ?? 0) * (i.Table?.Columns ?? 0)) > 2000)
            throw new InvalidOperationException("This page has more than 2,000 table cells. Create the document to edit it; preview is limited.");
        if (page.Items.Sum(i => (long)(i.Text?.Length ?? 0) + (i.RichTextRtfBase64?.Length ?? 0) + TableValidation.CharacterCount(i.Table)) > 250_000)
            throw new InvalidOperationException("This page has too much text for a responsive gallery preview. You can still create the document.");

        token.ThrowIfCancellationRequested();
        // Even on the UI thread this queues the render at Background priority and awaits it, so
        // other calls can interleave here.
        var bitmap = await _dispatcher.InvokeAsync(() =>
        {
            token.ThrowIfCancellationRequested();
            // Choose a DPI that gives the requested long-axis pixels for this page, capped at 144.
            var longest = Units.MmToDip(Math.Max(page.WidthMm, page.HeightMm));
            // A page whose longer side is 500 DIPs with 250 pixels requested gives 250 / 500 * 96
            // = 48 DPI, while 1000 pixels would give 192, capped to 144; Math.Max avoids dividing
            // by zero.
            var dpi = Math.Min(144, longestPixels / Math.Max(1, longest) * 96);
            var rendered = _render(page, dpi);
            if (!guides)
                return rendered;
            return WithGuides(rendered, page);
        }, DispatcherPriority.Background, token);
        token.ThrowIfCancellationRequested();

        // Estimates four bytes per pixel, and the long cast keeps the product from overflowing
        // int; 400 x 300 gives 480,000 bytes.
        var bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
        // Evict least recently used entries until the new bitmap fits. If the single bitmap is
        // larger than the whole budget, return it without caching it.
        while (_bytes + bytes > Budget && _order.First is { } oldest)
        {
            _bytes -= _cache[oldest.Value].Bytes;
            _cache.Remove(oldest.Value);
            _order.RemoveFirst();
        }
        if (bytes <= Budget)
        {
            // Another call for this key may have stored an entry during the await, so its bytes
            // and node are removed before the new entry replaces it.
            if (_cache.TryGetValue(fullKey, out var replaced)) { _bytes -= replaced.Bytes; _order.Remove(replaced.Node); }
            _cache[fullKey] = (bitmap, _order.AddLast(fullKey), bytes);
            _bytes += bytes;
        }
        return bitmap;
    }

    /// <summary>
    /// Clears all cached bitmaps and resets bookkeeping. UI thread only.
    /// </summary>
    public void Clear()
    {
        _dispatcher.VerifyAccess();
        _cache.Clear();
        _order.Clear();
        _bytes = 0;
    }

    /// <summary>
    /// Renders at 96 DPI so one DIP equals one source pixel, and each guide is placed by its share
    /// of the page size: a vertical guide at 50 mm on a 200 mm page drawn 400 pixels wide lands at
    /// x = 100.
    /// </summary>
    private static BitmapSource WithGuides(BitmapSource source, PageModel page)
    {
        var width = source.PixelWidth;
        var height = source.PixelHeight;
        var visual = new DrawingVisual();
        using (var ctx = visual.RenderOpen())
        {
            ctx.DrawImage(source, new Rect(0, 0, width, height));
            var pen = new Pen(new SolidColorBrush(Color.FromArgb(165, 108, 92, 190)), 1) { DashStyle = DashStyles.Dash };
            foreach (var g in page.Guides)
            {
                if (g.Orientation == GuideOrientation.Vertical)
                {
                    var x = g.PositionMm / page.WidthMm * width;
                    ctx.DrawLine(pen, new Point(x, 0), new Point(x, height));
                }
                else
                {
                    var y = g.PositionMm / page.HeightMm * height;
                    ctx.DrawLine(pen, new Point(0, y), new Point(width, y));
                }
            }
        }
        var target = new RenderTargetBitmap(source.PixelWidth, source.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
