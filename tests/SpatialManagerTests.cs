using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Xunit;

namespace GameProject1.Tests
{
    public class SpatialManagerTests
    {
        // World registers every actor in the grid, then asks it for the objects near each one to test collisions.
        [Fact]
        public void NearbyFindsObjectsInTheSameCellsOnly()
        {
            SpatialManager grid = new SpatialManager();
            grid.Setup(1024, 1024, 128, 8);
            GameObject near = new GameObject();
            near.Position = new Vector2(10, 10);
            GameObject far = new GameObject();
            far.Position = new Vector2(400, -300);
            grid.RegisterObject(near);
            grid.RegisterObject(far);

            Dictionary<GameObject, int> found = new Dictionary<GameObject, int>();
            Vector2 pos = new Vector2(0, 0);
            // A radius of 16 around the origin reaches only the cells near it, so the object at
            // (400, -300) must not show up.
            grid.GetNearby(ref pos, 16, ref found);

            Assert.True(found.ContainsKey(near));
            Assert.False(found.ContainsKey(far));
        }

        // The grid wraps: an object at the right edge is near a query at the left edge.
        [Fact]
        public void NearbyWrapsAroundTheEdges()
        {
            SpatialManager grid = new SpatialManager();
            grid.Setup(1024, 1024, 128, 8);
            GameObject edge = new GameObject();
            edge.Position = new Vector2(500, 0);
            grid.RegisterObject(edge, 4);

            Dictionary<GameObject, int> found = new Dictionary<GameObject, int>();
            // 500 and -510 are 1010 apart directly but only 14 apart across the edge of a
            // 1024-wide scene.
            Vector2 pos = new Vector2(-510, 0);
            grid.GetNearby(ref pos, 8, ref found);

            Assert.True(found.ContainsKey(edge));
        }

        // Issue 12: a scene wider than it is high wraps its columns by the column count and its rows by the row count,
        // for objects, particles and queries alike.
        [Fact]
        public void NearbyWrapsAroundTheEdgesOfAWideScene()
        {
            SpatialManager grid = new SpatialManager();
            grid.Setup(2048, 1024, 128, 8);
            GameObject right = new GameObject();
            right.Position = new Vector2(1020, 0);
            // 1020 and -1020 are 14 apart across the edge of a 2048-wide scene. Wrapping columns
            // by the row count instead would miss this.
            grid.RegisterObject(right, 4);
            GameObject bottom = new GameObject();
            bottom.Position = new Vector2(0, 512);
            // y 512 sits on the bottom edge of a 1024-high scene, so its row wraps by the row
            // count to lie next to a query at 508.
            grid.RegisterParticle(bottom);

            Dictionary<GameObject, int> found = new Dictionary<GameObject, int>();
            Vector2 pos = new Vector2(-1020, 0);
            grid.GetNearby(ref pos, 8, ref found);
            Assert.True(found.ContainsKey(right));

            // The dictionary is reused, so it is cleared to keep the first query's finds from
            // passing the second check.
            found.Clear();
            pos = new Vector2(0, 508);
            grid.GetNearby(ref pos, 8, ref found);
            Assert.True(found.ContainsKey(bottom));
        }
    }
}
