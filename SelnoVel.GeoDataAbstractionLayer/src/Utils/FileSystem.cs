using System.IO;
using System.Linq;

namespace SelnoVel.Utils
{
    public class FileSystem
    {
        private static readonly string[] SHAPE_FILE_EXTENSIONS = { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".sbn", ".sbx", ".qix" };

        /// <summary>
        /// The full paths of the files in the folder (not its sub folders) that match one of the
        /// '|'-separated patterns, e.g. "*.ecw|*.jp2".
        /// </summary>
        public static string[] GetFilesInDirectory(string dir, string patterns)
        {
            return patterns.Split('|').SelectMany(pattern => Directory.GetFiles(dir, pattern.Trim())).Distinct().ToArray();
        }

        /// <summary>
        /// Deletes the shape file together with its companion files of the same name.
        /// </summary>
        public static void deleteShapeFile(string shapeFile)
        {
            foreach (string extension in SHAPE_FILE_EXTENSIONS)
            {
                string file = Path.ChangeExtension(shapeFile, extension);
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
        }
    }
}
