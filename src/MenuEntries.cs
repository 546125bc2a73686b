#region Using Statements
using System.Collections.Generic;
using Microsoft.Xna.Framework;
#endregion

namespace GameProject1
{
    /// <summary>
    /// One player's menu: the entries stacked from top to bottom, the selected entry,
    /// and where the menu lies on the screen.
    /// </summary>
    public class MenuEntries : List<MenuEntry>
    {
        const float SELECTED_SCALE = 1.0f;
        const float UNSELECTED_SCALE = 0.85f;

        public int mSelectedEntryIndex = 0;
        public PlayerIndex mPlayerIndex;
        // False while the thumbstick must not move the selection (e.g. a player still steering when a results box opens).
        public bool mEnableSticks = true;
        public Vector2 mSize = Vector2.Zero;

        // Top centre of the menu.
        Vector2 mPosition = Vector2.Zero;
        ViewportRenderer mRenderer;

        public MenuEntries(ViewportRenderer renderer, PlayerIndex playerIndex)
        {
            mRenderer = renderer;
            mPlayerIndex = playerIndex;
        }

        public MenuEntry SelectedEntry
        {
            get
            {
                if (mSelectedEntryIndex >= 0 && mSelectedEntryIndex < Count)
                    return this[mSelectedEntryIndex];
                return null;
            }
        }

        public void AddEntry(MenuEntry entry)
        {
            Add(entry);
            UpdateSize();
        }

        public void ClearEntries()
        {
            Clear();
            mSelectedEntryIndex = 0;
            mEnableSticks = true;
            UpdateSize();
        }

        public MenuEntry GetEntryFromId(int id)
        {
            foreach (MenuEntry entry in this)
            {
                if (entry.mId == id)
                    return entry;
            }
            return null;
        }

        public bool IsSelectable(MenuEntry entry)
        {
            return entry.mVisible && entry.mEnabled && entry.mSelectable;
        }

        /// <summary>
        /// Moves the selection up (-1) or down (1) to the next selectable entry,
        /// wrapping at the ends. Returns true if the selection changed.
        /// </summary>
        public bool MoveSelection(int direction)
        {
            for (int step = 1; step < Count; step++)
            {
                int index = ((mSelectedEntryIndex + direction * step) % Count + Count) % Count;
                if (IsSelectable(this[index]))
                {
                    bool changed = index != mSelectedEntryIndex;
                    mSelectedEntryIndex = index;
                    return changed;
                }
            }
            return false;
        }

        /// <summary>
        /// Keeps the selection on a selectable entry after entries were added, removed,
        /// hidden or disabled, or the index was set.
        /// </summary>
        public void UpdateSelection()
        {
            if (Count == 0)
            {
                mSelectedEntryIndex = 0;
                return;
            }

            mSelectedEntryIndex = MathHelper.Clamp(mSelectedEntryIndex, 0, Count - 1);
            if (!IsSelectable(this[mSelectedEntryIndex]))
                MoveSelection(1);

            UpdateSelectionScales();
        }

        /// <summary>
        /// The selected entry is drawn full size, the others smaller.
        /// </summary>
        public void UpdateSelectionScales()
        {
            for (int i = 0; i < Count; i++)
            {
                this[i].mScale = (i == mSelectedEntryIndex) ? SELECTED_SCALE : UNSELECTED_SCALE;
            }
        }

        public void UpdateSize()
        {
            mSize = Vector2.Zero;
            foreach (MenuEntry entry in this)
            {
                Vector2 size = entry.GetSize();
                mSize.X = MathHelper.Max(mSize.X, size.X);
                mSize.Y += size.Y;
            }
        }

        public void UpdatePosFromCenter(Vector2 center)
        {
            UpdateSize();
            mPosition = new Vector2(center.X, center.Y - mSize.Y / 2);
        }

        /// <summary>
        /// Sets the band the selection effect is drawn on: from effectStart (left end,
        /// centre line) to the x effectEnd. Returns false when nothing is selected.
        /// </summary>
        public bool UpdateSelectionEffect(GameTime gameTime, ref Vector2 effectStart, ref float effectEnd)
        {
            MenuEntry selectedEntry = SelectedEntry;
            if (selectedEntry == null || !selectedEntry.mVisible)
                return false;

            float top = mPosition.Y;
            for (int i = 0; i < mSelectedEntryIndex; i++)
            {
                top += this[i].GetSize().Y;
            }

            Vector2 size = selectedEntry.GetSize();
            float halfWidth = size.X * selectedEntry.mScale / 2;

            effectStart = new Vector2(mPosition.X - halfWidth, top + size.Y / 2);
            effectEnd = mPosition.X + halfWidth;
            return true;
        }

        public void Draw(GameTime gameTime, bool isActive)
        {
            Vector2 pos = mPosition;

            for (int i = 0; i < Count; i++)
            {
                MenuEntry entry = this[i];
                if (!entry.mVisible)
                    continue;

                Color color = entry.mDefaultColor;
                if (!entry.mEnabled)
                    color = entry.mDisabledColor;
                else if (isActive && i == mSelectedEntryIndex)
                    color = entry.mSelectedColor;

                pos.Y += entry.Draw(mRenderer, pos, color, entry.mScale).Y;
            }
        }
    }
}
