using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Globalization;
using Jalromex.Maths;
using Jalromex.Core;
using Tao.OpenGl;
using Jalromex.Drawing.Primitives;

namespace Jalromex.Drawing
{
	/// <summary>
	/// Loads a Wavefront OBJ that uses one index per vertex. Only triangular faces are kept.
	/// </summary>
	public class SketchupModel : GLModel
	{
		public override bool LoadObj(string file)
		{
			string pathname = ExtractPathFromFilename(file);
			if (File.Exists(file))
			{
				// The material data loads from the folder of the OBJ so that relative material
				// paths resolve.
				mMaterialData.Load(pathname, file);
				
				List<Vector3f> verts = new List<Vector3f>();
				List<Vector3f> normals = new List<Vector3f>();
				List<Vector2f> uvs = new List<Vector2f>();

				RawMesh currentMesh = new RawMesh();
				List<RawMesh> submeshes = new List<RawMesh>();

				string[] lines = File.ReadAllLines(file);
				foreach (string line in lines)
				{
					// Any line containing '#' is skipped entirely, not only the text after it.
					if (!line.Contains("#"))
					{
						char[] delimiter = { ' ' };
						string[] parsed = line.Split(delimiter, StringSplitOptions.RemoveEmptyEntries);

						if (parsed.Length > 0)
						{
							// Each usemtl starts a new mesh with that material, stored at once, so the
							// faces that follow land in it. Faces before the first usemtl belong to
							// no stored mesh and are never drawn.
							if (parsed[0] == "usemtl")
							{
								currentMesh = new RawMesh();
								currentMesh.mMaterialName = parsed[1];
								submeshes.Add(currentMesh);
							}
							else if ( parsed[0] == "v" )
							{
								float[] xyz = new float[3];
								for(int i = 1; i < 4; i++)
								{
									// A failed TryParse leaves that component at 0.
									float.TryParse(parsed[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i-1]);
								}
								// Z is negated when reading to flip handedness. Normals get the
								// same flip.
								verts.Add(new Vector3f(xyz[0], xyz[1], -xyz[2]));
							}
							else if ( parsed[0] == "vn" )
							{
								float[] xyz = new float[3];
								for (int i = 1; i < 4; i++)
								{
									float.TryParse(parsed[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i - 1]);
								}
								normals.Add(new Vector3f(xyz[0], xyz[1], -xyz[2]));
							}
							else if (parsed[0] == "vt")
							{
								float[] xyz = new float[3];
								// The third texture component is optional.
								for (int i = 1; i < 4 && i < parsed.Length; i++)
								{
									float.TryParse(parsed[i], NumberStyles.Float, CultureInfo.InvariantCulture, out xyz[i - 1]);
								}
								uvs.Add(new Vector2f(xyz[0], xyz[1]));
							}
							else if ( parsed[0] == "f" )
							{
								//only support triangles:
								if (parsed.Length == 4)
								{
									Face tri = new Face();
									
									for (int i = 1; i < parsed.Length; i++)
									{
										string[] splitIndices = parsed[i].Split('/');

										if (splitIndices.Length >= 2)
										{
											// Face indices are only read from a/b or a/b/c tokens.
											// Plain "f 1 2 3" leaves all indices at their
											// defaults.
											if (int.TryParse(splitIndices[0], out tri.mVerts[i - 1]))
											{
												tri.mVerts[i - 1] -= 1; //indices for the obj format are 1 index and we want it to start at 0
											}
											if (int.TryParse(splitIndices[1], out tri.mUVs[i - 1]))
											{
												tri.mUVs[i - 1] -= 1; //indices for the obj format are 1 index and we want it to start at 0
											}
											if (splitIndices.Length >= 3 && int.TryParse(splitIndices[2], out tri.mNorms[i - 1]))
											{
												tri.mNorms[i - 1] -= 1; //indices for the obj format are 1 index and we want it to start at 0
											}
										}
									}
									currentMesh.mTrianglesByIndex.Add(tri);
								}
							}
						}
					}
				}

				// Positions, normals and UVs are paired by the same index; a vertex past the end of
				// the normal or UV list keeps the default.
				Vertex[] vertsForGL = new Vertex[verts.Count];
				for (int i = 0; i < verts.Count; i++)
				{
				    vertsForGL[i] = new Vertex();
				    vertsForGL[i].VertexPos = verts[i];
					if (i < normals.Count)
						vertsForGL[i].Normal = normals[i];
					if (i < uvs.Count)
						vertsForGL[i].TexCoord[0] = uvs[i];
					vertsForGL[i].Color = new ColorF(System.Drawing.Color.White);
				}

				// The axis conversion runs after the Z flip, on the final vertex array that every
				// submesh shares.
				TransformVertexCoordinatesFromSketchup(ref vertsForGL);

				mSubmeshes = new GLTriangleMesh[submeshes.Count];
				for (int i = 0; i < submeshes.Count; i++)
				{
					mSubmeshes[i] = new GLTriangleMesh(mMaterialData, submeshes[i], vertsForGL);
				}
				mInitialised = true;
				BuildDisplayList();
				return true;
			}
			return false;
		}

		void TransformVertexCoordinatesFromSketchup(ref Vertex[] mVertices)
		{
			Vector4f.UnitTests();
			for (int i = 0; i < mVertices.Length; i++)
			{

				//first we rotate around x axis:
				float angle = (float)Math.PI * 0.5f;
				Matrix rot = new Matrix();
				rot.Rotate(Vector3f.UnitX, -angle);

				//then rotate about the z axis:
				Matrix rot2 = new Matrix();
				rot2.Rotate(Vector3f.UnitZ, angle);
				// Rotation is -90° about X first, then +90° about Z, since rot is applied before
				// rot2.
				Matrix xform = rot2 * rot;

				mVertices[i].VertexPos = mVertices[i].VertexPos.Transform(xform);
				mVertices[i].Normal = mVertices[i].Normal.Transform(xform);
			}
		}
	}
}
