/*
 * Caches loaded models keyed by the CRC32 of the lowercased filename, so each distinct name is
 * loaded from disk once and later requests reuse it. LoadModel returns that key, which GetModel
 * later resolves; Dispose disposes every cached model.
 */
using System;
using System.Collections.Generic;

namespace Jalromex.Drawing
{
    public class ModelLoader : IDisposable
    {
        private Dictionary<long, Model> mModels = new Dictionary<long, Model>();

        public ModelLoader()
        {}

        public long LoadModel(string filename, out Model model)
        {
            lock (mModels)
            {
                // Lowercasing before hashing makes "Ship.obj" and "ship.obj" share one key and one
                // Model.
                string lowercase = filename.ToLower();
                long crc = Jalromex.Core.CRC.GetCrc32(lowercase);

                if (!mModels.TryGetValue(crc, out model))
                {
                    model = new Model();
                    // The file is read from the caller's original spelling, not the lowercased
                    // one.
                    model.LoadObj(filename);
                    mModels.Add(crc, model);
                }
                return crc;
            }
        }

        /// <summary>
        /// Reads under the same lock that LoadModel holds, and returns null for an unknown key.
        /// </summary>
        public Model GetModel(long crc)
        {
            lock (mModels)
            {
                Model model;
                if (!mModels.TryGetValue(crc, out model))
                    return null;

                return model;
            }
        }

        public void Dispose()
        {
            foreach (Model model in mModels.Values)
            {
                model.Dispose();
            }
            mModels = null;
        }
    }
}
