/*
 * Loads each animation XML file once, caches it in a static dictionary keyed by the lowercased
 * file name, and returns a new Animation filled by CopyFrom from the cached one, or null when the
 * file does not exist.
 */
namespace Jalromex.Filing
{
    using System;
    using System.Collections.Generic;
    using Jalromex.Animationery;
    using System.IO;

    public class AnimationLoader
    {
        static Dictionary<string, Animation> mRefAnimationDictionary = new Dictionary<string, Animation>();


        public static Animation GetAnimation(string filename)
        {
            if (!filename.EndsWith(".xml"))
            {
                filename += ".xml";
            }

            // Lowercasing after adding the extension makes "walk" and "Walk.xml" share the cache
            // key "walk.xml".
            filename = filename.ToLower();

            if (!mRefAnimationDictionary.ContainsKey(filename))
            {
                if (File.Exists(filename))
                {
                    Animation animation = new Animation();

                    animation.Load(filename);

                    mRefAnimationDictionary.Add(filename, animation);
                }
                else
                {
                    return null;
                }
            }

            Animation result = new Animation();
            result.CopyFrom(mRefAnimationDictionary[filename]);
            return result;
        }
    }
}
