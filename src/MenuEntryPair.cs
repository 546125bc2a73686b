#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace GameProject1
{
    /// <summary>
    /// A menu entry with a name on the left and its value (Text) on the right,
    /// the value ending valueOffset pixels from the left of the entry.
    /// </summary>
    public class MenuEntryPair : MenuEntry
    {
        string mMenuText;
        int mValueOffset;

        public string MenuText
        {
            get { return mMenuText; }
            set { mMenuText = value; }
        }

        public MenuEntryPair(SpriteFont font, int id, string menuText, string text, int valueOffset)
            : base(font, id, text)
        {
            mMenuText = menuText;
            mValueOffset = valueOffset;
        }

        public override Vector2 GetSize()
        {
            if (!mVisible)
                return Vector2.Zero;
            return new Vector2(mValueOffset, mFont.LineSpacing);
        }

        public override Vector2 Draw(ViewportRenderer renderer, Vector2 pos, Color color, float scale)
        {
            Vector2 size = GetSize();
            Vector2 left = new Vector2(pos.X - size.X / 2, pos.Y + size.Y / 2);
            Vector2 right = new Vector2(left.X + mValueOffset, left.Y);

            renderer.DrawShadowString(mFont, mMenuText, left, color, scale, new Vector2(0, size.Y / 2));
            renderer.DrawShadowString(mFont, mText, right, color, scale, new Vector2(mFont.MeasureString(mText).X, size.Y / 2));

            return size;
        }
    }
}
