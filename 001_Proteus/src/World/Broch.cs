/*
 * Draws a broch as four billboarded wall quads around its position, in front of it and, when the
 * player is on the map, behind it. The construction step randomly decides which of the four
 * corners are intact and picks a texture variant for each wall; Draw reads these choices each
 * frame. For each wall, DrawWall asks GetWallSrcRect for a 64x64 cell of the shared tower texture,
 * then builds a four-vertex quad and hands it to the Batcher.
 */
using System;
using System.Drawing;

using Jalromex.Filing;
using Jalromex.Maths;
using Jalromex.Drawing;
using Jalromex.Animationery;

namespace Proteus.World
{
	class Broch : Building
	{
		/// <summary>
		/// Shared by every broch and created once in the static constructor.
		/// </summary>
		static Animation mTowerWall;
		/// <summary>
		/// Refreshed at the start of each Draw from the colour lookup table, then used for all four
		/// vertices of every wall.
		/// </summary>
		Jalromex.Core.ColorF mWallColor;

		/// <summary>
		/// Bit flags, so any combination of the four corners can be intact at once.
		/// </summary>
		[Flags]enum CornersIntact { NE=1,NW=2,SE=4,SW=8 }
		/// <summary>
		/// The constructor clears this and sets each corner from its own random draw.
		/// </summary>
		CornersIntact mCornersIntactFlags=CornersIntact.NE|CornersIntact.NW;
		/// <summary>
		/// One texture column per wall, indexed 0 to 3 in the order Draw passes them.
		/// </summary>
		int[] mWallVariants=new int[4];

		static Broch()
		{
			int randomIndex=1;
			// Builds the tower animation with 64x64 frames, matching the cell size GetWallSrcRect
			// cuts from.
			mTowerWall=Animation.FromInitData(new AnimInitData("tower",new Size(64,64),randomIndex,1,1,true));
		}


		public Broch(string typename,Vector3f pos,GameWorld world) : base(typename,pos,world)
		{
            BillboardResFactor = 4;

			mCornersIntactFlags=0;
			if(World.RNG.RandomBool()) mCornersIntactFlags|=CornersIntact.NE;
			if(World.RNG.RandomBool()) mCornersIntactFlags|=CornersIntact.NW;
			if(World.RNG.RandomBool()) mCornersIntactFlags|=CornersIntact.SE;
			if(World.RNG.RandomBool()) mCornersIntactFlags|=CornersIntact.SW;

			// Each wall gets a column index from World.RNG.Next(4), used as the x cell in
			// GetWallSrcRect.
			for(int i=0 ; i<4 ; i++) mWallVariants[i]=World.RNG.Next(4);
		}

		public override void Draw()
		{
			base.Draw();

			mWallColor=World.ClutManager.GetColor(InitData.ColorName);

			//Infront of walls
			DrawWall(Position+new Vector3f(0f,0.5f,+0f),Vector3f.UnitX,new Vector3f(0f,-0.1f,3f),0,mCornersIntactFlags&CornersIntact.NE,mCornersIntactFlags&CornersIntact.NW);
			// Each wall sits half a tile from the centre and is passed the two corners at its
			// ends. Its up vector leans 0.1 toward the centre and has z of +3.
			DrawWall(Position+new Vector3f(0f,-0.5f,0f),Vector3f.UnitX,new Vector3f(0f,+0.1f,3f),1,mCornersIntactFlags&CornersIntact.SE,mCornersIntactFlags&CornersIntact.SW);
			DrawWall(Position+new Vector3f(0.5f,0f,0f),Vector3f.UnitY,new Vector3f(-0.1f,0f,3f),2,mCornersIntactFlags&CornersIntact.NE,mCornersIntactFlags&CornersIntact.SE);
			DrawWall(Position+new Vector3f(-0.5f,0f,0f),Vector3f.UnitY,new Vector3f(+0.1f,0f,3f),3,mCornersIntactFlags&CornersIntact.NW,mCornersIntactFlags&CornersIntact.SW);

			//Behind walls
			if(World.Player.IsOnMap())
			{
				// The back walls repeat the front walls with z of -3 in the up vector.
				DrawWall(Position+new Vector3f(0f,0.5f,+0f),Vector3f.UnitX,new Vector3f(0f,-0.1f,-3f),0,mCornersIntactFlags&CornersIntact.NE,mCornersIntactFlags&CornersIntact.NW);
				DrawWall(Position+new Vector3f(0f,-0.5f,0f),Vector3f.UnitX,new Vector3f(0f,+0.1f,-3f),1,mCornersIntactFlags&CornersIntact.SE,mCornersIntactFlags&CornersIntact.SW);
				DrawWall(Position+new Vector3f(0.5f,0f,0f),Vector3f.UnitY,new Vector3f(-0.1f,0f,-3f),2,mCornersIntactFlags&CornersIntact.NE,mCornersIntactFlags&CornersIntact.SE);
				DrawWall(Position+new Vector3f(-0.5f,0f,0f),Vector3f.UnitY,new Vector3f(+0.1f,0f,-3f),3,mCornersIntactFlags&CornersIntact.NW,mCornersIntactFlags&CornersIntact.SW);
			}
		}

		private void DrawWall(Vector3f pos,Vector3f right,Vector3f up,int i,CornersIntact cornerIntact1,CornersIntact cornerIntact2)
		{
			//Texture
			TextureHandle h = mTowerWall.TextureHandle;

			//Source rect
			Rectangle srcrect;
			// Turns the two corner flags into booleans so they select the cap row.
			bool flipped=GetWallSrcRect(i,cornerIntact1!=0,cornerIntact2!=0,out srcrect);

			//Texture width and height in world units
			float width=(float)srcrect.Width/(float)GameWorld.PixelsPerTile/BillboardResFactor;
			// For example, a 64-pixel cell with BillboardResFactor 4 spans 16/PixelsPerTile world
			// units.
			float height=(float)srcrect.Height/(float)GameWorld.PixelsPerTile/BillboardResFactor;

			//UVs
			float left=srcrect.Left+UvMargin;
			// Texture coordinates stay in pixels, inset by UvMargin on each side.
			float right0=srcrect.Right-UvMargin;

			// Swapping left and right mirrors the texture horizontally.
			if(flipped)
			{float t=right0;right0=left;left=t; }

			float top=srcrect.Top+UvMargin;
			float bottom=srcrect.Bottom-UvMargin;

			//Vertices
			verts[0]=pos-right*(width/2);
			// The quad is centred on pos along right. Vertices run top-left, top-right,
			// bottom-right, bottom-left, matching the texcoord order below.
			verts[1]=pos+right*(width/2);

			verts[0]+=up*height;
			verts[1]+=up*height;

			verts[2]=verts[1];
			verts[2]-=up*height;
			verts[3]=verts[0];
			verts[3]-=up*height;

			//Tex coords
			texcoords[0].X=left;
			texcoords[0].Y=top;
			texcoords[1].X=right0;
			texcoords[1].Y=top;
			texcoords[2].X=right0;
			texcoords[2].Y=bottom;
			texcoords[3].X=left;
			texcoords[3].Y=bottom;

			//Colours
			colors[0]=mWallColor;
			colors[1]=mWallColor;
			colors[2]=mWallColor;
			colors[3]=mWallColor;

			//Draw tile
			Batcher.Instance.Draw(h.crc,verts,texcoords,colors);
		}

		private bool GetWallSrcRect(int i,bool cornerIntact1,bool cornerIntact2,out Rectangle srcrect)
		{
			//Random wall
			int randomtile=mWallVariants[i];

			//Corner caps
			int k=(cornerIntact1?1:0)+(cornerIntact2?2:0);
			// Column comes from the wall variant, row from the corner caps. For example, variant 2
			// with only the second corner intact gives k=2, so x=128 and y=128.
			srcrect=new Rectangle(randomtile*64,k*64,64,64);

			return false;
		}
	}
}
