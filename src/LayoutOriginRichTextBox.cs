/*
 * A RichTextBox that reapplies the model's padding whenever its template is applied or its text
 * changes, fetching the model through ModelProvider each time.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace CaldeVio;

/// <summary>
/// WPF RichTextBox may replace its FlowDocument content during Copy, Cut, and Paste, which does
/// not carry forward the host document's PagePadding. The stored padding is reapplied after the
/// template is applied and after every text change.
/// </summary>
internal sealed class LayoutOriginRichTextBox : RichTextBox
{
    internal Func<DesignObjectModel?>? ModelProvider { get; set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        RestoreStoredPagePadding();
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        RestoreStoredPagePadding();
    }

    internal void RestoreStoredPagePadding()
    {
        // With no provider, or a provider that returns null, nothing is restored.
        var model = ModelProvider?.Invoke();
        if (model is null) return;
        // A stored layout origin takes precedence over the raw page padding when present.
        RichTextParagraphMetricStorage.ApplyPagePadding(Document, model.RichTextPagePaddingMm);
        // Runs after the raw padding so a non-Normal origin overwrites it, while a Normal or null
        // origin returns early and leaves the raw padding in place.
        TextLayoutOriginStorage.Apply(Document, model.TextLayoutOrigin);
    }
}
