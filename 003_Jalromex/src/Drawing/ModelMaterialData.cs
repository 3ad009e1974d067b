using System;
using System.Collections.Generic;
using Jalromex.Filing;
using Jalromex.Core;
using System.IO;

namespace Jalromex.Drawing
{
  public class MaterialEntry : IDisposable
  {
    internal void SetTexture(string texName)
    {
      TextureHandle handle = TextureLoader.Instance.Load(texName);
      mTextureCRC = handle.crc;
    }

    public void Dispose()
    {
    }
    private long mTextureCRC;
    public long TextureCRC { get { return mTextureCRC; } }
  };

  public class ModelMaterialData : IDisposable
  {
    private static string mTexturePathModifier = "";
    public static string TexturePathModifier
    {
      get { return mTexturePathModifier; }
      set { mTexturePathModifier = value; }
    }
    private Dictionary<string, MaterialEntry> mMaterials =
      new Dictionary<string, MaterialEntry>();
    public Dictionary<string, MaterialEntry> Materials { get { return mMaterials; } }
    public ModelMaterialData()
    {
    }

    /// <summary>
    /// Only newmtl and map_Kd lines are read here. Any line containing '#' anywhere is skipped
    /// entirely, not only from the '#' onward.
    /// </summary>
    public void Load(string path, string objfilename)
    {
      // The .mtl name replaces everything after the first dot, so "a.b.obj" becomes "a.mtl".
      string mtlfilename = objfilename.Substring(0, objfilename.IndexOf('.') + 1);
      mtlfilename += "mtl";
      mtlfilename = Game.Instance.ModLookup.fixPath(mtlfilename);

      string[] fileContents = File.ReadAllLines(mtlfilename);
      MaterialEntry currEntry = null;
      foreach (var line in fileContents)
      {
        if (line.Contains("#") == false)
        {
          char[] split = new char[1];
          split[0] = ' ';
          var words = line.Split(split, StringSplitOptions.RemoveEmptyEntries);
          if (words.Length > 0)
          {
            if (words[0] == "newmtl")
            {
              currEntry = new MaterialEntry();
              // A repeated material name throws, because Dictionary.Add rejects duplicate keys.
              mMaterials.Add(words[1], currEntry);
            } else if (words[0] == "map_Kd")
            {
              // A map_Kd line before any newmtl leaves currEntry null and throws. The texture path
              // is the directory, then the static modifier, then the file name.
              currEntry.SetTexture(path + mTexturePathModifier + words[1]);
            }
          }
        }
      }
    }
    public void Dispose()
    {
      foreach (var mat in mMaterials.Values)
      {
        mat.Dispose();
      }
    }
  }

}
