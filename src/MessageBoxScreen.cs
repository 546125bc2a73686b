/*
 * Defines a reusable popup that shows centred lines of text, an optional icon and a Yes/No menu,
 * and reports the outcome through two events. A caller prepares it with EnterScreen, or
 * ReEnterScreen for another player, and subscribes to EntrySelected and Cancelled; HandleInput and
 * Draw then run each frame. Selecting raises EntrySelected with the entry id (0 Yes, 1 No) and the
 * selecting player. Cancelling raises Cancelled only when it has a subscriber. ExitScreen drops
 * all subscribers, so handlers must be attached again for every showing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace GameProject1
{
    public class MessageBoxEventArgs : EventArgs
    {
        int mMenuEntryId;
        PlayerIndex mPlayerIndex;

        public MessageBoxEventArgs(int menuEntryId, PlayerIndex playerIndex)
        {
            mMenuEntryId = menuEntryId;
            mPlayerIndex = playerIndex;
        }

        public int menuEntryId
        {
            get
            {
                return mMenuEntryId;
            }
            set
            {
                mMenuEntryId = value;
            }
        }

        public PlayerIndex playerIndex
        {
            get
            {
                return mPlayerIndex;
            }
            set
            {
                mPlayerIndex = value;
            }
        }
    }


    /* A popup screen to display a message and returns a value based on the entry the
    ** player selected
    */
    public class MessageBoxScreen : MenuScreen
    {
        List<string> message;
        Texture2D icon;

        /// <summary>
        /// Only X is read, as a minimum width for the message block; EnterScreen resets it to zero.
        /// </summary>
        public Vector2 mMinSize;
        /// <summary>
        /// Scales how far the screen behind is darkened: at full transition, 255 * 0.67 is cast
        /// down to 170.
        /// </summary>
        float mBackBufferAlpha = 0.67f;
        float mBackgroundAlpha = 1f;
        Color mMessageColor = new Color(255, 223, 160);
        /// <summary>
        /// Lowers the whole stacked layout by half this value; see the layout step in Draw.
        /// </summary>
        public float mMessageOffset = 100;

        public void ClearMessage()
        {
            message.Clear();
        }

        /// <summary>
        /// An index at or past the end of the list is ignored; SetMessage follows the same rule.
        /// </summary>
        public void ClearMessage(int index)
        {
            if (index < message.Count)
            {
                message.RemoveAt(index);
            }
        }

        public void AddMessage(string message)
        {
            this.message.Add(message);
        }

        public void SetMessage(int index, string message)
        {
            if (index < this.message.Count)
            {
                this.message[index] = message;
            }
        }

        public Texture2D Icon
        {
            set
            {
                icon = value;
            }
        }

        public float BackBufferAlpha
        {
            set
            {
                mBackBufferAlpha = value;
            }
        }

        public float BackgroundAlpha
        {
            set
            {
                mBackgroundAlpha = value;
            }
        }

        public Color MessageColor
        {
            set
            {
                mMessageColor = value;
            }
        }

        public event EventHandler<MessageBoxEventArgs> EntrySelected;
        public event EventHandler<EventArgs> Cancelled;

        public MessageBoxScreen()
        {
            message = new List<string>();
        }

        /// <summary>
        /// Resets the screen for a new showing. The message list becomes the single given line, or
        /// stays empty for null. The minimum size, both alphas and the offset return to their
        /// defaults. Fresh Yes (id 0) and No (id 1) entries are built for the profile manager's
        /// primary player only.
        /// </summary>
        public void EnterScreen(string message)
        {
            this.message.Clear();
            if (message != null)
            {
                this.message.Add(message);
            }

            IsPopup = true;
            IsExiting = false;
            mMinSize = Vector2.Zero;

            TransitionOnTime = TimeSpan.FromSeconds(0.25);
            TransitionOffTime = TimeSpan.FromSeconds(0.25);

            // Create our menu entries 
            ClearMenuEntries();
                
            mPrimaryPlayerIndex = Game1.sInstance.ProfileManager.GetPrimaryPlayerIndex();
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 0, "Yes"));
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 1, "No"));
            MenuEntryList[mPrimaryPlayerIndex].UpdateSelectionScales();

            mBackBufferAlpha = 0.67f;
            mBackgroundAlpha = 1f;

            mMessageOffset = 100;
        }

        /// <summary>
        /// Rebuilds the Yes/No entries for the given player, but keeps the message lines, icon,
        /// alphas, offset and transition settings from the last EnterScreen.
        /// </summary>
        public void ReEnterScreen(int playerIndex)
        {
            // Create our menu entries 
            ClearMenuEntries();
                
            mPrimaryPlayerIndex = playerIndex;
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 0, "Yes"));
            MenuEntryList[mPrimaryPlayerIndex].AddEntry(new MenuEntry(mRenderer.Font, 1, "No"));
            MenuEntryList[mPrimaryPlayerIndex].UpdateSelectionScales();
        }

        /// <summary>
        /// Both events are cleared before exiting, so a handler attached for one showing cannot
        /// fire on a later one.
        /// </summary>
        public override void ExitScreen()
        {
            EntrySelected = null;
            Cancelled = null;
            base.ExitScreen();
        }

        public override void LoadContent()
        {
        }

        public override void HandleInput(List<InputState> input)
        {
            // Cancel is acted on only when Cancelled has a subscriber. Without one, nothing
            // happens here before base.HandleInput runs, and the OnCancel override below is empty.
            if (input[mPrimaryPlayerIndex].MenuCancel && Cancelled != null)
            {
                Cancelled(this, EventArgs.Empty);
                ExitScreen();

            }

            base.HandleInput(input);
        }


        /// <summary>
        /// Raises EntrySelected with the entry's id and the selecting player, then exits, which
        /// also clears the subscribers.
        /// </summary>
        protected override void OnSelectEntry(MenuEntry entry, PlayerIndex index, InputState inputState)
        {
            if (EntrySelected != null)
            {
                EntrySelected(this, new MessageBoxEventArgs(entry.mId, index));
            }

            ExitScreen();
        }

        protected override void OnCancel()
        {
        }

        /// <summary>
        /// Draws in three passes: first the alpha-blended backdrop, message and icon, then the
        /// additive selection effect, then the alpha-blended menu text, which lands over the glow.
        /// The vertical stack is the message, a gap of 0.1 line spacing, the icon with 16 pixels
        /// above and below, and then the menu.
        /// </summary>
        public override void Draw(GameTime gameTime)
        {
            mRenderer.mParams.mAlpha = TransitionAlpha / 255f;
            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);
            mRenderer.FadeBackBufferToBlack((byte)(TransitionAlpha * mBackBufferAlpha));
            Viewport viewport = ScreenManager.GraphicsDevice.Viewport;
            Vector2 size = new Vector2(viewport.Width, viewport.Height);

            Vector2 messageSize = Vector2.Zero;
            float scale = 1.05f;

            for (int messageId = 0; messageId < message.Count; messageId++)
            {
                Vector2 fontSize = mRenderer.Font.MeasureString(message[messageId]) * scale;

                messageSize.X = Math.Max(messageSize.X, fontSize.X);
                messageSize.Y += fontSize.Y;
            }

            messageSize.X = Math.Max(messageSize.X, mMinSize.X);
            Vector2 messageTopleft = (size - messageSize) / 2f;
            

            Vector2 menuSize = MenuEntryList[mPrimaryPlayerIndex].mSize;
            Vector2 menuTopLeft = (size - menuSize) / 2f;
            Vector2 iconSize = Vector2.Zero;
            Vector2 iconBuffer = Vector2.Zero;

            if (icon != null)
            {
                iconSize = new Vector2(icon.Width, icon.Height);
                iconBuffer = new Vector2(16f, 16f);
            }


            // Centres the whole stack, then moves it down by half of mMessageOffset. Take a
            // 720-high viewport, 60 of text, a 100-high menu, line spacing 40 (gap 4), no icon and
            // offset 100: (720 - 60) / 2 - (100 + 4 - 100) / 2 = 328. The menu then spans 392 to
            // 492, so the stack's middle is at 410, which is 50 below the screen centre.
            messageTopleft.Y = messageTopleft.Y - (menuSize.Y + mRenderer.Font.LineSpacing * .1f + iconBuffer.Y + iconSize.Y + iconBuffer.Y - mMessageOffset) / 2f;
            Vector2 iconTopLeft = (size - iconSize) / 2f;
            iconTopLeft.Y = messageTopleft.Y + messageSize.Y + mRenderer.Font.LineSpacing * .1f + iconBuffer.Y;
            menuTopLeft.Y = messageTopleft.Y + messageSize.Y + mRenderer.Font.LineSpacing * .1f + iconBuffer.Y + iconSize.Y + iconBuffer.Y;

            mMessageColor.A = TransitionAlpha;

            // The panel starts at the leftmost of the menu and message left edges, is as wide as
            // the wider of the two and covers the full stack height. It then grows by 16 on every
            // side, and the border sits one pixel outside it.
            Rectangle backgroundRect = new Rectangle((int)Math.Min(menuTopLeft.X, messageTopleft.X), (int)messageTopleft.Y, (int)Math.Max(menuSize.X, messageSize.X), (int)(mRenderer.Font.LineSpacing * .1f + menuSize.Y + messageSize.Y + iconBuffer.Y + iconSize.Y + iconBuffer.Y));
            backgroundRect.X -= 16;
            backgroundRect.Y -= 16;
            backgroundRect.Width += 32;
            backgroundRect.Height += 32;
            Rectangle borderRect = new Rectangle(backgroundRect.X - 1, backgroundRect.Y - 1, backgroundRect.Width + 2, backgroundRect.Height + 2);
            // Panel alpha is 232 scaled by mBackgroundAlpha and by the transition, so it is 232 at
            // full transition with 1.0; the border uses 255 instead.
            mRenderer.DrawRectangle(backgroundRect, new Color(0, 0, 0, (int)(byte)(mBackgroundAlpha * 232 * TransitionAlpha / 255f)));
            mRenderer.DrawBorder(borderRect, 1, new Color(255, 255, 255, (int)(byte)(mBackgroundAlpha * 255 * TransitionAlpha / 255f)));


            // Draw the message box text.
            for (int messageId = 0; messageId < message.Count;messageId++)
            {
                Vector2 fontSize = mRenderer.Font.MeasureString(message[messageId]) * scale;
                // Each line is centred within the widest line and raised by a fifth of the line
                // spacing (integer division). The loop advances messageTopleft.Y, so after it that
                // variable no longer holds the top of the message.
                Vector2 offset = new Vector2((messageSize.X - fontSize.X)/2f, -mRenderer.Font.LineSpacing / 5);
                mRenderer.DrawShadowString(message[messageId], messageTopleft + offset, mMessageColor, scale, Vector2.Zero);

                messageTopleft.Y += fontSize.Y;
            }

            if (icon != null)
            {
                mRenderer.DrawFixed(icon, iconTopLeft, Color.White, 1);
            }

            mRenderer.EndDraw(gameTime, false, false);

            Vector2 center = menuTopLeft + menuSize / 2f;

            center.Y += mRenderer.Font.LineSpacing / 5;
            // The menu's centre is nudged down by the same fifth of line spacing and passed
            // through TransitionPoint before each menu list is positioned around it.
            TransitionPoint(ref center);

            mRenderer.BeginDraw(BlendState.Additive, SpriteSortMode.Texture, false);

            bool updatedParticleManager = false;

            foreach (MenuEntries menuEntries in MenuEntryList)
            {
                menuEntries.UpdatePosFromCenter(center);

                // Only the first menu list whose selection effect reports true updates the
                // particle manager and draws its selected entry's glow; later lists skip this step
                // for the frame.
                if (!updatedParticleManager && menuEntries.UpdateSelectionEffect(gameTime, ref mEffectRenderStart, ref mEffectRenderEnd))
                {
                    updatedParticleManager = true;
                    UpdateParticleManager(gameTime);

                    if (menuEntries.SelectedEntry != null)
                    {
                        menuEntries.SelectedEntry.DrawSelection(mRenderer, mEffectRenderStart, mEffectRenderEnd);
                    }
                }
            }

            mRenderer.EndDraw(gameTime, true, false);
            // Draw the menu text

            mRenderer.BeginDraw(BlendState.AlphaBlend, SpriteSortMode.Deferred, true);

            for (int index = 0; index < MenuEntryList.Count; index++)
            {
                MenuEntries menu = MenuEntryList[index];
                menu.Draw(gameTime, IsActive);
            }

            mRenderer.EndDraw(gameTime, false, false);
        }
    }
}
