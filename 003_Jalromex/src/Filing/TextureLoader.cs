using System;
using System.Collections.Generic;
using SdlDotNet.Graphics;
using Jalromex.Core;
using Jalromex.Drawing;

namespace Jalromex.Filing
{
    /// <summary>
    /// Called by TextureLoader.Load with the surface of a texture it has just loaded.
    /// </summary>
    public delegate void OnLoadTextureCallback(Surface surface);

    /// <summary>
    /// A handle to a texture object loaded by TextureLoader.
    /// </summary>
    public struct TextureHandle
    {
        /// <summary>
        /// Equality uses only crc, so two handles with different filenames but the same crc are
        /// equal.
        /// </summary>
        public static bool operator ==(TextureHandle a, TextureHandle b)
        {
            lock (thisLock)
            {
                return (a.crc == b.crc);
            }
        }

        public static bool operator !=(TextureHandle a, TextureHandle b)
        {
            lock (thisLock)
            {
                return (!(a.crc == b.crc));
            }
        }

        /// <summary>
        /// Hashing on crc matches the == operator, so dictionary lookups by handle depend only on
        /// crc.
        /// </summary>
        public override int GetHashCode()
        {
            lock (thisLock)
            {
                return (int)crc;
            }
        }

        /// <summary>
        /// Equals uses default struct comparison, which also compares filename, so it can disagree
        /// with ==; Dictionary uses this, so a handle built with different filename casing misses.
        /// </summary>
        public override bool Equals(object obj)
        {
            lock (thisLock)
            {
                return base.Equals(obj);
            }
        }

        /// <summary>
        /// Creates a handle for a texture loaded from disk. 
        /// </summary>
        public TextureHandle(string name)
        {
            lock (thisLock)
            {
                filename = Jalromex.Core.Game.Instance.ModLookup.fixPath(name);
                // This constructor resolves and hashes the name the same way Load does, so both
                // give the same handle for the same file.
                crc = Jalromex.Core.CRC.GetCrc32(filename.ToLower());
            }
        }

        /// <summary>
        /// Unloads the resources used by this texture handle.
        /// </summary>
        public void Unload()
        {
            // The handle is a struct, so clearing it here resets only this copy; other copies keep
            // their crc.
            TextureLoader.Instance.Unload(this);

            crc = 0;
            filename = null;
        }

        /// <summary>
        /// Checks to see if this handle is currently in use by a
        /// texture. Returns true if it is, false if it's ready to
        /// be used with a Load command.
        /// </summary>
        /// <returns></returns>
        public bool IsNull()
        {
            // A crc of zero marks a handle as unused.
            return crc == 0;
        }

        private static object thisLock = new object();

        /// <summary>
        /// A checksum of the name of the texture. This should
        /// be unique enough to avoid naming conflicts, but it's
        /// just for safety.
        /// </summary>
        public long crc;

        /// <summary>
        /// The name given to Texture Loader to load the texture
        /// </summary>
        public string filename;
    };

    /// <summary>
    /// This class is used to load textures from disk/PAK and otherwise. Texture loader permits the
    /// system to work with MULTIPLE textures.
    /// OpenGL typically assumes that only ONE texture exists, which is problematic as only one texture
    /// can be drawn at a time. Whithin the system, a TextureHandle object is a handle to a Surface object.
    /// Once we have the height/width of a Surface, we can make calls to OpenGL functions to create 
    /// and use Textures to draw sprites.
    /// </summary>
    public class TextureLoader
    {
        /// <summary>
        /// A quick way to map a TextureHandle to a Surface object.
        /// </summary>
        Dictionary<TextureHandle, Surface> mSurfaces = new Dictionary<TextureHandle, Surface>();
        /// <summary>
        /// Sprites are keyed by the same handles as surfaces; Add stores only a surface, so not
        /// every surface has a sprite.
        /// </summary>
        Dictionary<TextureHandle, GLSprite> mSprites = new Dictionary<TextureHandle, GLSprite>();

        private TextureLoader()
        {
        }

        /// <summary>
        /// Retreives a static instance of TextureLoader, which is used to get
        /// interface to the textures loaded into the system. As this is a singleton
        /// object, we should only bother much with Instance.
        /// </summary>
        public static TextureLoader Instance
        {
            get
            {
                // Creation sits under a lock so only one instance is made when first reached from
                // several threads.
                lock (thisLock)
                {
                    if (mInstance == null)
                    {
                        mInstance = new TextureLoader();
                    }
                    return mInstance;
                }
            }
        }

        /// <summary>
        /// Grabs a TextureHandle from the provided crc.
        /// Handles effectively map to a Surface object, as such,
        /// this method allows us to get a handle to a surface through
        /// a different name.
        /// </summary>
        /// <param name="crc">The crc code we're looking for.</param>
        /// <param name="H">A surface handle to associate with this crc code.</param>
        /// <returns></returns>
        public bool GetHandle(long crc, ref TextureHandle H)
        {
            lock (thisLock)
            {
                // A linear search over all loaded handles; the first with a matching crc is
                // returned.
                foreach (TextureHandle k in mSurfaces.Keys)
                {
                    if (k.crc == crc)
                    {
                        H = k;
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Retreives a previously allocated surface from
        /// crc. This is a useful method if we need to find the
        /// name of a file associated with a surface, as the
        /// actual data structure defining the surface has no
        /// hook to find out about this information.
        /// </summary>
        public Surface GetTexture(long crc)
        {
            lock (thisLock)
            {
                foreach (TextureHandle k in mSurfaces.Keys)
                {
                    if (k.crc == crc)
                    {
                        return mSurfaces[k];
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Retreives a surface object from a given texture handle.
        /// </summary>
        public Surface GetTexture(TextureHandle handle)
        {
            lock (thisLock)
            {
                try
                {
                    return mSurfaces[handle];
                }
                catch (KeyNotFoundException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Retreives a gl sprite object from a given texture handle.
        /// </summary>
        public GLSprite GetSprite(TextureHandle handle)
        {
            lock (thisLock)
            {
                try
                {
                    return mSprites[handle];
                }
                catch (KeyNotFoundException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Overload of Load(string,callback) that simply does not
        /// specify a callback function.
        /// </summary>
        public TextureHandle Load(string filename)
        {
            lock (thisLock)
            {
                // The lock is taken again inside Load; C# locks are re-entrant on one thread, so
                // this does not deadlock.
                return Load(filename, null);
            }
        }

        /// <summary>
        /// Loads a texture from disk, or retrieves a previously loaded texture
        /// from the same location. Specifying the same file twice causes no
        /// undue strain on resources.
        /// 
        /// A callback to configure certain options of the texture can be provided,
        /// and it will be passed the surface handle of the texture.
        /// </summary>
        public TextureHandle Load(string filename, OnLoadTextureCallback callback)
        {
            lock (thisLock)
            {
                // The path is resolved through the mod lookup before hashing, so the same logical
                // name can map to a different file.
                filename = Jalromex.Core.Game.Instance.ModLookup.fixPath(filename);

                // The crc is taken from the lower-cased path so differing case maps to one crc,
                // though filename keeps the resolved case.
                string lowerFilename = filename.ToLower();
                TextureHandle handle = new TextureHandle();
                handle.crc = Jalromex.Core.CRC.GetCrc32(lowerFilename);
                handle.filename = filename;

                // A texture already loaded is not reloaded and the callback is not run again.
                if (!mSurfaces.ContainsKey(handle))
                {
                    Surface surface = new Surface(filename);
                    mSurfaces.Add(handle, surface);
                    GLSprite spr = new GLSprite(surface);
                    mSprites.Add(handle, spr);

                    if (callback != null)
                    {
                        // The callback runs inside the lock, so it must not wait on another thread
                        // that needs this loader.
                        callback(surface);
                    }
                }
                return handle;
            }
        }

        /// <summary>
        /// Adds a copy of the "surface" provided to this TextureLoader with
        /// the specified handle. This allows the programmer to use textures
        /// in a non-standard manner, such as saving a screenshot of the framebuffer
        /// to this object.
        /// </summary>
        public void Add(TextureHandle handle, Surface surface)
        {
            lock (thisLock)
            {
                // An existing entry wins; a second Add with the same handle is ignored and the new
                // surface is not stored.
                if (!mSurfaces.ContainsKey(handle))
                {
                    mSurfaces.Add(handle, surface);
                }
            }
        }

        /// <summary>
        /// Disposes and removes the surface and the sprite held for the handle.
        /// </summary>
        public void Unload(TextureHandle handle)
        {
            lock (thisLock)
            {
                if (mSurfaces.ContainsKey(handle))
                {
                    // The surface is disposed before removal, so anyone still holding it from
                    // GetTexture holds a disposed surface.
                    mSurfaces[handle].Dispose();
                    mSurfaces.Remove(handle);
                }
                if (mSprites.ContainsKey(handle))
                {
                    mSprites.Remove(handle);
                }
            }
        }

        private static object thisLock = new object();
        static TextureLoader mInstance = null;

        /// <summary>
        /// Makes an empty TextureHandle from the given surface. This can be used
        /// to create a new texture, such as one rendered to by a framebuffer
        /// (see Jalromex.Drawing.Framebuffer)
        /// </summary>
        public TextureHandle MakeTextureHandleForSurface(string name, Surface surface)
        {
            lock (thisLock)
            {
                TextureHandle handle = new TextureHandle();
                handle.filename = name;
                // This crc is from the name as given, not lower-cased, unlike Load.
                handle.crc = CRC.GetCrc32(handle.filename);
                // If the handle already existed, Add keeps the old surface while the sprite below
                // is rebuilt from the new one.
                Add(handle, surface);

                if (mSprites.ContainsKey(handle))
                {
                    mSprites.Remove(handle);
                }
                GLSprite spr = new GLSprite(surface);
                mSprites.Add(handle, spr);
                return handle;
            }
        }
    }
}
