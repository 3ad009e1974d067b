/*
 * Keeps a fixed pool of falling leaf or blossom particles around the camera and draws them as
 * upright billboards. Init sets the area centre and fills the pool. Each Update rebuilds the list
 * of nearby trees that shed in the current season and recentres the area on the camera. It then
 * drops each particle and drifts it with the wind until it lands on terrain, and respawns expired
 * or out-of-area particles at a random tree's canopy. Render queues one coloured quad per particle
 * through the shared Batcher and flushes once; both Update and Render do nothing while Enabled is
 * false.
 */
using System;
using System.Collections.Generic;
using Jalromex;
using Jalromex.Animationery;
using Jalromex.Core;
using Jalromex.Drawing;
using Jalromex.Maths;

namespace Proteus.World;

public class FallingLeaves
{
    /// <summary>
    /// Pool size, and also the source of the tree-pick bound in FindValidTree (700 / 5 = 140).
    /// </summary>
    private static int mNumClouds = 700;

    /// <summary>
    /// Full life given to a particle spawned from a tree; particles with no tree get at most a
    /// quarter of it.
    /// </summary>
    private static float mParticleLifetime = 19.5f;

    private GameWorld mWorld;

    private Vector3f mCurrentBillboardCloudAreaCentre;

    private Vector3f mLastBillboardCloudAreaCentre;

    private bool mEnabled;

    /// <summary>
    /// Half-width of the square area around the centre, used by UpdateTreeList and
    /// CheckAndReposition.
    /// </summary>
    private float mBillboardCloudAreaRadius = 15f;

    private List<Particle> mClouds = new List<Particle>();

    private List<Tree> validTrees = new List<Tree>();

    private Animation mBlossomAnim;

    private Animation mLeafAnim;

    /// <summary>
    /// Scratch arrays shared by every DrawQuad call and refilled for each quad before it is handed
    /// to the Batcher.
    /// </summary>
    private static Vector3f[] verts = new Vector3f[4];

    private static Vector2f[] texcoords = new Vector2f[4];

    private static ColorF[] colors = new ColorF[4];

    public GameWorld World => mWorld;

    public bool Enabled
    {
        get
        {
            return mEnabled;
        }
        set
        {
            mEnabled = value;
        }
    }

    public FallingLeaves(GameWorld world)
    {
        mWorld = world;
        mLeafAnim = Animation.FromInitData(new AnimInitData("blank", new System.Drawing.Size(5, 2), 0, 0, 1, false));
        mBlossomAnim = Animation.FromInitData(new AnimInitData("blank", new System.Drawing.Size(4, 4), 0, 0, 1, false));
    }

    public void Init(Vector3f camPos)
    {
        // Both centres start at the camera, so the first Update sees no jump between last and
        // current.
        mLastBillboardCloudAreaCentre = (mCurrentBillboardCloudAreaCentre = camPos);
        InitObjects();
    }

    public void InitObjects()
    {
        InitClouds();
    }

    public void Update(Vector3f camPos, float time)
    {
        if (!Enabled)
        {
            return;
        }
        // The tree list is built before the centre moves, so it uses the previous frame's camera
        // position.
        UpdateTreeList();
        mLastBillboardCloudAreaCentre = mCurrentBillboardCloudAreaCentre;
        mCurrentBillboardCloudAreaCentre = camPos;
        UpdateClouds(time);
    }

    public void Render()
    {
        // Forcing bare trees only hides the particles; Update still moves and respawns them.
        if (!Enabled || World.ForceTreesToAppearBare)
        {
            return;
        }
        bool isSpring = mWorld.CurrentSeason == Seasons.Spring;
        for (int i = 0; i < mClouds.Count; i++)
        {
            Vector3f pos = mClouds[i].mPos;
            Vector3f camDir = World.TxRenderer.Camera.Target - World.TxRenderer.Camera.Position;
            Vector3f toCamera = World.TxRenderer.Camera.Position - pos;
            // A null colour marks a particle parked with no tree, so it is not drawn.
            if (mClouds[i].colour != null)
            {
                ColorF color = mWorld.ClutManager.GetColor(mClouds[i].colour);
                if (isSpring)
                {
                    DrawBillboard(pos, color, mBlossomAnim, true, false, camDir, toCamera.LengthSquared);
                }
                else
                {
                    DrawBillboard(pos, color, mLeafAnim, true, false, camDir, toCamera.LengthSquared);
                }
            }
        }
        // Every quad in the loop is queued first and then sent in one flush.
        Batcher.Instance.Flush();
    }

    private bool WithinDrawRadius(Vector3f pos)
    {
        // Compares squared horizontal distance from the player, so no square root is needed; a
        // radius of 15 gives a threshold of 225.
        if ((pos - mWorld.Player.Position).XY.LengthSquared < mBillboardCloudAreaRadius * mBillboardCloudAreaRadius)
        {
            return true;
        }
        return false;
    }

    private void InitClouds()
    {
        // A new list replaces the old one, so calling this again discards every existing particle.
        mClouds = new List<Particle>();
        for (int i = 0; i < mNumClouds; i++)
        {
            NewCloud();
        }
    }

    private Tree FindValidTree()
    {
        // A tree is returned only when the draw falls below the tree count, so the chance grows
        // with the number of valid trees. With the bound of 140, fourteen trees give about one in
        // ten respawns a tree, and 140 or more trees give every respawn one.
        if (World.RNG.Next(mNumClouds / 5) < validTrees.Count)
        {
            return World.RNG.PickFromList(validTrees, false);
        }
        return null;
    }

    private void UpdateTreeList()
    {
        validTrees.Clear();
        // Clamps the square of tiles around the centre to the world grid, 0 to WorldSize - 1 on
        // each axis.
        int minX = Math.Max(0, (int)(mCurrentBillboardCloudAreaCentre.X - mBillboardCloudAreaRadius));
        int maxX = Math.Min(World.WorldSize - 1, (int)(mCurrentBillboardCloudAreaCentre.X + mBillboardCloudAreaRadius));
        int minY = Math.Max(0, (int)(mCurrentBillboardCloudAreaCentre.Y - mBillboardCloudAreaRadius));
        int maxY = Math.Min(World.WorldSize - 1, (int)(mCurrentBillboardCloudAreaCentre.Y + mBillboardCloudAreaRadius));
        for (int i = minX; i <= maxX; i++)
        {
            for (int j = minY; j <= maxY; j++)
            {
                MapTile tile = World.GetTile(i, j);
                // Tiles without a tree name are skipped before the type check on the major object.
                if (tile == null || tile.TreeName == null)
                {
                    continue;
                }
                WorldObject majorObject = tile.MajorObject;
                if (majorObject is Tree tree)
                {
                    // Only autumn leaf-shedders and spring blossom-shedders qualify; in other
                    // seasons the list stays empty, so every respawn parks the particle.
                    if ((mWorld.CurrentSeason == Seasons.Autumn && tree.ShedsLeaves) || (mWorld.CurrentSeason == Seasons.Spring && tree.ShedsBlossom))
                    {
                        validTrees.Add(tree);
                    }
                }
            }
        }
    }

    private void NewCloud()
    {
        Particle particle = new Particle(World.RNG.RandomFloat() * mParticleLifetime, Vector3f.Zero);
        // Fall speed is chosen once here per season and kept across respawns; blossom falls at
        // 0.12–0.14, leaves at 0.2–0.4.
        if (mWorld.CurrentSeason == Seasons.Spring)
        {
            particle.FallSpeed = mWorld.RNG.RandomInRange(0.12f, 0.14f);
        }
        else
        {
            particle.FallSpeed = mWorld.RNG.RandomInRange(0.2f, 0.4f);
        }
        RespawnLeaf(particle);
        mClouds.Add(particle);
    }

    private void UpdateClouds(float time)
    {
        for (int i = 0; i < mClouds.Count; i++)
        {
            Particle particle = mClouds[i];
            if (!particle.landed)
            {
                particle.ChangePosition(0f, 0f, -particle.FallSpeed * time);
                float terrainHeight = World.GetTerrainHeight(particle.mPos.X, particle.mPos.Y);
                // On reaching the ground the particle is clamped to terrain height and marked
                // landed, so this branch runs once per fall.
                if (particle.mPos.Z < terrainHeight)
                {
                    particle.mPos.Z = terrainHeight;
                    // The landing cue's volume is attenuated by the particle's distance to the
                    // player.
                    mWorld.AudioManager.Cue("blossom_land", mWorld.Player.GetAttenuatedVolume(particle.mPos, 1f, false));
                    particle.landed = true;
                    particle.ShortenLife(0.25f);
                }
                else
                {
                    // Wind drift applies only while the particle is still airborne, scaled to
                    // 0.253 of the cloud layer's wind speed.
                    particle.ChangePosition(mWorld.CloudLayer.WindDir * (mWorld.CloudLayer.WindSpeed * 0.253f * time));
                }
            }
            particle.Tick(time);
            // Particles that Tick leaves unspawned get a fresh spawn; live ones are only kept
            // inside the area.
            if (particle.Spawned)
            {
                CheckAndReposition(particle);
            }
            else
            {
                RespawnLeaf(particle);
            }
        }
    }

    /// <summary>
    /// X and Y are checked separately, so a particle past both edges, such as offset (16, -20) with
    /// radius 15, respawns twice. Both checks use the offset taken before any respawn.
    /// </summary>
    private void CheckAndReposition(Particle obj)
    {
        Vector3f pos = obj.mPos;
        Vector3f offsetFromCentre = pos - mCurrentBillboardCloudAreaCentre;
        if (offsetFromCentre.X > mBillboardCloudAreaRadius)
        {
            RespawnLeaf(obj, midfall: true);
        }
        else if (offsetFromCentre.X < -mBillboardCloudAreaRadius)
        {
            RespawnLeaf(obj, midfall: true);
        }
        if (offsetFromCentre.Y > mBillboardCloudAreaRadius)
        {
            RespawnLeaf(obj, midfall: true);
        }
        else if (offsetFromCentre.Y < -mBillboardCloudAreaRadius)
        {
            RespawnLeaf(obj, midfall: true);
        }
    }

    private void RespawnLeaf(Particle obj, bool midfall = false)
    {
        // A new tree is drawn on every respawn, so a particle can move between trees or be parked.
        obj.tree = FindValidTree();
        float remainingLife;
        Vector3f pos;
        if (obj.tree != null)
        {
            float canopyDropHeight = obj.tree.CanopyShelterHeight * 0.75f;
            // Picks a random angle in [0, 2π) and scales its direction to within 0.75 of the
            // canopy radius around the tree.
            pos = new Vector3f((float)(World.RNG.NextDouble() * Math.PI * 2.0));
            pos *= World.RNG.RandomFloat() * obj.tree.CanopyRadius * 0.75f;
            pos += obj.tree.Position;
            // A particle respawned mid-fall starts at a random height below the drop point, while
            // a fresh one starts at the drop point.
            if (midfall)
            {
                pos.Z += World.RNG.RandomInRange(0f, canopyDropHeight);
            }
            else
            {
                pos.Z += canopyDropHeight;
            }
            obj.colour = obj.tree.FoliageColourName;
            obj.landed = false;
            remainingLife = mParticleLifetime;
        }
        else
        {
            // With no tree the particle is hidden, kept from falling and parked 100 units below
            // the centre. Its short life, at most 19.5 × 0.25 = 4.875, makes it retry soon.
            obj.colour = null;
            obj.landed = true;
            pos = new Vector3f(mCurrentBillboardCloudAreaCentre.X, mCurrentBillboardCloudAreaCentre.Y, -100f);
            remainingLife = mWorld.RNG.RandomFloat() * 0.25f * mParticleLifetime;
        }
        obj.Respawn(remainingLife, pos);
    }

    protected void DrawBillboard(Vector3f pos, ColorF color, Animation currentAnimation, bool drawBBVertical, bool flipHorizontal, Vector3f camDir, float toCameraDist)
    {
        if (drawBBVertical)
        {
            // Flattening the view direction keeps the billboard upright whatever the camera's
            // pitch.
            camDir.Z = 0f;
        }
        camDir.Normalize();
        // Right is perpendicular to both the view direction and world up.
        Vector3f right = camDir.CrossProduct(Vector3f.UnitZ);
        right.Normalize();
        Vector3f up;
        if (drawBBVertical)
        {
            up = Vector3f.UnitZ;
        }
        else
        {
            up = right.CrossProduct(camDir);
        }
        if (flipHorizontal)
        {
            right *= -1f;
        }
        DrawQuad(pos, right, up, color, currentAnimation);
    }

    protected void DrawQuad(Vector3f pos, Vector3f right, Vector3f up, ColorF color, Animation currentAnimation)
    {
        // Quad size comes from the frame's source rectangle at 0.01 units per pixel, so a
        // 20-pixel-wide frame gives a quad 0.2 wide.
        currentAnimation.DrawPrepare(0, 0, currentAnimation.CurrentFrame, 1f, false, out var sourceRect, out var texRect);
        float quadWidth = (float)sourceRect.Width * 0.01f;
        float quadHeight = (float)sourceRect.Height * 0.01f;
        float left = texRect.Left;
        float texRight = texRect.Right;
        float top = texRect.Top;
        float bottom = texRect.Bottom;
        // The quad hangs from pos upward: pos is the middle of the bottom edge, and the top is
        // quadHeight higher.
        verts[0] = pos - right * (quadWidth / 2f);
        verts[1] = pos + right * (quadWidth / 2f);
        verts[0] += up * quadHeight;
        verts[1] += up * quadHeight;
        // Vertices run top-left, top-right, bottom-right, bottom-left to match the texture
        // coordinates below.
        verts[2] = verts[1];
        verts[2] -= up * quadHeight;
        verts[3] = verts[0];
        verts[3] -= up * quadHeight;
        texcoords[0].X = left;
        texcoords[0].Y = top;
        texcoords[1].X = texRight;
        texcoords[1].Y = top;
        texcoords[2].X = texRight;
        texcoords[2].Y = bottom;
        texcoords[3].X = left;
        texcoords[3].Y = bottom;
        colors[0] = color;
        colors[1] = color;
        colors[2] = color;
        colors[3] = color;
        // The quad is only queued under its texture's crc; Render's Flush draws it.
        Batcher.Instance.Draw(currentAnimation.TextureHandle.crc, verts, texcoords, colors);
    }

    internal void OnPlayerTeleport()
    {
        // Rebuilds the pool without moving the area centre; the next Update recentres it on the
        // camera.
        InitObjects();
    }
}
