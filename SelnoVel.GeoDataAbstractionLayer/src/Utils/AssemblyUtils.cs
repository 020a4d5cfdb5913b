using System;
using System.IO;
using System.Reflection;

namespace SelnoVel.Utils
{
    public class AssemblyUtils
    {
        /// <summary>
        /// The folder of the assembly; the application's folder when a native host started the
        /// process and there is no entry assembly (null).
        /// </summary>
        public static string getAssemblyDirectory(Assembly assembly)
        {
            if (assembly == null)
            {
                return AppDomain.CurrentDomain.BaseDirectory;
            }
            return Path.GetDirectoryName(assembly.Location);
        }
    }
}
