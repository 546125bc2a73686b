/*
 * Uniform-grid spatial hash over a scene whose origin sits at its middle, with edges that wrap
 * around. Setup sizes the grid; RegisterObject adds an object to every cell its bounding square
 * touches, and RegisterParticle adds one to the single cell under its integer position. GetNearby
 * gathers everything in the cells a query square touches into a dictionary used as a set. Buckets
 * keep their contents until ClearBuckets or Setup runs, so registering an object again without
 * clearing adds it again.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;




namespace GameProject1
{
    class SpatialManager
    {
        int mCols; //x
        int mRows; //y
        int mSceneWidth; //x
        int mSceneHeight; //y
        int mCellSize;
        int mCenterX;
        int mCenterY;
        Vector2 mCenter = Vector2.Zero;
        /// <summary>
        /// Row-major cells: the bucket for column c and row r is at c + r * mCols.
        /// </summary>
        List<List<GameObject>> mBuckets;
        /// <summary>
        /// Columns and rows use integer division, so a 1000-wide scene with 64-pixel cells gets 15
        /// columns and the last 40 pixels map past them; bucket lists are reused and cleared when
        /// the cell count is unchanged, otherwise rebuilt with bucketSize as each list's initial
        /// capacity.
        /// </summary>
        public void Setup(int scenewidth,int sceneheight,int cellsize,int bucketSize)
        {
            mCols = scenewidth / cellsize;
            mRows = sceneheight / cellsize;
            if (mBuckets == null || mBuckets.Count != mCols*mRows)
            {
                mBuckets = new List<List<GameObject>>(mCols*mRows);
                for (int r = 0; r < mCols*mRows; r++)
                {
                    mBuckets.Add(new List<GameObject>(bucketSize));
                }
            }
            else
            {
                ClearBuckets();
            }
            mSceneWidth = scenewidth;
            mSceneHeight = sceneheight;
            mCellSize = cellsize;

            // World positions are shifted by half the scene size, so position (0,0) in a 1000 by
            // 1000 scene maps to grid point (500,500).
            mCenter = new Vector2(mSceneWidth / 2f,mSceneHeight / 2f );
            mCenterX = (int)mCenter.X;
            mCenterY = (int)mCenter.Y;
        }
        internal void ClearBuckets()
        {
            for (int i = 0; i < mBuckets.Count; i++)
            {
                mBuckets[i].Clear();
            }
        }
        internal void RegisterObject(GameObject obj)
        {
            RegisterObject(obj, obj.mRadius);
        }
        /// <summary>
        /// Float versions floor, so -10 with 64-pixel cells gives -1, which the callers wrap to the
        /// last row or column.
        /// </summary>
        private int CalculateRow(float posY)
        {
            return (int) Math.Floor(posY/mCellSize);
        }
        private int CalculateCol(float posX)
        {
            return (int) Math.Floor(posX/mCellSize);
        }
        /// <summary>
        /// Integer versions truncate toward zero, so -10 / 64 gives 0 rather than -1.
        /// </summary>
        private int CalculateRow(int posY)
        {
            return posY/mCellSize;
        }
        private int CalculateCol(int posX)
        {
            return posX/mCellSize;
        }
        /// <summary>
        /// Covers the square of side 2 * radius around the object; with center (500,500), 64-pixel
        /// cells, position (0,0) and radius 40, x and y run 460 to 540, giving columns and rows 7
        /// to 8 and four buckets.
        /// </summary>
        internal void RegisterObject(GameObject obj, float radius)
        {
            Vector2 topLeft = new Vector2(obj.mPosition.X + mCenter.X - radius, obj.mPosition.Y + mCenter.Y - radius);
            Vector2 bottomRight = new Vector2(obj.mPosition.X + mCenter.X + radius, obj.mPosition.Y + mCenter.Y + radius);

            int left = CalculateCol(topLeft.X);
            int right = CalculateCol(bottomRight.X);
            int top = CalculateRow(topLeft.Y);
            int bottom = CalculateRow(bottomRight.Y);

            for (int i = top; i <= bottom; ++i)
            {
                int li = i;
                // Indices just past an edge are shifted by one grid length, so an object
                // overlapping an edge also lands in cells on the opposite side.
                if (li < 0)
                    li += mRows;
                else if (li >= mRows)
                    li -= mRows;
                int rowOffset = li * mCols;
                for (int j = left; j <= right;++j)
                {
                    int lj = j;
                    if (lj < 0)
                        lj += mCols;
                    else if (lj >= mCols)
                        lj -= mCols;
                    mBuckets[lj + rowOffset].Add(obj);
                }
            }
        }

        /// <summary>
        /// Places the object in one cell only, using integer position and integer division, without
        /// a radius.
        /// </summary>
        internal void RegisterParticle(GameObject obj)
        {
            int j = (obj.mPositionInt.X + mCenterX) / mCellSize;
            int i = (obj.mPositionInt.Y + mCenterY) / mCellSize;
            if (i >= mRows)
                i -= mRows;
            else if (i < 0)
                i += mRows;
            if (j >= mCols)
                j -= mCols;
            else if (j < 0)
                j += mCols;
            mBuckets[j + (i * mCols)].Add(obj);
        }

        /// <summary>
        /// Uses the object's own position and radius; if the object is registered, it appears in
        /// its own result.
        /// </summary>
        public void GetNearby(GameObject obj, ref Dictionary<GameObject, int> nearbyObjects)
        {
            GetNearby(ref obj.mPosition, obj.mRadius, ref nearbyObjects);
        }
        /// <summary>
        /// Walks the same cells RegisterObject would for this square and adds each bucket member
        /// once; the caller must clear the dictionary between queries, and the int values are
        /// always 0.
        /// </summary>
        public void GetNearby(ref Vector2 pos, float radius, ref Dictionary<GameObject, int> nearbyObjects)
        {
            Vector2 topLeft = new Vector2(pos.X + mCenter.X - radius, pos.Y + mCenter.Y - radius);
            Vector2 bottomRight = new Vector2(pos.X + mCenter.X + radius, pos.Y + mCenter.Y + radius);

            int left = CalculateCol(topLeft.X);
            int right = CalculateCol(bottomRight.X);
            int top = CalculateRow(topLeft.Y);
            int bottom = CalculateRow(bottomRight.Y);
            
            for (int i = top; i <= bottom; ++i)
            {
                int li = i;
                if (li < 0)
                    li += mRows;
                else if (li >= mRows)
                    li -= mRows;
                int rowOffset = li * mCols;
                for (int j = left; j <= right;++j)
                {
                    int lj = j;
                    if (lj < 0)
                        lj += mCols;
                    else if (lj >= mCols)
                        lj -= mCols;
                    int offset = lj + rowOffset;
                    foreach (var val in mBuckets[offset])
                    {
                        if (!nearbyObjects.ContainsKey(val))
                            nearbyObjects.Add(val, 0);
                    }
                }
            }
        }
    }
}
