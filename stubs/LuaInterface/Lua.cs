// Stand-in for the LuaInterface library: the Lua class the game uses, handed on to NLua's Lua
// (Lua 5.4 through KeraLua). NLua's state already offers luanet.load_assembly and
// luanet.import_type to scripts.
using System;
using System.Reflection;

namespace LuaInterface
{
	public class Lua
	{
		// Scripts load framework assemblies by short name (luanet.load_assembly("System.Drawing")),
		// which NLua finds only once they are loaded; look such a name up by partial name.
		static Lua()
		{
			AppDomain.CurrentDomain.AssemblyResolve += (sender, args) => Assembly.LoadWithPartialName(args.Name);
		}

		readonly NLua.Lua mLua = new NLua.Lua();

		public void DoString(string chunk)
		{
			mLua.DoString(chunk);
		}

		public void DoFile(string fileName)
		{
			mLua.DoFile(fileName);
		}

		public void RegisterFunction(string path, object target, MethodBase function)
		{
			mLua.RegisterFunction(path, target, function);
		}
	}
}
