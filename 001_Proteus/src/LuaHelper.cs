/*
 * Sets up Lua script environments. InitLua creates an interpreter, loads the default assemblies
 * and lets the caller register its functions and types through regFunc. It then resolves the
 * script path through the mod lookup and runs the file. Any error shows a message box naming the
 * script instead of propagating.
 */
using System;
using LuaInterface;
using System.Reflection;
using System.Windows.Forms;

namespace Proteus
{
	public class LuaHelper
	{
		public static void LoadDefaultAssemblies(Lua lua)
		{
			lua.DoString("luanet.load_assembly(\"Proteus\");");
			lua.DoString("luanet.load_assembly(\"Tianxia\");");
			lua.DoString("luanet.load_assembly(\"Jalromex\");");
			lua.DoString("luanet.load_assembly(\"System.Drawing\");");
		}

		public static void RegisterFunction(Lua lua, object o, string methodName)
		{
			// The Lua function takes the method's own name. The method is looked up by that name
			// on the object's runtime type.
			lua.RegisterFunction(methodName, o, o.GetType().GetMethod(methodName));
		}

		public static void RegisterType(Lua lua, string fullDotNetTypeName)
		{
			// Example: "System.Drawing.Color" becomes the Lua global Color. A name with no dot is
			// used whole, since LastIndexOf returns -1.
			int lastIdx = fullDotNetTypeName.LastIndexOf('.');
			string luaTypeName = fullDotNetTypeName.Substring(lastIdx+1);
			RegisterType(lua,luaTypeName,fullDotNetTypeName);
		}

		public static void RegisterType(Lua lua, string luaTypeName, string fullDotNetTypeName)
		{
			lua.DoString(luaTypeName + " = luanet.import_type(\"" + fullDotNetTypeName + "\");");
		}

		public delegate void LuaRegistrationFunction(object target, Lua lua);

		public static void InitLua(object target, LuaRegistrationFunction regFunc, string filename)
		{
			try
			{
				Lua lua = new Lua();

				LoadDefaultAssemblies(lua);
				regFunc(target, lua);

				filename = Jalromex.Core.Game.Instance.ModLookup.fixPath(filename);
				lua.DoFile(filename);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Script error in " + filename);
			}
		}
	}
}
