/*
 * Lays out child elements in rows and centers each row horizontally within the panel's final
 * width. Measuring and arranging apply the same wrap rule: when MaxRowWidth is positive, a row
 * breaks before any item that would push its width, spacing included, past that limit; otherwise
 * it breaks after MaxItemsPerRow items. MeasureOverride reports the widest row and the summed row
 * heights. ArrangeOverride regroups the children from the DesiredSize values left by measuring, so
 * it depends on a measure pass having run first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace CustomVKBw.Helpers;

public class CenteredWrapPanel : Panel
{
    /// <summary>
    /// Row item cap, used only when MaxRowWidth is not positive; a change triggers a new measure
    /// pass.
    /// </summary>
    public static readonly DependencyProperty MaxItemsPerRowProperty =
        DependencyProperty.Register(nameof(MaxItemsPerRow), typeof(int),
            typeof(CenteredWrapPanel), new FrameworkPropertyMetadata(10, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Width limit per row; the default 0, or any negative value, switches wrapping to the
    /// item-count rule.
    /// </summary>
    public static readonly DependencyProperty MaxRowWidthProperty =
        DependencyProperty.Register(nameof(MaxRowWidth), typeof(double),
            typeof(CenteredWrapPanel), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    /// <summary>
    /// Gap used both between items within a row and between rows.
    /// </summary>
    public static readonly DependencyProperty ItemSpacingProperty =
        DependencyProperty.Register(nameof(ItemSpacing), typeof(double),
            typeof(CenteredWrapPanel), new FrameworkPropertyMetadata(4.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public int MaxItemsPerRow { get => (int)GetValue(MaxItemsPerRowProperty); set => SetValue(MaxItemsPerRowProperty, value); }
    public double MaxRowWidth { get => (double)GetValue(MaxRowWidthProperty); set => SetValue(MaxRowWidthProperty, value); }
    public double ItemSpacing { get => (double)GetValue(ItemSpacingProperty); set => SetValue(ItemSpacingProperty, value); }

    protected override Size MeasureOverride(Size availableSize)
    {
        double totalWidth = 0, totalHeight = 0;
        double rowWidth = 0, rowHeight = 0;
        int itemsInRow = 0;
        double maxRowW = MaxRowWidth;

        foreach (UIElement child in InternalChildren)
        {
            // Each child is measured with unlimited space, so it reports its natural size and is
            // never squeezed to fit; availableSize is not used.
            child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Size cs = child.DesiredSize;

            // The rowWidth > 0 guard places an item wider than MaxRowWidth alone on its own row
            // instead of producing an empty row. Example with MaxRowWidth 100 and spacing 4: items
            // of 40 and 40 give rowWidth 84, and a third item of 20 would need 108 > 100, so it
            // wraps.
            bool wrap = maxRowW > 0
                ? rowWidth > 0 && (rowWidth + ItemSpacing + cs.Width) > maxRowW
                : itemsInRow >= MaxItemsPerRow;

            if (wrap)
            {
                totalWidth = System.Math.Max(totalWidth, rowWidth);
                totalHeight += rowHeight + ItemSpacing;
                rowWidth = 0; rowHeight = 0; itemsInRow = 0;
            }

            // Spacing is added only before the second and later items, so a row of n items carries
            // n-1 gaps.
            rowWidth += cs.Width + (rowWidth > 0 ? ItemSpacing : 0);
            rowHeight = System.Math.Max(rowHeight, cs.Height);
            itemsInRow++;
        }

        // The last row is closed here without trailing spacing; with no children the result is 0
        // by 0.
        totalWidth = System.Math.Max(totalWidth, rowWidth);
        totalHeight += rowHeight;
        return new Size(totalWidth, totalHeight);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rows = new List<List<UIElement>>();
        var currentRow = new List<UIElement>();
        double currentRowWidth = 0;
        double maxRowW = MaxRowWidth;

        foreach (UIElement child in InternalChildren)
        {
            Size cs = child.DesiredSize;
            // Must stay identical to the rule in MeasureOverride, or the arranged rows would not
            // match the measured size.
            bool wrap = maxRowW > 0
                ? currentRow.Count > 0 && (currentRowWidth + ItemSpacing + cs.Width) > maxRowW
                : currentRow.Count >= MaxItemsPerRow;

            if (wrap)
            {
                rows.Add(currentRow);
                // The item that caused the wrap starts the new row, so its width alone seeds
                // currentRowWidth.
                currentRow = [child];
                currentRowWidth = cs.Width;
            }
            else
            {
                currentRow.Add(child);
                currentRowWidth += cs.Width + (currentRowWidth > 0 ? ItemSpacing : 0);
            }
        }
        // Skipped when there are no children, which leaves rows empty so nothing is arranged.
        if (currentRow.Count > 0) rows.Add(currentRow);

        double y = 0;
        foreach (var row in rows)
        {
            double rw = 0, rh = 0;
            foreach (var item in row) { rw += item.DesiredSize.Width; rh = System.Math.Max(rh, item.DesiredSize.Height); }
            // Example: widths 30, 30 and 30 with spacing 4 give 90 + 2 × 4 = 98.
            rw += System.Math.Max(0, (row.Count - 1)) * ItemSpacing;

            // In a 200-wide panel, that 98-wide row starts at x = 51; a row wider than finalSize
            // gets a negative x and overhangs both sides equally.
            double x = (finalSize.Width - rw) / 2.0;
            foreach (var item in row)
            {
                item.Arrange(new Rect(x, y, item.DesiredSize.Width, item.DesiredSize.Height));
                x += item.DesiredSize.Width + ItemSpacing;
            }
            // A row's height is its tallest item, and shorter items sit at the row's top edge.
            y += rh + ItemSpacing;
        }
        return finalSize;
    }
}
