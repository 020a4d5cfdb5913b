// Stand-in for the CartoType renderer, which is not served: the members the project calls. It
// renders nothing; the view's bitmap is plain, filled with the background colour of the style
// sheet (the root's background attribute, white without one). A file it is given must exist.
using System;
using System.Drawing;
using System.IO;
using System.Xml.Linq;

namespace CartoType
{
    public enum Result { NoError = 0, ErrorNotFound = 2 }

    public enum CoordType { COORD_DEGREE, COORD_MERCATOR }

    public class Framework
    {
        private readonly int _width;
        private readonly int _height;
        private readonly Color _background = Color.White;

        public Framework(string mapFile, string styleFile, string fontFile, int width, int height)
        {
            foreach (string file in new[] { mapFile, styleFile, fontFile })
            {
                if (!File.Exists(file))
                {
                    throw new FileNotFoundException("Framework(): Can't open " + file, file);
                }
            }
            XAttribute background = XDocument.Load(styleFile).Root.Attribute("background");
            if (background != null)
            {
                _background = ColorTranslator.FromHtml(background.Value);
            }
            _width = width;
            _height = height;
        }

        public Result LoadFont(string fontFile)
        {
            return File.Exists(fontFile) ? Result.NoError : Result.ErrorNotFound;
        }

        public Result SetResolutionDpi(int dpi)
        {
            return Result.NoError;
        }

        public Result SetScaleDenominator(double scale)
        {
            return Result.NoError;
        }

        public Result SetViewCenter(double x, double y, CoordType coordType)
        {
            return Result.NoError;
        }

        public Bitmap MapBitmap()
        {
            Bitmap bitmap = new Bitmap(_width, _height);
            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(_background);
            }
            return bitmap;
        }
    }
}
