/*
 * Draws each item of an owner-draw combo box itself. Every item has the same height, the selected
 * item uses the highlight text colour, and text that is too long ends in an ellipsis.
 */
using System.Drawing;
using System.Windows.Forms;

namespace TWUIFramework.Controls
{
    /// <summary>
    /// A combo box that draws its own items (the designers set an owner-draw mode).
    /// </summary>
    public class TwComboBox : ComboBox
    {
        protected override void OnMeasureItem(MeasureItemEventArgs e)
        {
            // Every item gets the control's ItemHeight, so all rows are equally tall.
            e.ItemHeight = ItemHeight;
            base.OnMeasureItem(e);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            e.DrawBackground();
            // The index is -1 when nothing is selected, so no text is drawn, but the background
            // and focus rectangle still are.
            if (e.Index >= 0 && e.Index < Items.Count)
            {
                bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, e.Bounds,
                    selected ? SystemColors.HighlightText : ForeColor,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
            e.DrawFocusRectangle();
            base.OnDrawItem(e);
        }
    }
}
