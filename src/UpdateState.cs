using Microsoft.Xna.Framework;

namespace GameProject1
{
    /// <summary>
    /// What a TaskFunction of the world or the game updates with: the frame's time, the world,
    /// and for work split in parts, this part's first index and the number of parts.
    /// </summary>
    public class UpdateState
    {
        public GameTime gameTime;
        public World world;
        public int start;
        public int divisor;
    }
}
