/*
 * Terrain quadtree node that decides each frame which quadrants to split, then draws the result
 * through OpenGL as lit triangles, debug-coloured triangles or coloured lines. A quadrant splits
 * when the focus point is near or when the edge-midpoint heights stray far from the straight line
 * between corners. Update fetches a patch's four edge midpoints and centre from the shared Data
 * source, creates or removes children, and recurses into the children that exist. Corners are not
 * stored; each is read back from the parent's midpoints and centre. Splitting enables the
 * midpoints on the quadrant's outer edges on both this patch and the neighbour across them, found
 * by climbing the tree and mirroring the path back down. Render runs between StartRender and
 * EndRender and turns those counts into Enabled flags before drawing.
 */
#region Using directives

using System;

using Tao.OpenGl;
using Jalromex.Core;
using Jalromex.Maths;
using Tianxia.Model;

#endregion

namespace Tianxia.Drawing
{
	/// <summary>
	/// Summary description for RenderPatch.
	/// </summary>
	public class RenderPatch
	{
		
		// Edge directions, clockwise from the top; the opposite edge is (d + 2) & 3.
		public const int NORTH = 0;
		public const int EAST = 1;
		public const int SOUTH = 2;
		public const int WEST = 3;

		/// <summary>
		/// Size of the shared path buffer, so a neighbour search can record at most this many
		/// levels between a patch and its root.
		/// </summary>
		private const int mMaxDepth = 256;
		/// <summary>
		/// Shared path buffer for GetNeighbour and GetNeighbourDown: slot d holds the child index
		/// the search passed d levels above the starting patch, so the descent can mirror it. Being
		/// static, any nested search overwrites it, which is why GetNeighbourDown saves and
		/// restores it around CreateChild.
		/// </summary>
		private static int[] mChildRefs = new int[mMaxDepth];
		/// <summary>
		/// A quadrant splits when its larger edge error exceeds focus distance / LODTolerance, so
		/// raising this value splits more patches.
		/// </summary>
		public static float LODTolerance = 50.0f;
		/// <summary>
		/// Divides a patch's span to get the distance inside which every quadrant splits regardless
		/// of error; at 1.0 a patch of span 64 splits whenever the focus is within 64 units of its
		/// centre.
		/// </summary>
		public static float LODDistanceTolerance = 1.0f;
		/// <summary>
		/// Height source shared by all patches; while it is null, FetchHeightData leaves Heights
		/// and Errors untouched.
		/// </summary>
		public static ITerrainData Data = null; 
		/// <summary>
		/// Null only for a root; corner heights, corner errors and neighbour searches all climb
		/// through this link.
		/// </summary>
		public RenderPatch Parent;
		/// <summary>
		/// North, east, south and west edge midpoints, then the centre. The -1 start marks heights
		/// not yet fetched, and Render tests the centre for it.
		/// </summary>
		public float[] Heights = new float[] { -1, -1, -1, -1, -1 };
		/// <summary>
		/// Quadrants clockwise from the top-left: 0 top-left, 1 top-right, 2 bottom-right, 3
		/// bottom-left, matching the offsets Update passes to each.
		/// </summary>
		public RenderPatch[] Children = new RenderPatch[4];
        /// <summary>
        /// Per edge, the number of splits on this patch or on the neighbour across that edge that
        /// want the edge midpoint drawn; bit 8 is a separate flag set by the dummy-child path.
        /// </summary>
        public int[] EnabledRefCount = new int[4];
        /// <summary>
        /// Snapshot of EnabledRefCount &gt; 0 taken at the start of Render; the drawing code reads
        /// only this.
        /// </summary>
        public bool[] Enabled = new bool[4];
        /// <summary>
        /// Per midpoint and centre, the fetched height minus the average of the corners it lies
        /// between; corners 10 and 20 with a midpoint of 18 give 3.
        /// </summary>
        public float[] Errors = new float[5];
        /// <summary>
        /// Fraction of each height's error removed in FetchHeightData. At 0 the fetched height is
        /// kept, and at 1 the height lies on the straight line between its corners. Starts at 0.
        /// </summary>
        public float[] MorphLOD = new float[5];
        /// <summary>
        /// Value 4 draws filled triangles and any other value draws lines; StartRender, Render and
        /// EndRender all switch on it, so it must not change between StartRender and EndRender.
        /// </summary>
        public static int mMode = 4;
		/// <summary>
		/// When mMode is 4, selects RenderTris with its fixed debug colours or RenderTrisFlatLit.
		/// </summary>
		public static TriangleMode mTriMode = TriangleMode.FlatLit;
		/// <summary>
		/// Colour given to every flat-lit triangle.
		/// </summary>
		public static ColorF mCOLOR = new ColorF(0.5f, 0.5f,0.5f,1f);

		/// <summary>
		/// LEFT and RIGHT share the values of FlatDebug and FlatLit, so a switch can carry cases
		/// for only two distinct values.
		/// </summary>
		public enum TriangleMode
		{
			FlatDebug,
			FlatLit,
			LEFT = FlatDebug,
			RIGHT = FlatLit,
		}
		/// <summary>
		/// A new patch has no children, no enabled edges and unfetched heights; its position is not
		/// stored and must be passed to every Update and Render call.
		/// </summary>
		public RenderPatch(RenderPatch parent)
		{
			Parent = parent;
		}

        /// <summary>
        /// 当前块，四叉划分
        /// +---+
        /// |A|B|
        /// |D|C|
        /// +---+
        /// </summary>
        /// <param name="LODFocusPosition">视点中心</param>
        /// <param name="topLeftx">左上角·x</param>
        /// <param name="topLefty">左上角·y</param>
        /// <param name="span">当前块横轴长度</param>
		public void Update(Vector2f LODFocusPosition, int topLeftx, int topLefty, int span)
		{
            // 分支长度
            int nextSpan = span / 2;

            // 提取当前地图块数据
            FetchHeightData(topLeftx, topLefty, span, nextSpan);

            // 获取当前地图块的中心点
            Vector2f focusPos = new Vector2f(topLeftx + nextSpan, topLefty + nextSpan);

            // 视点偏移中心点的距离
            Vector2f offsetPos = LODFocusPosition - focusPos;
            // 此距离的x、y轴取大值
            float distance = (float)Math.Max(Math.Abs(offsetPos.X), Math.Abs(offsetPos.Y));
            // The floor of 1 keeps the split threshold at no less than 1 / LODTolerance, even with
            // the focus on the centre.
            distance = Math.Max(distance, 1.0f); // 最小为1

            // 视点最近的判断距离
            float distanceTolerance = span / LODDistanceTolerance;

            // 遍历4个出口
            for (int index = 0; index < 4; index++)
			{
                // Quadrant index touches edges index and index - 1 (mod 4), so it is judged by the
                // worse of those two midpoint errors: north and west for quadrant 0. With errors 5
                // and -2, distance 200 and LODTolerance 50, the test 5 > 4 splits it.
                float error = (float)Math.Max(Math.Abs(Errors[index]), Math.Abs(Errors[(index + 3) & 3]));

                // 只要《边缠绕高度角度差绝对值》大于《视点偏移距离/LODTolerance》，就置true
                bool bCreateSubdivision = error > (distance / LODTolerance);

                // 视点最近（视距太低）分裂就置true
                bool bCreateLowResMorph = distance < distanceTolerance; // Create a lower res to avoid paging

                // 满足两种情况中任一，则分裂
                bool bCreate = bCreateSubdivision || bCreateLowResMorph;

                // 满足其一
				if (bCreate)
				{
                    // 分支长度大于一
					if (nextSpan > 1)
					{
						// Creating an existing child does nothing, so this can run every frame
						// without piling up edge references.
						CreateChild(index);
					}
                    // 否则只能在0、1
                    else if (index < 2)
                    {
                        // At nextSpan 1 there is no room for a real child. Quadrant 0 sets the
                        // bit-8 flag on the north and west edges, and quadrant 1 sets it on the
                        // east and north edges.
                        CreateDummyChild(index);
                    }
				}
                // 都不满足
				else 
                {
                    // 分支长度大于一
                    if (nextSpan > 1)
                    {
                        // 子块不为null
                        if (Children[index] != null)
                        {
                            // DeleteChild keeps a child while its edges are still referenced or it
                            // has children of its own, so a collapse works up from the leaves over
                            // several frames.
                            DeleteChild(index);
                        }
                    }
                    // 否则只能在0、1
                    else if (index < 2)
                    {
                        // Clears only the bit-8 flags, leaving counted references in place.
                        DeleteDummyChild(index);
                    }
                }
			}

			// 如果横纵跨度超过1  说明地址可能继续分割
			// 继续递归
            // 分支长度大于一
			if (nextSpan > 1)
			{
				// Recursion follows all four decisions, so it also visits children just created
				// here or by neighbour searches; each child gets its quadrant's top-left offset
				// and half the span.
				if (Children[0] != null)
                {
                    Children[0].Update(LODFocusPosition, topLeftx, topLefty, nextSpan);
                }
				if (Children[1] != null)
                {
                    Children[1].Update(LODFocusPosition, topLeftx + nextSpan, topLefty, nextSpan);
                }
				if (Children[2] != null)
                {
                    Children[2].Update(LODFocusPosition, topLeftx + nextSpan, topLefty + nextSpan, nextSpan);
                }
				if (Children[3] != null)
                {
                    Children[3].Update(LODFocusPosition, topLeftx, topLefty + nextSpan, nextSpan);
                }
			}
		}
		/// <summary>
		/// Sets MorphLOD[i] from the focus distance to pos: the larger axis offset divided by
		/// LODTolerance, minus nextSpan, divided by nextSpan, clamped to 0..1. A distance of 1000
		/// with LODTolerance 50 gives 20; with nextSpan 16 that is (20 - 16) / 16 = 0.25.
		/// </summary>
		private void CalculateMorphLOD(ref Vector2f LODFocusPosition, int nextSpan, ref Vector2f pos, int i)
		{
            // 视点偏移中心点的距离
            Vector2f offset = LODFocusPosition - pos;

            // 此距离的x、y轴取大值，除LODTolerance
            float distance = (float)Math.Max(Math.Abs(offset.X), Math.Abs(offset.Y)) / LODTolerance;


            distance = (distance - nextSpan) / nextSpan;
            Utils.Clamp(ref distance, 0.0f, 1.0f);
            MorphLOD[i] = distance;
		}

        /// <summary>
        /// 使用从map提取的height 设置errors
        /// </summary>
        /// <param name="topLeftx"></param>
        /// <param name="topLefty"></param>
        /// <param name="span"></param>
        /// <param name="nextSpan"></param>
        private void FetchHeightData(int topLeftx, int topLefty, int span, int nextSpan)
		{
            // Corners come first because every error is measured against them. For a child they
            // are the parent's already-fetched midpoints and centre, so the parent must be fetched
            // first, which Update's top-down order ensures.
            if (Data != null)
            {
                // 初始化
                float[] height = new float[4] { GetCornerHeight(0), 
                                                GetCornerHeight(1), 
                                                GetCornerHeight(2), 
                                                GetCornerHeight(3) };
                // 没parent  直接采heights
                if (Parent == null)
                {
                    // A root has no parent to inherit from, so its four corners are read from the
                    // map at the span's outer coordinates.
                    height[0] = Data.ReadMap(topLeftx, topLefty);
                    height[1] = Data.ReadMap(topLeftx + span, topLefty);
                    height[2] = Data.ReadMap(topLeftx + span, topLefty + span);
                    height[3] = Data.ReadMap(topLeftx, topLefty + span);
                }

                #region 父往子传  进而大往小分 

                // 读取当前块四条边中点及中心的高度
                // （上边1/2处）
                Heights[0] = Data.ReadMap(topLeftx + nextSpan, topLefty);
                Errors[0] = (float)(Heights[0]- (height[0] + height[1]) / 2);
                // （右边1/2处）
                Heights[1] = Data.ReadMap(topLeftx + span, topLefty + nextSpan);
                Errors[1] = (float)(Heights[1]- (height[1] + height[2]) / 2);
                // （底边1/2处）
                Heights[2] = Data.ReadMap(topLeftx + nextSpan, topLefty + span);
                Errors[2] = (float)(Heights[2]- (height[2] + height[3]) / 2);
                // （左边1/2处）
                Heights[3] = Data.ReadMap(topLeftx, topLefty + nextSpan);
                Errors[3] = (float)(Heights[3]- (height[3] + height[0]) / 2);
                // （中心）
                Heights[4] = Data.ReadMap(topLeftx + nextSpan, topLefty + nextSpan);
                // The centre is compared with the mean of all four corners; corners 0, 8, 8 and 16
                // average to 8.
                Errors[4] = (float)(Heights[4]- (height[0] + height[1] + height[2] + height[3]) / 4);

                #endregion

                #region 形变

                // 按形变系数回退误差
                for (int i = 0; i < 5; i++)
                {
                    // Pulls each height toward the corner average by its MorphLOD. Errors still
                    // hold the unmorphed differences that Update tests. A height of 18 with error
                    // 3 and MorphLOD 0.5 becomes 16.5.
                    Heights[i] -= Errors[i] * MorphLOD[i];
                }
                #endregion
            }
		}
		/// <summary>
		/// Corners 0 to 3 run clockwise from the top-left. A child shares one corner with its
		/// parent, found by recursing, and takes the other three from the parent's midpoints and
		/// centre. Child 0's top-right corner is the parent's north midpoint, and its bottom-right
		/// corner is the parent's centre.
		/// </summary>
		private float GetCornerHeight(int corner)
		{
			if (Parent == null)
			{
                // -1 marks a height not yet fetched; DrawLitTriangle draws a negative height at
                // sea level (0).
                return -1;
			}

            #region 起始

            // 第一个？
			if (Parent.Children[0] == this)
			{
                switch (corner)
				{
					case 1:
						return Parent.Heights[0];
					case 2:
						return Parent.Heights[4];
					case 3:
						return Parent.Heights[3];
					default:
						return Parent.GetCornerHeight(corner);
				}
			}
            // 第二个？
            if (Parent.Children[1] == this)
            {
                switch (corner)
                {
                    case 1:
                        return Parent.GetCornerHeight(corner);
                    case 2:
                        return Parent.Heights[1];
                    case 3:
                        return Parent.Heights[4];
                    default:
                        return Parent.Heights[0];
                }
            }
            // 第三个？
            if (Parent.Children[2] == this)
            {
                switch (corner)
                {
                    case 1:
                        return Parent.Heights[1];
                    case 2:
                        return Parent.GetCornerHeight(corner);
                    case 3:
                        return Parent.Heights[2];
                    default:
                        return Parent.Heights[4];
                }
            }
            // 第四个？
            if (Parent.Children[3] == this)
            {
                switch (corner)
                {
                    case 1:
                        return Parent.Heights[4];
                    case 2:
                        return Parent.Heights[2];
                    case 3:
                        return Parent.GetCornerHeight(corner);
                    default:
                        return Parent.Heights[3];
                }
            }

            #endregion

            // Reached only when no slot of the parent's Children holds this patch.
            return 0;
		}
		/// <summary>
		/// Uses the same corner mapping as GetCornerHeight but over Errors. A root returns 0, so
		/// its corners read as error-free in RenderLines.
		/// </summary>
		private float GetCornerError(int corner)
		{
			if (Parent == null)
			{
				return 0;
			}

			if (Parent.Children[0] == this)
			{
				switch (corner)
				{
					case 1:
						return Parent.Errors[0];
					case 2:
						return Parent.Errors[4];
					case 3:
						return Parent.Errors[3];
					default:
                        return Parent.GetCornerError(corner);
				}
			}
			if (Parent.Children[1] == this)
			{
				switch (corner)
				{
					case 1:
						return Parent.GetCornerError(corner);
					case 2:
						return Parent.Errors[1];
					case 3:
						return Parent.Errors[4];
					default:
                        return Parent.Errors[0];
				}
			}
			if (Parent.Children[2] == this)
			{
				switch (corner)
				{
					case 1:
						return Parent.Errors[1];
					case 2:
						return Parent.GetCornerError(corner);
					case 3:
						return Parent.Errors[2];
					default:
                        return Parent.Errors[4];
				}
			}
			if (Parent.Children[3] == this)
			{
				switch (corner)
				{
					case 1:
						return Parent.Errors[4];
					case 2:
						return Parent.Errors[2];
					case 3:
						return Parent.GetCornerError(corner);
					default:
						return Parent.Errors[3];
				}
			}
			return 0;
		}
		/// <summary>
		/// Enables the two outer edges the new quadrant touches, index and index - 1 mod 4;
		/// quadrant 2 enables south and east. This raises the matching counts on the neighbours,
		/// creating them if needed, and stops this patch's other quadrants from drawing triangles
		/// over the child.
		/// </summary>
		public void CreateChild(int index)
		{
			if (Children[index] == null)
			{
				Children[index] = new RenderPatch(this);
				EnableEdgeVertex(index);
				EnableEdgeVertex((index - 1) & 3);
			}
		}
		/// <summary>
		/// OR-ing bit 8 makes repeated calls change nothing further and leaves the low counting
		/// bits alone. The lookup still passes create as true, so it can build a same-size
		/// neighbour.
		/// </summary>
		public void CreateDummyChild(int index)
		{
			EnableEdgeVertexDummyChild(index);
			EnableEdgeVertexDummyChild((index - 1) & 3);            
		}
		public void DeleteDummyChild(int index)
		{
			DisableEdgeVertexDummyChild(index);
			DisableEdgeVertexDummyChild((index - 1) & 3);
		}
		/// <summary>
		/// Removes a child only when none of its own edge counts is above zero and it has no
		/// children; otherwise the call does nothing.
		/// </summary>
		public void DeleteChild(int index)
		{
			if (Children[index] != null)
			{
				// Set when the child must be kept.
				bool redundant = false;
				for (int i = 0; i < 4; i++)
				{
					if (Children[index].EnabledRefCount[i] > 0)
					{
						redundant = true;
					}
					if (Children[index].Children[i] != null)
					{
						redundant = true;
					}
				}
				int edge2 = (index - 1) & 3;
				if (!redundant)
				{
					Children[index] = null;
					// Releases the same two edges CreateChild enabled, on this patch and on its
					// neighbours.
					DisableEdgeVertex(index);
					DisableEdgeVertex(edge2);
				}             
			}  
		}
		/// <summary>
		/// Does nothing when this side's count is already zero. The neighbour is looked up without
		/// creation, and if it is gone, only this side is decremented.
		/// </summary>
		private void DisableEdgeVertex(int index)
		{
			if (EnabledRefCount[index] > 0)
			{
				EnabledRefCount[index]--;
				RenderPatch neighbour = this.GetNeighbour(index, 0, false);
				if (neighbour != null)
				{
					neighbour.EnabledRefCount[(index + 2) & 3]--;
				}
			}
		}
		/// <summary>
		/// Raises the count on both sides of the edge, using the neighbour's opposite edge: this
		/// east edge 1 pairs with the neighbour's west edge 3. Passing create as true builds
		/// missing patches so the neighbour is found at this patch's size whenever its root is
		/// reachable.
		/// </summary>
		private void EnableEdgeVertex(int index)
		{
			EnabledRefCount[index]++;
			RenderPatch neighbour = this.GetNeighbour(index, 0, true);
			if (neighbour != null)
			{
				neighbour.EnabledRefCount[(index + 2) & 3]++;
			}
		}
		private void EnableEdgeVertexDummyChild(int index)
		{
			EnabledRefCount[index] |= 8;
			RenderPatch neighbour = GetNeighbour(index, 0, true);
			if (neighbour != null)
			{
				neighbour.EnabledRefCount[(index + 2) & 3] |= 8;
			}
		}
		/// <summary>
		/// Clears only bit 8 on both sides, so counted references from real children remain.
		/// </summary>
		private void DisableEdgeVertexDummyChild(int index)
		{
			EnabledRefCount[index] &= ~8;
			RenderPatch neighbour = GetNeighbour(index, 0, false);
			if (neighbour != null)
			{
				neighbour.EnabledRefCount[(index + 2) & 3] &= ~8;
			}
		}
		/// <summary>
		/// Second half of a neighbour search: depth counts the levels still to descend. Each step
		/// reads the child index recorded on the way up and takes its mirror across the search
		/// direction. East or west swaps 0 with 1 and 2 with 3, and north or south swaps 0 with 3
		/// and 1 with 2.
		/// </summary>
		private RenderPatch GetNeighbourDown(int direction, int depth, bool create)
		{
			// Decrementing first turns the remaining-level count into this level's slot in the
			// path buffer.
			depth--;
			int nextChild;
			switch (direction)
			{
				case 1:
				case 3:
					switch (mChildRefs[depth])
					{
						case 1:
							nextChild = 0;
							break;
						case 2:
							nextChild = 3;
							break;
						case 3:
							nextChild = 2;
							break;
						default:
							nextChild = 1;
							break;
					}
					break;
				default:
					switch (mChildRefs[depth])
					{
						case 1:
							nextChild = 2;
							break;
						case 2:
							nextChild = 1;
							break;
						case 3:
							nextChild = 0;
							break;
						default:
							nextChild = 3;
							break;
					}
					break;
			}

			if (create)
			{
				if (Children[nextChild] == null)
				{
					// CreateChild runs its own neighbour searches, which overwrite the shared path
					// buffer, so the path is saved before the call and restored after it.
					int[] savedRefs = (int[])mChildRefs.Clone();
					CreateChild(nextChild);
					Array.Copy(savedRefs, mChildRefs, mMaxDepth);
				}
			}

			// Returns once the starting patch's level is reached, or returns null early when a
			// patch on the path is missing and create is false.
			if (Children[nextChild] != null && depth > 0)
			{
				return Children[nextChild].GetNeighbourDown(direction, depth, create);
			}
			else
			{ 
				return Children[nextChild];
			}
		}
		/// <summary>
		/// Climbs while the patch lies on the border facing direction, recording each child index
		/// in mChildRefs[depth], where depth is the number of levels climbed. cornerIndices rotates
		/// the quadrant order so positions 0 and 1 lie on that border and positions 2 and 3 face
		/// them; for north these are quadrants 0, 1 and 2, 3.
		/// </summary>
		private RenderPatch GetNeighbour(int direction, int depth, bool create)
		{
			if (Parent != null)
			{
				int[] cornerIndices = new int[4] { direction, (direction + 1) & 3, (direction + 2) & 3, (direction + 3) & 3 };
				if (Parent.Children[cornerIndices[0]] == this)
				{
					mChildRefs[depth] = cornerIndices[0];
					return Parent.GetNeighbour(direction, depth + 1, create);
				}
				else if (Parent.Children[cornerIndices[1]] == this)
				{
					mChildRefs[depth] = cornerIndices[1];
					return Parent.GetNeighbour(direction, depth + 1, create);
				}
				else if (Parent.Children[cornerIndices[2]] == this)
				{
					// From the starting patch itself, the neighbour is a sibling: position 2 faces
					// position 1, and with create the sibling is made if missing.
					if (depth == 0)
					{
						if (create)
						{
							if (Parent.Children[cornerIndices[1]] == null)
							{
								Parent.CreateChild(cornerIndices[1]);
							}
						}
						return Parent.Children[cornerIndices[1]];
					}
					// Higher up, the parent is the turning point, and the recorded path is
					// mirrored back down from it.
					mChildRefs[depth] = cornerIndices[2];
					return Parent.GetNeighbourDown(direction, depth + 1, create);
				}
				else
				{
					// Position 3 faces position 0, just as quadrant 3 faces quadrant 0 when
					// searching north.
					if (depth == 0)
					{
						if (create)
						{
							if (Parent.Children[cornerIndices[0]] == null)
							{
								Parent.CreateChild(cornerIndices[0]);
							}
						}                        
						return Parent.Children[cornerIndices[0]];
					}
					mChildRefs[depth] = cornerIndices[3];
					return Parent.GetNeighbourDown(direction, depth + 1, create);
				}
			}
			// At the root the search crosses to another tree through the overridable
			// GetNeighbour(direction), then descends the mirrored path inside it.
			RenderPatch neighbourPatch = GetNeighbour(direction);
			if (depth == 0)
			{
				return neighbourPatch;
			}
			else if (neighbourPatch != null)
			{
				return neighbourPatch.GetNeighbourDown(direction, depth, create);
			}
			else
			{
				return null;
			}
		}
		/// <summary>
		/// The base class has no adjacent roots, so every search stops at the root's border unless
		/// a subclass returns one for the direction.
		/// </summary>
		protected virtual RenderPatch GetNeighbour(int direction)
		{
			return null;
		}
		/// <summary>
		/// Must pair with EndRender under the same mMode. Mode 4 opens a triangle batch; other
		/// modes open a smoothed line batch with depth writes off, which EndRender turns back on.
		/// </summary>
		public static void StartRender()
		{
			switch (mMode)
			{
				case 4:
					Gl.glBegin(Gl.GL_TRIANGLES);
					break;
				default:
					Gl.glDepthMask(false);
					Gl.glEnable(Gl.GL_LINE_SMOOTH);
					Gl.glBegin(Gl.GL_LINES);
					break;
			}
		}
		public static void EndRender()
		{
			switch (mMode)
			{
				case 4:
					Gl.glEnd();
					break;
				default:
					Gl.glEnd();
					Gl.glDepthMask(true);
					break;
			}
		}

        /// <summary>
        /// Draws this patch, or its children quadrant by quadrant; x, y and span must match those
        /// Update used, since none are stored.
        /// </summary>
        public void Render(int x, int y, int span)
		{
            // A patch whose heights were never fetched still carries the -1 marker on its centre,
            // so it fetches them before drawing.
            if (Heights[4] == -1.0f)
            {
                FetchHeightData(x, y, span, span / 2);
            }
            // Any nonzero count, including the bit-8 flag alone, enables the edge midpoint.
            for (int index = 0; index < 4; index++)
			{
				if (EnabledRefCount[index] > 0)
                {
                    Enabled[index] = true;
                } else
				{
                    Enabled[index] = false;
				}
			}
			switch (mMode)
			{
				case 4:
					switch (mTriMode)
					{
						case TriangleMode.FlatDebug:
							RenderTris(x, y, span);
							break;
						case TriangleMode.FlatLit:
						default:
							RenderTrisFlatLit(x, y, span);
							break;
					}
					break;
				default:
					RenderLines(x, y, span);
					break;
			}
		}
		/// <summary>
		/// Builds a 3 x 3 height grid indexed [column, row], then draws each quadrant without a
		/// child as a fan from the centre. The quadrant's first triangle reaches its earlier edge
		/// midpoint only when that midpoint is enabled. The second ends at the later midpoint or,
		/// if that is disabled, at the next corner, covering the half the next quadrant then skips.
		/// With no edge enabled this gives 4 triangles; with all edges enabled, 8.
		/// </summary>
		public void RenderTrisFlatLit(int x, int y, int span)
		{
            Gl.glColorMaterial(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT_AND_DIFFUSE);
			Vector3f a, b, c;
			float [,] heights = new float[3,3];

			heights[0, 0] = GetCornerHeight(0);
			heights[1, 0] = Heights[0];
			heights[2, 0] = GetCornerHeight(1);
			heights[0, 1] = Heights[3];
			heights[1, 1] = Heights[4];
			heights[2, 1] = Heights[1];
			heights[0, 2] = GetCornerHeight(3);
			heights[1, 2] = Heights[2];
			heights[2, 2] = GetCornerHeight(2);

			int nextSpan = span/2;
			// A span of 1 has no integer midpoint, so nothing is drawn.
			if(nextSpan == 0) return;
			int midx = x + nextSpan;
			int midy = y + nextSpan;
			int x2 = x + span;
			int y2 = y + span;

			// Every triangle lists the centre first, then two border points in clockwise order
			// (top-left, top-right, bottom-right, bottom-left), so the normals DrawLitTriangle
			// computes all face the same way.
			if (Children[0] == null)
			{
				if (Enabled[3])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(x, midy, heights[0, 1]);
					c = new Vector3f(x, y, heights[0, 0]);
					DrawLitTriangle(a,b,c);
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x, y, heights[0, 0]);
				if (Enabled[0])
				{
					c = new Vector3f(midx, y, heights[1, 0]);
				}
				else
				{
					c = new Vector3f(x2, y, heights[2, 0]);
				}
                DrawLitTriangle(a, b, c);
			}
			else
			{
				Children[0].Render(x, y, nextSpan);
			}

			if (Children[1] == null)
            {
                if (Enabled[0])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(midx, y, heights[1, 0]);
					c = new Vector3f(x2, y, heights[2, 0]);
					DrawLitTriangle(a, b, c);
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x2, y, heights[2, 0]);
				if (Enabled[1])
				{
					c = new Vector3f(x2, midy, heights[2, 1]);
				}
				else
				{
					c = new Vector3f(x2, y2, heights[2, 2]); 
				}
                DrawLitTriangle(a, b, c);
			}
			else
			{
				Children[1].Render(midx, y, nextSpan);
			}

			if (Children[2] == null)
			{
				if (Enabled[1])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(x2, midy, heights[2, 1]);
					c = new Vector3f(x2, y2, heights[2, 2]);
					DrawLitTriangle(a, b, c);
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x2, y2, heights[2, 2]);
				if (Enabled[2])
				{
					c = new Vector3f(midx, y2, heights[1, 2]);
				}
				else
				{
					c = new Vector3f(x, y2, heights[0, 2]);
				}
                DrawLitTriangle(a, b, c);
			}
			else
			{
				Children[2].Render(midx, midy, nextSpan);
			}

			if (Children[3] == null)
			{
				if (Enabled[2])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(midx, y2, heights[1, 2]);
					c = new Vector3f(x, y2, heights[0, 2]);
					DrawLitTriangle(a, b, c);
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x, y2, heights[0, 2]);
				if (Enabled[3])
				{
					c = new Vector3f(x, midy, heights[0, 1]);
				}
				else
				{
					c = new Vector3f(x, y, heights[0, 0]);
				}
                DrawLitTriangle(a, b, c);
			}
			else
			{
				Children[3].Render(x, midy, nextSpan);
			}
		}
        /// <summary>
        /// The normal is (b - a) x (b - c), computed after the clamp so it matches the drawn shape;
        /// the blitter receives the three positions, this one face normal and mCOLOR.
        /// </summary>
        private static void DrawLitTriangle(Vector3f a, Vector3f b, Vector3f c)
		{
            // A negative height is the root's unfetched corner (-1), at the map's edge in the sea,
            // so it is drawn at sea level (0).
			if (a.Z < 0)
            { 
				a.Z = 0;
			}
			if (b.Z < 0)
			{
				b.Z = 0;
			}
			if (c.Z < 0)
			{
				c.Z = 0;
			}
            Vector3f first = b - a;
            Vector3f second = b - c;
			Vector3f normal = first.CrossProduct(second);
			normal.Normalize();

            Vector3f[] positions = new Vector3f[3];
			positions[0] = a;
            positions[1] = b;
            positions[2] = c;

			TerrainRenderer.TriBlitter.Draw(positions, normal, mCOLOR);
		}
		/// <summary>
		/// Uses the same tessellation as RenderTrisFlatLit, but each of the eight possible
		/// triangles gets its own fixed colour, so its quadrant and its role can be told apart.
		/// </summary>
		public void RenderTris(int x, int y, int span)
		{
            Gl.glColorMaterial(Gl.GL_FRONT_AND_BACK, Gl.GL_AMBIENT_AND_DIFFUSE);
			Vector3f a,b,c;
			float [,] heights = new float[3,3];

			heights[0, 0] = GetCornerHeight(0);
			heights[1, 0] = Heights[0];
			heights[2, 0] = GetCornerHeight(1);
			heights[0, 1] = Heights[3];
			heights[1, 1] = Heights[4];
			heights[2, 1] = Heights[1];
			heights[0, 2] = GetCornerHeight(3);
			heights[1, 2] = Heights[2];
			heights[2, 2] = GetCornerHeight(2);

			int nextSpan = span / 2;
			if (nextSpan == 0) return;
			int midx = x + nextSpan;
			int midy = y + nextSpan;
			int x2 = x + span;
			int y2 = y + span;

			if (Children[0] == null)
            {
				if (Enabled[3])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(x, midy, heights[0, 1]);
					c = new Vector3f(x, y, heights[0, 0]);
					DrawTriangle(a, b, c, new ColorF(0.9f, 0.5f, 0.1f, 1.0f));
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x, y, heights[0, 0]);
				if (Enabled[0])
				{
					c = new Vector3f(midx, y, heights[1, 0]);
				}
				else
				{
					c = new Vector3f(x2, y, heights[2, 0]);
				}
                DrawTriangle(a, b, c, new ColorF(0.8f, 0.4f, 0.2f, 1.0f));
			}
			else
			{
				Children[0].Render(x, y, nextSpan);
			}

			if (Children[1] == null)
			{
				if (Enabled[0])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(midx, y, heights[1, 0]);
					c = new Vector3f(x2, y, heights[2, 0]);
					DrawTriangle(a, b, c, new ColorF(0.7f, 0.4f, 0.3f, 1.0f));
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x2, y, heights[2, 0]);
				if (Enabled[1])
				{
					c = new Vector3f(x2, midy, heights[2, 1]);
				}
				else
				{
					c = new Vector3f(x2, y2, heights[2, 2]); 
				}
                DrawTriangle(a, b, c, new ColorF(0.6f, 0.5f, 0.5f, 1.0f));
			}
			else
			{
				Children[1].Render(midx, y, nextSpan);
			}

			if (Children[2] == null)
			{
				if (Enabled[1])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(x2, midy, heights[2, 1]);
					c = new Vector3f(x2, y2, heights[2, 2]);
					DrawTriangle(a, b, c, new ColorF(0.4f, 0.7f, 0.7f, 1.0f));
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x2, y2, heights[2, 2]);
				if (Enabled[2])
				{
					c = new Vector3f(midx, y2, heights[1, 2]);
				}
				else
				{
					c = new Vector3f(x, y2, heights[0, 2]);
				}
                DrawTriangle(a, b, c, new ColorF(0.2f, 0.9f, 0.7f, 1.0f));
			}
			else
			{
				Children[2].Render(midx, midy, nextSpan);
			}

			if (Children[3] == null)
			{
				if (Enabled[2])
				{
					a = new Vector3f(midx, midy, heights[1, 1]);
					b = new Vector3f(midx, y2, heights[1, 2]);
					c = new Vector3f(x, y2, heights[0, 2]);
					DrawTriangle(a, b, c, new ColorF(0.1f, 0.7f, 0.9f, 1.0f));
				}
				a = new Vector3f(midx, midy, heights[1, 1]);
				b = new Vector3f(x, y2, heights[0, 2]);
				if (Enabled[3])
				{
					c = new Vector3f(x, midy, heights[0, 1]);
				}
				else
				{
					c = new Vector3f(x, y, heights[0, 0]);
				}
                DrawTriangle(a, b, c, new ColorF(0.3f, 0.5f, 0.7f, 1.0f));
			}
			else
			{
				Children[3].Render(x, midy, nextSpan);
			}
		}
		/// <summary>
		/// Takes the triangle's colour from the caller and computes the normal from the vertices as
		/// passed in.
		/// </summary>
		private static void DrawTriangle(Vector3f a, Vector3f b, Vector3f c, ColorF col)
		{
			Vector3f first = b - a;
			Vector3f second = b - c;
			Vector3f normal = first.CrossProduct(second);
			normal.Normalize();
			Vector3f[] positions = new Vector3f[3];
			positions[0] = a;
			if (a.Z < 0)
            { 
				a.Z = 0;
			}
			positions[1] = b;
			if (b.Z < 0)
			{
				b.Z = 0;
			}
			positions[2] = c;
			if (c.Z < 0)
			{
				c.Z = 0;
			}

            TerrainRenderer.TriBlitter.Draw(positions, normal, col);
		}
		/// <summary>
		/// Emits raw vertices into the line batch StartRender opened, following the same fan layout
		/// as the triangle renderers with three vertices per triangle. Each vertex colour is a base
		/// colour divided by 1 plus that vertex's error: error 0 keeps the base colour, and error 1
		/// halves it, so 0.9 becomes 0.45.
		/// </summary>
		public void RenderLines(int x, int y, int span)
		{
			float [,] heights = new float[3,3];
			heights[0, 0] = GetCornerHeight(0);
			heights[1, 0] = Heights[0];
			heights[2, 0] = GetCornerHeight(1);
			heights[0, 1] = Heights[3];
			heights[1, 1] = Heights[4];
			heights[2, 1] = Heights[1];
			heights[0, 2] = GetCornerHeight(3);
			heights[1, 2] = Heights[2];
			heights[2, 2] = GetCornerHeight(2);

			// morph starts as the constant 1 added to every error; further down it is reused to
			// hold 1 / (1 + error) before each vertex.
			float [,] errors = new float[3,3];
			float morph = 1.0f;
			errors[0, 0] = morph + GetCornerError(0);
			errors[1, 0] = morph + Errors[0];
			errors[2, 0] = morph + GetCornerError(1);
			errors[0, 1] = morph + Errors[3];
			errors[1, 1] = morph + Errors[4];
			errors[2, 1] = morph + Errors[1];
			errors[0, 2] = morph + GetCornerError(3);
			errors[1, 2] = morph + Errors[2];
			errors[2, 2] = morph + GetCornerError(2);

			int nextSpan = span / 2;
			if (nextSpan == 0) return;
			int midx = x + nextSpan;
			int midy = y + nextSpan;
			int x2 = x + span;
			int y2 = y + span;

			if (Children[0] == null)
			{
				if (Enabled[3])
				{
					Gl.glColor3f(0.9f/errors[1,1], 0.5f/errors[1,1], 0.1f/errors[1,1]);
					Gl.glVertex3f(midx, midy, heights[1, 1]);
					Gl.glColor3f(0.9f/errors[0,1], 0.5f/errors[0,1], 0.1f/errors[0,1]);
					Gl.glVertex3f(x, midy, heights[0, 1]);
					Gl.glColor3f(0.9f/errors[0,0], 0.5f/errors[0,0], 0.1f/errors[0,0]);
					Gl.glVertex3f(x, y, heights[0, 0]);
				}
				Gl.glColor3f(0.8f/errors[1,1], 0.3f/errors[1,1], 0.2f/errors[1,1]);
				Gl.glVertex3f(midx, midy, heights[1, 1]);
				Gl.glColor3f(0.8f/errors[0,0], 0.3f/errors[0,0], 0.2f/errors[0,0]);
				Gl.glVertex3f(x, y, heights[0, 0]);
				if (Enabled[0])
				{
					Gl.glColor3f(0.8f/errors[1,0], 0.3f/errors[1,0], 0.2f/errors[1,0]);
					Gl.glVertex3f(midx, y, heights[1, 0]);
				}
				else
				{
					Gl.glColor3f(0.8f/errors[2,0], 0.3f/errors[2,0], 0.2f/errors[2,0]);
					Gl.glVertex3f(x2, y, heights[2, 0]);
				}
			}
			else
			{
				Children[0].Render(x, y, nextSpan);
			}

			if (Children[1] == null)
			{
				if (Enabled[0])
				{
					morph = 1.0f/errors[1,1];
					Gl.glColor3f(0.7f * morph, 0.2f * morph, 0.3f * morph);
					Gl.glVertex3f(midx, midy, heights[1, 1]);
					morph = 1.0f/errors[1,0];
					Gl.glColor3f(0.7f * morph, 0.2f * morph, 0.3f * morph);
					Gl.glVertex3f(midx, y, heights[1, 0]);
					morph = 1.0f/errors[2,0];
					Gl.glColor3f(0.7f * morph, 0.2f * morph, 0.3f * morph);
					Gl.glVertex3f(x2, y, heights[2, 0]);
				}
				morph = 1.0f/errors[1,1];
				Gl.glColor3f(0.6f * morph, 0.3f * morph, 0.4f * morph);
				Gl.glVertex3f(midx, midy, heights[1, 1]);
				morph = 1.0f/errors[2,0];
				Gl.glColor3f(0.6f * morph, 0.3f * morph, 0.4f * morph);
				Gl.glVertex3f(x2, y, heights[2, 0]);
				if (Enabled[1])
				{
					morph = 1.0f / errors[2, 1];
					Gl.glColor3f(0.6f * morph, 0.3f * morph, 0.4f * morph);
					Gl.glVertex3f(x2, midy, heights[2, 1]);
				}
				else
				{
					morph = 1.0f / errors[2, 2];
					Gl.glColor3f(0.6f * morph, 0.3f * morph, 0.4f * morph);
					Gl.glVertex3f(x2, y2, heights[2, 2]); 
				}
			}
			else
			{
				Children[1].Render(midx, y, nextSpan);
			}

			if (Children[2] == null)
			{
				if (Enabled[1])
				{
					morph = 1.0f/errors[1,1];
					Gl.glColor3f(0.5f * morph, 0.5f * morph, 0.5f * morph);
					Gl.glVertex3f(midx, midy, heights[1, 1]);
					morph = 1.0f / errors[2, 1];
					Gl.glColor3f(0.5f * morph, 0.5f * morph, 0.5f * morph);
					Gl.glVertex3f(x2, midy, heights[2, 1]);
					morph = 1.0f / errors[2, 2];
					Gl.glColor3f(0.5f * morph, 0.5f * morph, 0.5f * morph);
					Gl.glVertex3f(x2, y2, heights[2, 2]);
				}
				morph = 1.0f/errors[1,1];
				Gl.glColor3f(0.4f * morph, 0.7f * morph, 0.6f * morph);
				Gl.glVertex3f(midx, midy, heights[1, 1]);
				morph = 1.0f / errors[2, 2];
				Gl.glColor3f(0.4f * morph, 0.7f * morph, 0.6f * morph);
				Gl.glVertex3f(x2, y2, heights[2, 2]);

				if (Enabled[2])
				{
					morph = 1.0f / errors[1, 2];
					Gl.glColor3f(0.4f * morph, 0.7f * morph, 0.6f * morph);
					Gl.glVertex3f(midx, y2, heights[1, 2]);
				}
				else
				{
					morph = 1.0f / errors[0, 2];
					Gl.glColor3f(0.4f * morph, 0.7f * morph, 0.6f * morph);
					Gl.glVertex3f(x, y2, heights[0, 2]);
				}
			}
			else
			{
				Children[2].Render(midx, midy, nextSpan);
			}

			if (Children[3] == null)
			{
				if (Enabled[2])
				{
					morph = 1.0f/errors[1,1];
					Gl.glColor3f(0.3f * morph, 0.8f * morph, 0.7f * morph);
					Gl.glVertex3f(midx, midy, heights[1, 1]);
					morph = 1.0f / errors[1, 2];
					Gl.glColor3f(0.3f * morph, 0.8f * morph, 0.7f * morph);
					Gl.glVertex3f(midx, y2, heights[1, 2]);
					morph = 1.0f / errors[0, 2];
					Gl.glColor3f(0.3f * morph, 0.8f * morph, 0.7f * morph);
					Gl.glVertex3f(x, y2, heights[0, 2]);
				}
				morph = 1.0f/errors[1,1];
				Gl.glColor3f(0.2f * morph, 0.7f * morph, 0.8f * morph);
				Gl.glVertex3f(midx, midy, heights[1, 1]);
				morph = 1.0f / errors[0, 2];
				Gl.glColor3f(0.2f * morph, 0.7f * morph, 0.8f * morph);
				Gl.glVertex3f(x, y2, heights[0, 2]);
				if (Enabled[3])
				{
					morph = 1.0f / errors[0, 1];
					Gl.glColor3f(0.2f * morph, 0.7f * morph, 0.8f * morph);
					Gl.glVertex3f(x, midy, heights[0, 1]);
				}
				else
				{
					morph = 1.0f/errors[0, 0];
					Gl.glColor3f(0.2f * morph, 0.7f * morph, 0.8f * morph);
					Gl.glVertex3f(x, y, heights[0, 0]);
				}
			}
			else
			{
				Children[3].Render(x, midy, nextSpan);
			}
		}
	}
}
