using System;
using System.IO;
using System.Linq;

namespace Jalromex.Core
{
	/// <summary>
	/// Finds the file a resource path means. The code spells folders in more than one case
	/// ("resources/" and "Resources/") and sometimes with a backslash, and Linux folds neither.
	/// </summary>
	public class ModLookup
	{
		/// <summary>
		/// Returns the path with '/' separators and each part spelt as on disk, matching case only
		/// where the exact spelling does not exist. Parts that match nothing are kept as given.
		/// </summary>
		public string fixPath(string path)
		{
			path = path.Replace('\\', '/');
			if (File.Exists(path))
			{
				return path;
			}

			string found = path.StartsWith("/") ? "/" : "";
			foreach (string part in path.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string dir = found == "" ? "." : found;
				string match = null;
				if (part != "." && part != ".." && Directory.Exists(dir) && !File.Exists(Path.Combine(dir, part)) && !Directory.Exists(Path.Combine(dir, part)))
				{
					match = Directory.GetFileSystemEntries(dir).Select(Path.GetFileName)
						.FirstOrDefault(name => string.Equals(name, part, StringComparison.OrdinalIgnoreCase));
				}
				found = Path.Combine(found, match ?? part);
			}
			return found;
		}
	}
}
