/*
 * Holds a fixed set of vector clip-art presets and turns them into design models. All is built
 * once, when the type is first used, and a set of path strings taken from All lets
 * IsBuiltInElement recognise models that came from a preset. ValidateAll checks every preset
 * against the category list, the size rules and the path parser. CreateModel parses a preset's
 * path with WPF's Geometry parser, measures its bounds, and shrinks one side of the preset's
 * millimetre box so the drawing keeps its own aspect ratio. Build makes each preset through one of
 * three local helpers, and the helper chosen sets the fill and stroke.
 */
using System.Windows.Media;

namespace CaldeVio;

public static class ElementCatalog
{
    /// <summary>
    /// The only category names ValidateAll accepts. The check is ordinal, so a preset's Category
    /// must match exactly, including case, spacing and the ampersand.
    /// </summary>
    public static IReadOnlyList<string> Categories { get; } = new[] { "Shapes", "Lines & Dividers", "Frames", "Badges", "Food & Drink", "Business", "Decorative", "Seasonal", "Layout Blocks" };

    /// <summary>
    /// Must stay declared above BuiltInPathData. Static initializers run in textual order, and that
    /// set reads All when it is built.
    /// </summary>
    public static IReadOnlyList<ElementPreset> All { get; } = Build();

    /// <summary>
    /// A model counts as built-in only when its path string exactly equals a preset's path
    /// (ordinal), its type is Rectangle as CreateModel sets it, and it has no frame metadata. Any
    /// change to the path text, even in spacing, makes it no longer built-in. Some presets share a
    /// path, so a match does not say which preset was used: shape-square and frame-rectangle share
    /// one, and so do shape-circle and frame-circle.
    /// </summary>
    internal static bool IsBuiltInElement(DesignObjectModel model) => model.Type == DesignObjectType.Rectangle &&
        model.VectorFrameMetadata is null &&
        model.VectorPathData is not null &&
        BuiltInPathData.Contains(model.VectorPathData);

    /// <summary>
    /// Shared paths collapse to one entry here, so this set holds fewer entries than All.
    /// </summary>
    private static readonly HashSet<string> BuiltInPathData = new(All.Select(preset => preset.PathData), StringComparer.Ordinal);

    /// <summary>
    /// The colours are strings in WPF's #AARRGGBB form. Because they are const, they are fixed at
    /// compile time and can be used inside Build, which runs during the static initializer of All.
    /// </summary>
    const string Dark = "#FF23272F", Coral = "#FFFF6A5F", Pale = "#FFFAFAFC", Transparent = "#00FFFFFF";

    public static DesignObjectModel CreateModel(ElementPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        double widthMm = preset.WidthMm, heightMm = preset.HeightMm;
        // Geometry.Bounds measures the path outline without any pen, so the stroke thickness is
        // handled separately through strokeDip.
        var bounds = Geometry.Parse(preset.PathData).Bounds;
        // The stroke width is given in points. It is converted to DIPs so it can be subtracted
        // from the box size in the same unit.
        double strokeDip = Units.PtToDip(preset.StrokeWidthPt);

        // Honour the path's natural aspect ratio at catalogue scale, while keeping the
        // drawing inside its intended rendered bounds.
        double availableWidth = Units.MmToDip(widthMm) - strokeDip;
        double availableHeight = Units.MmToDip(heightMm) - strokeDip;
        // If the path has zero width or height, or the stroke is at least as thick as the box, the
        // preset's own millimetre box is kept unchanged. Without this guard the ratios below would
        // come out as infinity or NaN.
        if (bounds.Width > 0 && bounds.Height > 0 && availableWidth > 0 && availableHeight > 0)
        {
            // Taking the smaller ratio makes both sides fit, so one side fills its box and the
            // other shrinks. For shape-chevron (38×30 mm, no stroke) the path bounds are 90 wide
            // (x 5–95) and 75 high (y 18–93). The height ratio is smaller, so the height stays 30
            // mm and the width becomes 30 × 90/75 = 36 mm, assuming the mm–DIP conversion is
            // proportional.
            double scale = Math.Min(availableWidth / bounds.Width, availableHeight / bounds.Height);
            // The stroke is added back to get the full outer size. A centred pen adds half its
            // width on each side, so one stroke width in total. The result never exceeds the
            // preset's box on either axis.
            widthMm = Units.DipToMm(bounds.Width * scale + strokeDip);
            heightMm = Units.DipToMm(bounds.Height * scale + strokeDip);
        }

        // The model keeps the exact PathData string of the preset. That string is what
        // IsBuiltInElement later matches, so it must not be normalised or reformatted here.
        return new DesignObjectModel
        {
            Type = DesignObjectType.Rectangle,
            Name = preset.Name,
            WidthMm = widthMm,
            HeightMm = heightMm,
            FillColor = preset.FillColor,
            StrokeColor = preset.StrokeColor,
            StrokeWidthPt = preset.StrokeWidthPt,
            VectorPathData = preset.PathData
        };
    }

    /// <summary>
    /// Throws InvalidOperationException at the first problem it finds, so each call reports only
    /// one fault. It returns normally only when every preset passes.
    /// </summary>
    public static void ValidateAll()
    {
        // The count is fixed at 100. Adding or removing a preset in Build means changing this
        // number, and it is also the initial capacity of the list in Build.
        if (All.Count != 100) throw new InvalidOperationException($"Expected 100 built-in elements, found {All.Count}.");
        // Ids are compared case-insensitively, so "Shape-Circle" would count as a duplicate of
        // "shape-circle".
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var preset in All)
        {
            if (!ids.Add(preset.Id)) throw new InvalidOperationException($"Duplicate element id: {preset.Id}");
            if (string.IsNullOrWhiteSpace(preset.Name) || string.IsNullOrWhiteSpace(preset.Category)) throw new InvalidOperationException("Every element needs a name and category.");
            // This check is ordinal, so a category of "shapes" or "Lines and Dividers" is
            // rejected.
            if (!Categories.Contains(preset.Category, StringComparer.Ordinal)) throw new InvalidOperationException($"Unknown element category: {preset.Category}");
            // A stroke width of zero is allowed, and Filled and Accent always use it; only a
            // negative width fails. Colours are never checked here.
            if (preset.WidthMm <= 0 || preset.HeightMm <= 0 || preset.StrokeWidthPt < 0) throw new InvalidOperationException($"Invalid dimensions for element: {preset.Name}");
            // A malformed path makes Geometry.Parse throw here, before the bounds check runs.
            var bounds = Geometry.Parse(preset.PathData).Bounds;
            // Both sides must be positive, so a perfectly horizontal or vertical path would fail.
            // line-simple, for example, runs from y 49 to 51, giving bounds 92 wide and 2 high.
            if (bounds.IsEmpty || bounds.Width <= 0 || bounds.Height <= 0) throw new InvalidOperationException($"Element has no drawable geometry: {preset.Name}");
        }
    }

    /// <summary>
    /// Each call below adds one preset. The local helpers capture list, so the order of the calls
    /// here is the order All exposes.
    /// </summary>
    static List<ElementPreset> Build()
    {
        // The capacity matches the count that ValidateAll requires.
        var list = new List<ElementPreset>(100);
        
        // Shapes (12)
        Filled("shape-circle", "Circle", "Shapes", "round dot oval", "M50,3 A47,47 0 1 1 49.9,3 Z");
        Filled("shape-square", "Square", "Shapes", "box rectangle", "M5,5 L95,5 L95,95 L5,95 Z");
        Filled("shape-rounded", "Rounded square", "Shapes", "rounded box", "M20,5 L80,5 C90,5 95,10 95,20 L95,80 C95,90 90,95 80,95 L20,95 C10,95 5,90 5,80 L5,20 C5,10 10,5 20,5 Z");
        Filled("shape-triangle", "Triangle", "Shapes", "triangle", "M50,4 L97,96 L3,96 Z");
        Filled("shape-diamond", "Diamond", "Shapes", "diamond rhombus", "M50,3 L97,50 L50,97 L3,50 Z");
        Filled("shape-pentagon", "Pentagon", "Shapes", "five sided", "M50,3 L97,38 L79,96 L21,96 L3,38 Z");
        Filled("shape-hexagon", "Hexagon", "Shapes", "six sided", "M25,4 L75,4 L98,50 L75,96 L25,96 L2,50 Z");
        Filled("shape-star", "Star", "Shapes", "star favourite", "M50,3 L61,36 L96,36 L68,56 L79,91 L50,70 L21,91 L32,56 L4,36 L39,36 Z");
        Accent("shape-heart", "Heart", "Shapes", "love heart", "M50,92 C38,82 6,60 6,32 C6,12 28,4 42,18 C46,22 49,27 50,32 C51,27 54,22 58,18 C72,4 94,12 94,32 C94,60 62,82 50,92 Z");
        Filled("shape-plus", "Plus", "Shapes", "plus cross add", "M36,4 L64,4 L64,36 L96,36 L96,64 L64,64 L64,96 L36,96 L36,64 L4,64 L4,36 L36,36 Z");
        // Passes its own size but keeps the default Dark fill. The path is wider than tall, so
        // CreateModel trims this box to 36×30 mm.
        Filled("shape-chevron", "Chevron", "Shapes", "chevron down arrow", "M5,18 L50,63 L95,18 L95,48 L50,93 L5,48 Z", 38, 30);
        Accent("shape-burst", "Burst", "Shapes", "burst sale splash", "M50,2 L60,20 L77,9 L78,30 L98,27 L86,45 L100,58 L79,61 L84,82 L64,74 L55,98 L44,78 L26,91 L25,69 L3,72 L15,53 L0,40 L22,37 L16,16 L36,25 Z");

        // Lines & Dividers (10)
        Outline("line-simple", "Simple divider", "Lines & Dividers", "line divider rule", "M4,49 L96,51", 60, 6, 1.5);
        Outline("line-double", "Double divider", "Lines & Dividers", "double line rule", "M4,42 L96,42 M4,58 L96,58", 60, 7, 1.2);
        Outline("line-dashed", "Dashed divider", "Lines & Dividers", "dash line", "M4,49 L18,49 M24,50 L38,50 M44,49 L58,49 M64,50 L78,50 M84,49 L96,49", 60, 7, 1.5);
        Outline("line-dotted", "Dotted divider", "Lines & Dividers", "dots dot line", "M4,49 L7,49 M14,50 L17,50 M24,49 L27,49 M34,50 L37,50 M44,49 L47,49 M54,50 L57,50 M64,49 L67,49 M74,50 L77,50 M84,49 L87,49 M94,50 L97,50", 60, 7, 2.2);
        Outline("line-wave", "Wave divider", "Lines & Dividers", "wave wavy", "M3,52 C13,27 23,77 33,52 C43,27 53,77 63,52 C73,27 83,77 97,52", 60, 10, 1.5);
        Outline("line-zigzag", "Zigzag divider", "Lines & Dividers", "zig zag", "M3,58 L14,42 L25,58 L36,42 L47,58 L58,42 L69,58 L80,42 L97,58", 60, 9, 1.5);
        Outline("line-arrow", "Arrow divider", "Lines & Dividers", "arrow line next", "M4,50 L85,50 M72,36 L88,50 L72,64", 60, 10, 1.8);
        Outline("line-diamond", "Diamond divider", "Lines & Dividers", "diamond centre line", "M3,50 L42,50 L50,40 L58,50 L97,50", 60, 8, 1.4);
        Outline("line-flourish", "Flourish divider", "Lines & Dividers", "ornate flourish curve", "M3,58 C18,58 20,35 36,43 C44,47 45,54 50,50 C55,46 56,39 64,43 C80,51 82,28 97,42", 60, 12, 1.3);
        Outline("line-bracket", "Bracket divider", "Lines & Dividers", "bracket decorative line", "M3,50 L35,50 C40,50 40,40 45,40 L55,40 C60,40 60,50 65,50 L97,50", 60, 10, 1.5);

        // Frames (10)
        // Frames remain non-filled outlines so text and artwork placed inside them
        // stay visible.
        Outline("frame-rectangle", "Rectangle frame", "Frames", "frame border box", "M5,5 L95,5 L95,95 L5,95 Z", 48, 38, 1.4);
        Outline("frame-rounded", "Rounded frame", "Frames", "rounded border frame", "M18,5 L82,5 C90,5 95,10 95,18 L95,82 C95,90 90,95 82,95 L18,95 C10,95 5,90 5,82 L5,18 C5,10 10,5 18,5 Z", 48, 38, 1.4);
        Outline("frame-double", "Double frame", "Frames", "double border", "M4,4 L96,4 L96,96 L4,96 Z M11,11 L89,11 L89,89 L11,89 Z", 48, 38, 1.2);
        // Uses the same path string as shape-circle, with outline styling and a 38 mm square box.
        Outline("frame-circle", "Circle frame", "Frames", "round circle border", "M50,3 A47,47 0 1 1 49.9,3 Z", 38, 38, 1.5);
        Outline("frame-oval", "Oval frame", "Frames", "oval ellipse border", "M50,6 C77,6 96,25 96,50 C96,75 77,94 50,94 C23,94 4,75 4,50 C4,25 23,6 50,6 Z", 52, 34, 1.4);
        Outline("frame-corners", "Corner frame", "Frames", "corners minimal border", "M5,32 L5,5 L32,5 M68,5 L95,5 L95,32 M95,68 L95,95 L68,95 M32,95 L5,95 L5,68", 48, 38, 1.8);
        Outline("frame-ticket", "Ticket frame", "Frames", "ticket coupon frame", "M8,5 L92,5 L92,35 C80,35 80,65 92,65 L92,95 L8,95 L8,65 C20,65 20,35 8,35 Z", 52, 32, 1.4);
        Outline("frame-label", "Label frame", "Frames", "label plaque frame", "M15,5 L85,5 L98,50 L85,95 L15,95 L2,50 Z", 52, 30, 1.4);
        // The coordinate -1 falls outside 0–100, and CreateModel includes it in the measured
        // bounds like any other point.
        Outline("frame-scallop", "Soft scallop frame", "Frames", "scallop decorative frame", "M18,5 C28,12 38,2 50,8 C62,2 72,12 82,5 C88,15 98,25 92,38 C98,50 88,62 95,73 C82,80 88,94 73,92 C62,99 50,90 38,97 C25,90 15,98 8,84 C-1,73 10,62 4,50 C10,38 0,27 8,16 C12,10 15,8 18,5 Z", 46, 38, 1.2);
        Outline("frame-polaroid", "Photo frame", "Frames", "photo polaroid frame", "M5,5 L95,5 L95,95 L5,95 Z M14,14 L86,14 L86,72 L14,72 Z", 38, 46, 1.5);

        // Badges (10)
        Outline("badge-seal", "Round seal", "Badges", "seal badge circle", "M50,4 A46,46 0 1 1 49.9,4 Z M50,14 A36,36 0 1 0 50.1,14 Z", 34, 34, 1.5);
        Accent("badge-burst", "Sale burst", "Badges", "sale burst offer badge", "M50,2 L61,18 L80,8 L81,29 L99,31 L86,48 L98,65 L78,68 L78,90 L59,81 L48,99 L38,81 L18,91 L20,69 L1,65 L14,48 L1,31 L21,28 L20,8 L39,18 Z");
        Filled("badge-shield", "Shield", "Badges", "shield security badge", "M12,8 L88,8 L88,46 C88,70 72,88 50,98 C28,88 12,70 12,46 Z", 34, 38);
        Accent("badge-ribbon", "Ribbon badge", "Badges", "ribbon award badge", "M20,12 L80,12 L80,70 L62,58 L50,72 L38,58 L20,70 Z", 36, 34);
        Outline("badge-tag", "Price tag", "Badges", "tag price label", "M8,22 L42,5 L94,5 L94,72 L42,72 L8,55 Z M30,30 A5,5 0 1 1 29.9,30 Z", 46, 30, 1.5);
        Outline("badge-medal", "Medal", "Badges", "medal award", "M31,4 L45,36 M69,4 L55,36 M50,30 A26,26 0 1 1 49.9,30 Z", 32, 42, 1.7);
        Filled("badge-bookmark", "Bookmark", "Badges", "bookmark marker", "M22,5 L78,5 L78,95 L50,72 L22,95 Z", 28, 40);
        Filled("badge-flag", "Flag", "Badges", "flag marker", "M12,5 L82,5 L96,28 L82,51 L12,51 Z M12,5 L12,95 L4,95 L4,5 Z", 42, 34);
        Outline("badge-ticket", "Ticket badge", "Badges", "ticket coupon", "M8,5 L92,5 L92,34 C80,34 80,66 92,66 L92,95 L8,95 L8,66 C20,66 20,34 8,34 Z", 46, 28, 1.5);
        // Filled with an explicit Coral fill. This gives the same styling as Accent, and passing a
        // custom fill is the only way Filled moves away from Dark.
        Filled("badge-pill", "Pill badge", "Badges", "pill capsule label", "M24,8 L76,8 C90,8 98,20 98,50 C98,80 90,92 76,92 L24,92 C10,92 2,80 2,50 C2,20 10,8 24,8 Z", 48, 24, Coral);

        // Food & Drink (12)
        Outline("food-cup", "Coffee cup", "Food & Drink", "coffee tea cup cafe", "M14,28 L72,28 L68,72 C65,86 22,86 18,72 Z M72,38 C94,34 98,68 74,68 M8,88 L82,88", 34, 32, 1.8);
        Outline("food-mug", "Mug", "Food & Drink", "mug drink coffee", "M15,20 L70,20 L70,82 L15,82 Z M70,32 C96,30 98,72 70,70", 32, 34, 1.8);
        // A custom fill colour string. ValidateAll does not check it, so a mistyped colour only
        // shows up when something else parses it.
        Filled("food-burger", "Burger", "Food & Drink", "burger food takeaway", "M12,42 C14,20 86,20 88,42 Z M10,48 L90,48 L84,60 L16,60 Z M14,66 L86,66 C82,88 18,88 14,66 Z", 38, 28, "#FFB26B50");
        Outline("food-pizza", "Pizza slice", "Food & Drink", "pizza takeaway food", "M12,14 L88,28 L42,92 Z M26,26 C38,12 70,18 82,30 M48,42 A5,5 0 1 1 47.9,42 Z M57,61 A5,5 0 1 1 56.9,61 Z", 34, 38, 1.6);
        Outline("food-cutlery", "Fork & knife", "Food & Drink", "fork knife restaurant dining", "M22,5 L22,38 M14,5 L14,28 C14,40 30,40 30,28 L30,5 M22,38 L22,95 M64,5 L64,95 M64,5 C88,20 88,48 64,52", 30, 42, 1.8);
        Outline("food-cake", "Cake slice", "Food & Drink", "cake dessert birthday", "M12,46 L84,25 L84,82 L12,82 Z M12,46 L50,58 L84,25 M18,36 C24,20 34,20 40,36 M50,28 C56,12 66,12 72,28", 38, 30, 1.5);
        Outline("food-cupcake", "Cupcake", "Food & Drink", "cupcake cake bakery", "M20,48 L80,48 L70,94 L30,94 Z M22,47 C15,28 32,20 45,27 C50,8 76,12 75,31 C91,33 89,49 78,49", 34, 38, 1.5);
        Outline("food-cocktail", "Cocktail glass", "Food & Drink", "cocktail drink bar glass", "M10,12 L90,12 L58,52 L58,88 M42,88 L74,88 M55,35 L78,12 M72,6 L94,2", 32, 40, 1.6);
        Filled("food-apple", "Apple", "Food & Drink", "apple fruit healthy", "M50,28 C66,15 90,28 89,53 C88,80 69,96 51,87 C33,96 12,80 11,53 C10,29 34,16 50,28 Z M51,25 C48,10 57,3 72,5 C68,18 62,24 51,25 Z", 34, 36, "#FFD58444");
        Outline("food-icecream", "Ice cream", "Food & Drink", "ice cream dessert", "M28,42 C18,24 30,9 48,17 C58,1 81,14 75,34 C91,45 80,60 65,56 L50,96 L32,56 C16,59 10,44 28,42 Z", 32, 40, 1.5);
        Outline("food-fish", "Fish", "Food & Drink", "fish seafood", "M12,50 C30,20 65,20 80,50 C65,80 30,80 12,50 Z M80,50 L98,28 L98,72 Z M30,45 A3,3 0 1 1 29.9,45 Z", 42, 26, 1.5);
        Outline("food-leaf", "Herb leaf", "Food & Drink", "leaf herb botanical menu", "M8,88 C18,28 52,3 92,8 C94,48 66,82 8,88 Z M18,78 C42,57 58,42 82,20", 28, 36, 1.5);

        // Business (12)
        Outline("biz-phone", "Phone", "Business", "phone call contact", "M18,8 C8,16 10,38 25,58 C40,78 64,94 82,84 L68,64 L54,72 C44,65 34,55 27,44 L35,30 Z", 30, 36, 1.8);
        Outline("biz-envelope", "Email envelope", "Business", "email envelope message contact", "M5,18 L95,18 L95,82 L5,82 Z M7,22 L50,55 L93,22 M7,78 L36,50 M93,78 L64,50", 42, 28, 1.5);
        Outline("biz-pin", "Location pin", "Business", "location map pin address", "M50,5 C25,5 12,24 12,46 C12,69 50,96 50,96 C50,96 88,69 88,46 C88,24 75,5 50,5 Z M50,31 A15,15 0 1 1 49.9,31 Z", 28, 38, 1.6);
        Outline("biz-clock", "Clock", "Business", "clock time hours", "M50,5 A45,45 0 1 1 49.9,5 Z M50,22 L50,52 L70,66", 34, 34, 1.6);
        Outline("biz-calendar", "Calendar", "Business", "calendar date appointment", "M10,18 L90,18 L90,92 L10,92 Z M10,38 L90,38 M28,6 L28,28 M72,6 L72,28 M24,54 L34,54 M45,54 L55,54 M66,54 L76,54 M24,70 L34,70 M45,70 L55,70 M66,70 L76,70", 36, 36, 1.5);
        Outline("biz-globe", "Website globe", "Business", "website globe web internet", "M50,5 A45,45 0 1 1 49.9,5 Z M5,50 L95,50 M50,5 C30,20 30,80 50,95 M50,5 C70,20 70,80 50,95 M16,25 C35,35 65,35 84,25 M16,75 C35,65 65,65 84,75", 34, 34, 1.4);
        Outline("biz-cart", "Shopping cart", "Business", "shopping cart retail", "M8,12 L20,12 L30,62 L82,62 L92,28 L25,28 M34,80 A7,7 0 1 1 33.9,80 Z M75,80 A7,7 0 1 1 74.9,80 Z", 40, 30, 1.7);
        Outline("biz-bag", "Shopping bag", "Business", "shopping bag retail store", "M18,30 L82,30 L88,94 L12,94 Z M30,34 C30,8 70,8 70,34", 34, 38, 1.6);
        Outline("biz-home", "Home", "Business", "home house property", "M8,48 L50,8 L92,48 L84,48 L84,92 L60,92 L60,62 L40,62 L40,92 L16,92 L16,48 Z", 36, 34, 1.5);
        Outline("biz-user", "Person", "Business", "person user profile", "M50,8 A18,18 0 1 1 49.9,8 Z M16,92 C18,60 82,60 84,92 Z", 30, 36, 1.5);
        Outline("biz-check", "Check badge", "Business", "check tick approved", "M50,5 A45,45 0 1 1 49.9,5 Z M27,50 L43,66 L75,34", 34, 34, 1.9);
        Outline("biz-info", "Information", "Business", "info information help", "M50,5 A45,45 0 1 1 49.9,5 Z M50,43 L50,76 M50,25 L50,29", 34, 34, 1.9);

        // Decorative (12)
        Accent("decor-sparkle", "Sparkle", "Decorative", "sparkle shine twinkle", "M50,2 C56,30 70,44 98,50 C70,56 56,70 50,98 C44,70 30,56 2,50 C30,44 44,30 50,2 Z");
        Filled("decor-stars", "Star cluster", "Decorative", "stars cluster sparkle", "M30,5 L36,24 L56,24 L40,36 L46,56 L30,44 L14,56 L20,36 L4,24 L24,24 Z M73,46 L78,60 L93,60 L81,69 L86,84 L73,75 L60,84 L65,69 L53,60 L68,60 Z", 38, 34, "#FFD5B366");
        Outline("decor-sun", "Sun", "Decorative", "sun sunshine", "M50,24 A26,26 0 1 1 49.9,24 Z M50,2 L50,15 M50,85 L50,98 M2,50 L15,50 M85,50 L98,50 M16,16 L26,26 M74,74 L84,84 M84,16 L74,26 M26,74 L16,84", 34, 34, 1.6);
        Outline("decor-moon", "Crescent moon", "Decorative", "moon crescent night", "M72,8 C38,10 22,36 30,62 C38,88 68,98 92,78 C58,82 42,55 54,32 C60,20 66,14 72,8 Z", 30, 36, 1.5);
        // The point at x 104 lies past 100. The bounds, and so the fitted size, include it.
        Outline("decor-cloud", "Cloud", "Decorative", "cloud weather", "M18,76 C4,76 4,54 18,50 C18,30 42,20 55,35 C70,22 92,34 90,53 C104,60 94,76 80,76 Z", 44, 24, 1.5);
        Accent("decor-lightning", "Lightning bolt", "Decorative", "lightning bolt energy", "M58,3 L20,55 L46,55 L35,97 L82,42 L56,42 Z", 28, 38);
        Outline("decor-flower", "Flower", "Decorative", "flower floral", "M50,42 C38,20 18,22 22,40 C4,45 8,67 28,66 C27,86 50,92 58,72 C74,87 92,70 78,55 C96,42 82,24 64,36 C62,17 42,15 50,42 Z M50,45 A8,8 0 1 1 49.9,45 Z", 34, 34, 1.4);
        Outline("decor-branch", "Leaf branch", "Decorative", "leaf branch botanical", "M10,88 C30,68 48,48 86,12 M28,70 C14,62 12,48 28,46 C40,48 42,60 28,70 Z M50,49 C38,38 42,24 56,26 C68,32 64,44 50,49 Z M70,29 C62,16 72,8 84,16 C92,28 82,36 70,29 Z", 36, 38, 1.4);
        Outline("decor-bow", "Bow", "Decorative", "bow ribbon cute", "M50,50 C33,22 10,18 8,43 C7,66 31,69 50,50 Z M50,50 C67,22 90,18 92,43 C93,66 69,69 50,50 Z M44,44 L56,44 L60,58 L50,66 L40,58 Z M44,62 L30,96 M56,62 L70,96", 38, 34, 1.5);
        Filled("decor-crown", "Crown", "Decorative", "crown royal", "M8,28 L30,52 L50,16 L70,52 L92,28 L82,84 L18,84 Z M18,90 L82,90 L82,96 L18,96 Z", 38, 30, "#FFD5B366");
        Outline("decor-confetti", "Confetti", "Decorative", "confetti celebration party", "M10,18 L20,28 M38,8 L34,22 M62,12 L70,24 M88,18 L78,30 M16,56 L30,52 M46,44 L52,60 M78,48 L92,44 M24,82 L36,70 M60,76 L68,92 M88,76 L80,92", 38, 34, 2);
        Outline("decor-swash", "Curved swash", "Decorative", "swash flourish curve", "M5,65 C25,20 62,95 95,35 C78,72 44,50 18,72", 52, 20, 1.6);

        // Seasonal (12)
        Filled("season-tree", "Christmas tree", "Seasonal", "christmas tree festive", "M50,3 L78,40 L65,40 L90,72 L62,72 L62,96 L38,96 L38,72 L10,72 L35,40 L22,40 Z", 34, 40, "#FF3D6B57");
        Outline("season-snowflake", "Snowflake", "Seasonal", "snowflake christmas winter", "M50,5 L50,95 M12,28 L88,72 M12,72 L88,28 M50,5 L42,18 M50,5 L58,18 M50,95 L42,82 M50,95 L58,82 M12,28 L28,30 M12,28 L19,42 M88,72 L72,70 M88,72 L81,58 M12,72 L28,70 M12,72 L19,58 M88,28 L72,30 M88,28 L81,42", 34, 34, 1.6);
        Accent("season-stocking", "Christmas stocking", "Seasonal", "stocking christmas", "M28,8 L70,8 L66,55 C90,58 92,82 72,92 C55,100 38,88 38,70 L22,70 Z", 30, 38);
        Outline("season-gift", "Gift box", "Seasonal", "gift present christmas birthday", "M10,38 L90,38 L90,94 L10,94 Z M5,22 L95,22 L95,42 L5,42 Z M50,22 L50,94 M50,22 C25,18 20,4 34,4 C45,4 50,18 50,22 Z M50,22 C75,18 80,4 66,4 C55,4 50,18 50,22 Z", 36, 36, 1.5);
        // This is the thickest stroke in the set, at 5 pt. It takes the largest amount out of the
        // available box before the aspect fit in CreateModel.
        Outline("season-candy", "Candy cane", "Seasonal", "candy cane christmas", "M60,95 L60,34 C60,8 92,8 92,34 C92,48 80,55 68,50", 26, 40, 5);
        Outline("season-bauble", "Bauble", "Seasonal", "bauble ornament christmas", "M40,18 L60,18 L60,28 L40,28 Z M50,28 A34,34 0 1 1 49.9,28 Z M45,8 L55,8 L55,18 L45,18 Z", 30, 38, 1.5);
        Outline("season-bell", "Bell", "Seasonal", "bell christmas", "M20,70 C28,58 28,46 28,34 C28,12 72,12 72,34 C72,46 72,58 80,70 Z M14,72 L86,72 M42,78 C42,94 58,94 58,78", 34, 36, 1.6);
        // The ear curves reach y = -2. The measured bounds include that, so they are taller than
        // the body alone.
        Outline("season-bunny", "Bunny", "Seasonal", "bunny easter rabbit", "M35,36 C18,4 28,-2 45,30 M65,36 C82,4 72,-2 55,30 M50,28 C25,28 16,52 22,72 C29,96 71,96 78,72 C84,52 75,28 50,28 Z M38,55 A3,3 0 1 1 37.9,55 Z M62,55 A3,3 0 1 1 61.9,55 Z M45,70 C50,75 55,70 55,70", 30, 40, 1.4);
        Outline("season-egg", "Easter egg", "Seasonal", "easter egg", "M50,4 C72,4 88,42 84,68 C80,92 20,92 16,68 C12,42 28,4 50,4 Z M20,45 C35,35 65,55 80,45 M18,62 C35,52 65,72 82,62", 30, 38, 1.4);
        Accent("season-pumpkin", "Pumpkin", "Seasonal", "pumpkin halloween", "M50,22 C28,10 8,30 10,56 C12,86 38,96 50,82 C62,96 88,86 90,56 C92,30 72,10 50,22 Z M50,22 C35,35 35,70 50,82 M50,22 C65,35 65,70 50,82 M47,22 L50,6 L62,6");
        Filled("season-bat", "Bat", "Seasonal", "bat halloween", "M50,44 C42,22 32,20 26,35 C16,24 7,30 4,47 C16,43 24,50 27,64 C35,55 43,57 50,74 C57,57 65,55 73,64 C76,50 84,43 96,47 C93,30 84,24 74,35 C68,20 58,22 50,44 Z", 40, 26);
        Outline("season-partyhat", "Party hat", "Seasonal", "party birthday hat", "M18,88 L50,8 L82,88 Z M24,72 C42,60 58,84 76,70 M50,8 A5,5 0 1 1 49.9,8 Z", 30, 38, 1.5);

        // Layout Blocks (10)
        Outline("layout-header", "Header block", "Layout Blocks", "header title layout", "M5,8 L95,8 L95,38 L5,38 Z M12,23 L68,23", 58, 20, 1.3);
        Outline("layout-footer", "Footer block", "Layout Blocks", "footer contact layout", "M5,62 L95,62 L95,92 L5,92 Z M12,76 L44,76 M58,76 L88,76", 58, 20, 1.3);
        Outline("layout-price", "Price panel", "Layout Blocks", "price list panel menu", "M5,5 L95,5 L95,95 L5,95 Z M12,22 L70,22 M78,22 L88,22 M12,42 L70,42 M78,42 L88,42 M12,62 L70,62 M78,62 L88,62 M12,82 L70,82 M78,82 L88,82", 52, 42, 1.2);
        Outline("layout-columns", "Two-column divider", "Layout Blocks", "columns layout divider", "M5,5 L95,5 L95,95 L5,95 Z M50,12 L50,88 M12,20 L42,20 M58,20 L88,20", 52, 42, 1.2);
        Outline("layout-photo", "Photo + caption block", "Layout Blocks", "photo image caption layout", "M5,5 L95,5 L95,72 L5,72 Z M5,82 L72,82 M5,92 L54,92", 52, 42, 1.2);
        Outline("layout-quote", "Quote block", "Layout Blocks", "quote testimonial block", "M8,8 L92,8 L92,92 L8,92 Z M22,32 C12,32 12,18 22,18 M38,32 C28,32 28,18 38,18 M22,55 L78,55 M22,69 L68,69", 48, 38, 1.2);
        Outline("layout-contact", "Contact card", "Layout Blocks", "contact business card block", "M5,5 L95,5 L95,95 L5,95 Z M16,24 A10,10 0 1 1 15.9,24 Z M32,20 L82,20 M16,50 L24,50 M32,50 L82,50 M16,72 L24,72 M32,72 L70,72", 50, 34, 1.2);
        Outline("layout-offer", "Offer box", "Layout Blocks", "offer sale callout", "M5,8 L95,8 L95,92 L5,92 Z M18,25 L82,25 M18,48 L62,48 M18,66 L76,66 M18,82 L52,82", 48, 36, 1.4);
        Outline("layout-menuhead", "Menu section header", "Layout Blocks", "menu section header food", "M5,42 L36,42 M64,42 L95,42 M50,28 L62,42 L50,56 L38,42 Z", 58, 14, 1.4);
        Outline("layout-callout", "Callout panel", "Layout Blocks", "callout information panel", "M5,5 L95,5 L95,78 L62,78 L50,94 L52,78 L5,78 Z M18,26 L82,26 M18,45 L72,45 M18,62 L60,62", 50, 38, 1.2);

        // Returned as List, but All exposes it only as IReadOnlyList.
        return list;

        // Solid Dark fill by default, with a transparent stroke of width 0, so CreateModel fits
        // the path to the whole box. A non-null fill replaces Dark.
        void Filled(string id, string name, string cat, string tags, string path, double w = 34, double h = 34, string? fill = null) => list.Add(new(id, name, cat, tags, path, w, h, fill ?? Dark, Transparent, 0));

        // Transparent fill with a Dark stroke, 1.8 pt unless a width is given. The default box is
        // 38×28 mm, unlike the 34×34 mm default of the other two helpers.
        void Outline(string id, string name, string cat, string tags, string path, double w = 38, double h = 28, double stroke = 1.8) => list.Add(new(id, name, cat, tags, path, w, h, Transparent, Dark, stroke));

        // Coral fill with no stroke. It takes no colour argument, so every Accent preset looks the
        // same apart from its path and size.
        void Accent(string id, string name, string cat, string tags, string path, double w = 34, double h = 34) => list.Add(new(id, name, cat, tags, path, w, h, Coral, Transparent, 0));
    }
}
