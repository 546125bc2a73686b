#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
#endregion

namespace GameProject1
{
    /// <summary>
    /// Helper class represents a single entry in a MenuScreen. By default this
    /// just draws the entry text string, but it can be customized to display menu
    /// entries in different ways.
    /// </summary>
    public class MenuEntry
    {
        public int mId;

        public SpriteFont mFont;

        public Color mDefaultColor = new Color(223, 223, 223, 255);
        public Color mDisabledColor = new Color(128, 128, 128, 255);
        public Color mSelectedColor = new Color(255, 255, 255, 255);

        protected string mText;
        public string Text
        {
            get { return mText; }
            set { mText = value; }
        }

	    public float mScale = 1.0f;
	    public bool mVisible = true;
        public bool mEnabled = true;
        public bool mSelectable = true;

        /// <summary>
        /// Constructs a new menu entry.
        /// </summary>
        public MenuEntry(SpriteFont font, int id)
        {
            mId = id;

            mFont = font;
        }

        public MenuEntry(SpriteFont font, int id, string text)
        {
            mId = id;

            mFont = font;
            mText = text;
        }

        /// <summary>
        /// Invisible entries take no space. Height is the font's LineSpacing rather than the
        /// measured text height, so entries sharing a font stack evenly.
        /// </summary>
        public virtual Vector2 GetSize()
        {
            if (!mVisible)
                return Vector2.Zero;
            Vector2 size = mFont.MeasureString(mText);
            size.Y = mFont.LineSpacing;
            return size;
        }

        public virtual Vector2 Draw(ViewportRenderer renderer, Vector2 pos, Color color, float scale)
        {
            Vector2 size = GetSize();
            Vector2 origin = size / 2;
            // The origin is the text center, so pos.X is the horizontal center. Moving down half a
            // line makes pos.Y the top edge.
            pos.Y += origin.Y;
            renderer.DrawShadowString(mFont, mText, pos, color, scale, origin);

            // Returns the unscaled size, whatever scale was used to draw.
            return size;
        }

        public virtual void DrawSelection(ViewportRenderer renderer, Vector2 start, float end)
        {
            // Every entry draws the same static particle list owned by MenuScreen between start
            // and end.
            MenuScreen.sParticleEffectManager.Draw(renderer, MenuScreen.sParticleList, start, end);
        }
    }
}
