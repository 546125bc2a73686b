/*
 * Lays out one table row. Its size is the sum of the column widths by one font line. Draw centres
 * the row on pos.X, starts each text at the left edge of its column and centres it vertically on
 * the line.
 */
#region Using Statements
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace GameProject1
{
    /// <summary>
    /// A menu entry that is a row of a table: each text starts at the left of its
    /// column, the columns ColumnWidths wide.
    /// </summary>
    public class MenuEntryColumns : MenuEntry
    {
        List<int> mColumnWidths;
        List<string> mColumnText;

        public List<int> ColumnWidths
        {
            get { return mColumnWidths; }
            set { mColumnWidths = value; }
        }

        /// <summary>
        /// Hides the base Text with the list of column texts; code holding the entry as a MenuEntry
        /// still sees the base Text.
        /// </summary>
        public new List<string> Text
        {
            get { return mColumnText; }
            set { mColumnText = value; }
        }

        public MenuEntryColumns(SpriteFont font, int id)
            : base(font, id)
        {
        }

        public override Vector2 GetSize()
        {
            if (!mVisible)
                return Vector2.Zero;

            float width = 0;
            foreach (int columnWidth in mColumnWidths)
            {
                width += columnWidth;
            }
            // Example: columns 200, 100 and 150 make the row 450 wide.
            return new Vector2(width, mFont.LineSpacing);
        }

        public override Vector2 Draw(ViewportRenderer renderer, Vector2 pos, Color color, float scale)
        {
            Vector2 size = GetSize();
            // Starts at the row's left edge: that 450-wide row drawn at x 640 puts its texts at
            // 415, 615 and 715.
            Vector2 textPos = new Vector2(pos.X - size.X / 2, pos.Y + size.Y / 2);
            Vector2 origin = new Vector2(0, size.Y / 2);

            // Stops at the shorter of the two lists, so extra texts or widths are left out. The
            // scale changes only the glyph size, not the column spacing.
            for (int i = 0; i < mColumnText.Count && i < mColumnWidths.Count; i++)
            {
                renderer.DrawShadowString(mFont, mColumnText[i], textPos, color, scale, origin);
                textPos.X += mColumnWidths[i];
            }

            return size;
        }
    }
}
