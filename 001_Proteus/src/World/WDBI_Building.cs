/*
 * Database entry for a building, holding its billboard animation, model name, tint name and an
 * optional special-object type.
 */
using System;

using Jalromex.Animationery;

namespace Proteus.World
{
	public class WDBI_Building : WorldDatabaseItem
	{
		public AnimInitData Billboard;
		public string Model;
		public string ColorName = "gen_tint";

		private SpecialObjectType mSpecial;

		public WDBI_Building( string name ) : base( name ) { }
		
		public SpecialObjectType Special {
			get { return mSpecial; }
		}

		/// <summary>
		/// Enum.Parse throws when the name matches no SpecialObjectType member.
		/// </summary>
		public void SetSpecial( string name ) {
			mSpecial = (SpecialObjectType)Enum.Parse( typeof( SpecialObjectType ), name );
		}

	}
}
