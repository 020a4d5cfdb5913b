/*------------------------------------------------------------------------------
 * description:
 * ------------
 * This is the ArcViewAsciiRaster class with its dedicated methods
 *----------------------------------------------------------------------------*/
using System;
using System.IO;
using System.Globalization;
using System.Reflection;
using System.Drawing.Imaging;
using log4net;

namespace SelnoVel.GeoTools
{
   /// <summary>
   /// Class ArcViewAsciiRaster is representation of an ARCVIEW ASCII RASTER file
   /// </summary>
   internal class ArcViewAsciiRaster
   {
      #region members ..............................................................

      // The logger, log4net
      private static readonly ILog                    _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      // Tags, as they appear in the file content
      private const int                               N_COLS_TAG = 0;
      private const int                               N_ROWS_TAG = 1;
      private const int                               X_LL_CENTER = 2;
      private const int                               Y_LL_CENTER = 3;
      private const int                               CELL_SIZE = 4;
      private const int                               NO_DATA_VALUE = 5;
      
      /// <summary>
      /// The array order must match the index constants above, as parseTag looks the tag names up
      /// by those indices.
      /// </summary>
      private readonly string[]                       ARC_VIEW_ASCII_RASTER_TAGS = new string[6] { "ncols",      // Index 0
                                                                                                 "nrows",          // Index 1
                                                                                                 "xllcenter",      // Index 2
                                                                                                 "yllcenter",      // Index 3
                                                                                                 "cellsize",       // Index 4
                                                                                                 "nodata_value" }; // Index 5

      // The parsed file
      private string                                  _file;
      
      // The EPSG the ARCVIEW ASCII RASTER is converted to or of its origin
      private int                                     _epsg;
      
      // Tag - N_COLS
      private int                                     _ncols = 0;
      
      // Tag - N_ROWS
      private int                                     _nrows = 0;

      // Tag - X_LL_CENTER, NaN until parsed, as zero is a valid coordinate
      private double                                  _xllcenter = double.NaN;

      // Tag - Y_LL_CENTER
      private double                                  _yllcenter = double.NaN;

      // Tag - CELL_SIZE
      private double                                  _cellsize = 0;

      // Tag - NO_DATA_VALUE
      private int                                     _nodata_value = 0;
    
      #endregion
         

      #region constructor ..........................................................

      /// <summary>
      /// Constructor of class ArcViewAsciiRaster
      /// </summary>
      public ArcViewAsciiRaster(string file, int epsg)
      {
         // Test, if file exists
         if (!File.Exists (file))
         {
            throw new Exception(string.Format ("ArcViewAsciiRaster(): File {0} doesn't exist", file));
         }

         _file = file;
         _epsg = epsg;

         // Parse georeferencing info
         parseGeoreferencingInfo ();

         if (!checkGeoreferencingInfo())
         {
            throw new Exception(string.Format ("ArcViewAsciiRaster(): Can't parse relevant georeferencing info", file));
         }
      }

      #endregion


      #region methods ..............................................................

      /// <summary>
      /// Method parses the given tag and applies the tag content to member variables
      /// </summary>
      private void parseTag(string tag, string content)
      {
         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [N_COLS_TAG])
         {
            // Header values that aren't numbers make Convert throw, which leaves the constructor
            // with that exception.
            _ncols = Convert.ToInt32(content);
            return;
         }

         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [N_ROWS_TAG])
         {
            _nrows = Convert.ToInt32(content);
            return;
         }

         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [X_LL_CENTER])
         {
            _xllcenter = Convert.ToDouble(content, CultureInfo.InvariantCulture);
            return;
         }

         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [Y_LL_CENTER])
         {
            _yllcenter = Convert.ToDouble(content, CultureInfo.InvariantCulture);
            return;
         }

         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [CELL_SIZE])
         {
            _cellsize = Convert.ToDouble(content, CultureInfo.InvariantCulture);
            return;
         }
         
         if (tag == ARC_VIEW_ASCII_RASTER_TAGS [NO_DATA_VALUE])
         {
            _nodata_value = Convert.ToInt32(content);
            return;
         }
      }

      /// <summary>
      /// Method parses ARCVIEW ASCII RASTER and stores relevant info for georeferencing
      /// </summary>
      private void parseGeoreferencingInfo()
      {
      	using (StreamReader sr = new StreamReader (_file))
      	{
            string line;
            
            // Read file till its end
            while ((line = sr.ReadLine()) != null)
            {
               // Only lines, that are short enough for a worth parsing should be parsed
               if (line.Length >= 400)
               {
                  // Lines of 400 characters or more are skipped, as they are taken to be data rows
                  // rather than header lines.
                  continue;
               }

               // Parts may be separated by more then one space
               string[] parts;
               
               // Splitting on spaces with empty entries removed handles runs of spaces; tabs are
               // not separators here.
               parts = line.Split (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
               
               // Only lines of exactly a name and a value are considered, so short data rows with
               // two values also reach parseTag and are ignored there unless the first value
               // equals a tag name.
               if (parts.Length != 2)
               {
                  continue;
               }
               
               // Tag names are compared exactly, so a header written in other letter case is not
               // recognised.
               string tag = parts [0].Trim(' ');
               string content = parts [1].Trim(' ');
               
               // Parse tag
               parseTag(tag, content);
            }
      	}
      }

      /// <summary>
      /// Method checks, if ARCVIEW ASCII RASTER contains all relevant information
      /// </summary>
      private bool checkGeoreferencingInfo()
      {
         // Test, if special ARCVIEW ASCII RASTER values got successful parsed out

         if (_ncols == 0)
         {
            // End of method execution
            return false;
         }

         // Each required value is tested against its default, zero or NaN for the coordinates.
         if (_nrows == 0)
         {
            // End of method execution
            return false;
         }

         if (double.IsNaN(_xllcenter))
         {
            // End of method execution
            return false;
         }
   
         if (double.IsNaN(_yllcenter))
         {
            // End of method execution
            return false;
         }
   
         // The no data value is not checked, as zero is a valid value for it.
         if (_cellsize == 0)
         {
            // End of method execution
            return false;
         }
   
         // End of method execution
         return true;
      }

      #endregion
      
      #region properties ...........................................................

      public int ncols
      {
         get
         {
            return _ncols;
         }
      }

      public int nrows
      {
         get
         {
            return _nrows;
         }
      }

      public double xllcenter
      {
         get
         {
            return _xllcenter;
         }
      }

      public double yllcenter
      {
         get
         {
            return _yllcenter;
         }
      }

      public double cellsize
      {
         get
         {
            return _cellsize;
         }
      }

      #endregion
   }
}
