using System;
using Jalromex.Core;
using Jalromex.Maths;

namespace Proteus.World;

/// <summary>
/// Samples terrain height at points around a critter and returns a steering vector away from
/// positions at or below height 0.
/// </summary>
public class TerrainProbes
{
    private Critter mOwner;

    private Vector2f[] mOffsets;

    private bool mCurrentPosGood;

    private float mBadProbes;

    private Vector2f mLastGoodPos;

    public bool CurrentPosGood => mCurrentPosGood;

    public float BadProbes => mBadProbes;

    public TerrainProbes(Critter owner, int numProbes)
    {
        mCurrentPosGood = true;
        mOwner = owner;
        mOffsets = new Vector2f[numProbes];
        for (int i = 0; i < numProbes; i++)
        {
            // Each offset is a unit direction at an equal angle step, scaled by the radius passed
            // in to Test.
            mOffsets[i] = new Vector2f(Utils.TWOPI / numProbes * i);
        }
    }

    public Vector2f Test(float radius)
    {
        int badCount = 0;
        Vector2f ownerPos = mOwner.Position.XY;
        Vector2f steer = default(Vector2f);
        for (int i = 0; i < mOffsets.Length; i++)
        {
            Vector2f probePos = ownerPos + mOffsets[i] * radius;
            if (IsPositionBad(probePos))
            {
                steer -= mOffsets[i];
                badCount++;
            }
        }
        // This is the fraction of probes that failed, in 0 to 1.
        mBadProbes = (float)badCount / (float)mOffsets.Length;
        if (!steer.IsZero())
        {
            // Skip normalizing a zero steer, which happens when no probes failed or the failures
            // cancel out.
            steer.Normalize();
        }
        mCurrentPosGood = !IsPositionBad(ownerPos);
        if (mCurrentPosGood)
        {
            mLastGoodPos = ownerPos;
        }
        else
        {
            // When the owner itself is on bad ground, this pull back toward the last good spot is
            // added without normalizing, so it grows with the distance.
            Vector2f toLastGoodPos = mLastGoodPos - ownerPos;
            steer += toLastGoodPos;
        }
        return steer;
    }

    private bool IsPositionBad(Vector2f probePos)
    {
        return mOwner.World.GetTerrainHeight(probePos.X, probePos.Y) <= 0f;
    }
}
