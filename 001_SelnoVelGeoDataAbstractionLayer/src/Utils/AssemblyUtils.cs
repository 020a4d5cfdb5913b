using System.IO;
using System.Reflection;

namespace SelnoVel.Utils
{
    public class AssemblyUtils
    {
        public static string getAssemblyDirectory(Assembly assembly)
        {
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
