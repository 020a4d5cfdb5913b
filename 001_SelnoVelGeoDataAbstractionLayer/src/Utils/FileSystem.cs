using System.IO;

namespace SelnoVel.Utils
{
    public class FileSystem
    {
        private static readonly string[] SHAPE_FILE_EXTENSIONS = { ".shp", ".shx", ".dbf", ".prj", ".cpg", ".sbn", ".sbx", ".qix" };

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
