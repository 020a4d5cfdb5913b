/*
 * Maps a table-driven numbering of major tiles, split into a 4 by 4 grid of minor tiles, to and
 * from lower-left coordinates and grid offsets, and builds or parses the zip file names that carry
 * those numbers. The constructor expands the row table once into a flat list of every valid major
 * tile number. getMajorOffset turns a coordinate into integer offsets, and the file-name builders
 * turn those offsets back into a tile number through the same table. getLowerLeftCoord does the
 * reverse, going from a tile number to its row and column.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SelnoVel.GeoTools
{
    class PiemonteTileNumberingScheme
    {
        /// <summary>
        /// Built once by the constructor and returned by reference from getMajorTileNumberList, so
        /// a caller that changes it changes it for this instance.
        /// </summary>
        List<int> _majorTileNumberList;

        readonly int TILE_START_COLUMN = 0;

        /// <summary>
        /// Each row gives the first tile number, the count of tiles on the row, the row's column
        /// shift and the row's vertical index, read through the four index constants below.
        /// </summary>
        readonly int[,] MAJOR_TILE_NUMBERS = new int[,] {{242, 4, 2, 0},
                                                         {224, 5, 1, 1},
                                                         {207, 8, 1, 2},
                                                         {189, 8, 1, 3},
                                                         {171, 8, 1, 4},
                                                         {152, 8, 0, 5},
                                                         {132, 7, 1, 6},
                                                         {112, 6, 2, 7},
                                                         {92,  4, 4, 8},
                                                         {71,  3, 4, 9},
                                                         {51,  3, 5, 10},
                                                         {35,  2, 5, 11},
                                                         {19,  2, 5, 12}
                                                        };



        readonly double X_ORIGIN = 6 + 20.0 / 60.0;
        readonly double Y_ORIGIN = 44;

        readonly double X_TILE_SIZE = 1.0 / 3.0;
        readonly double Y_TILE_SIZE = 0.2;

        readonly int TILE_NUMBERS_ON_ROW = 1;

        readonly int TILE_X_OFFSET = 2;
        readonly int TILE_Y_OFFSET = 3;

        readonly int X_NR_MINOR_TILES = 4;
        readonly int Y_NR_MINOR_TILES = 4;



        /// <summary>
        /// The constructor fills the list right away, so getMajorTileNumberList never returns null.
        /// </summary>
        public PiemonteTileNumberingScheme()
        {
            createMajorTileNumberList();
        
        }


        public List<int> getMajorTileNumberList()
        {
            return _majorTileNumberList;
        
        }


        /// <summary>
        /// Example: tile 225 falls in row 1 (224 to 228), so it is column 1 with shift 1, giving x
        /// = X_ORIGIN + 2/3 and y = 44 + 1 * 0.2 = 44.2.
        /// </summary>
        public void getLowerLeftCoord(int majorTile, out double x, out double y)
        {
            int iRowNr = getRow(majorTile);

            int iColumNr = majorTile - MAJOR_TILE_NUMBERS[iRowNr, TILE_START_COLUMN];

            x = X_ORIGIN + (MAJOR_TILE_NUMBERS[iRowNr, TILE_X_OFFSET] + iColumNr) * X_TILE_SIZE;
            y = Y_ORIGIN + MAJOR_TILE_NUMBERS[iRowNr, TILE_Y_OFFSET] * Y_TILE_SIZE;
        
        }

        /// <summary>
        /// minorTile must be 1 to 16, and it is checked only after the major tile has been
        /// resolved, so an invalid major tile throws first.
        /// </summary>
        public void getLowerLeftCoord(int majorTile, int minorTile, out double x, out double y)
        {
            // get lower left corner of major tile
            getLowerLeftCoord(majorTile, out x, out y);

            // calculate minor tile offset
            if (minorTile < 1 || minorTile > X_NR_MINOR_TILES * Y_NR_MINOR_TILES)
                throw new Exception(String.Format("getLowerLeftCoord(): Invalid minorTile {0}", minorTile));

            // Both counts are 4. Minor 1 gives column 0 and row 3, which is the top-left cell, and
            // minor 16 gives column 3 and row 0, which is the bottom-right cell, because rows are
            // counted upward from the major tile's lower edge.
            int iColum = (minorTile - 1) % Y_NR_MINOR_TILES;
            int iRow = (Y_NR_MINOR_TILES - 1 ) - (minorTile - 1) / Y_NR_MINOR_TILES;

            // the numbering of the minor tiles happens from the left to the right, from the top to the bottom
            x = x + iColum * (X_TILE_SIZE / X_NR_MINOR_TILES);
            y = y + iRow * (Y_TILE_SIZE / Y_NR_MINOR_TILES);
        }

        public void getMajorTileSize(out double x, out double y)
        {
            x = X_TILE_SIZE;
            y = Y_TILE_SIZE;
        }

        public void getMinorTileSize(out double x, out double y)
        {
            // the minor tiles have the same size as the major tile/ nr of minor tiles
            x = X_TILE_SIZE / X_NR_MINOR_TILES;
            y = Y_TILE_SIZE / Y_NR_MINOR_TILES;
        
        }

        /// <summary>
        /// Takes the three characters after the first "_f", so "DTM10_f225.zip" gives 225. Fewer
        /// than three characters, or any non-digits, make Substring or Convert throw.
        /// </summary>
        public void parseMajorTile(String fileName, out int majorTile)
        {
            int iFs = fileName.IndexOf("_f");
            if (iFs >= 0)
            {
                String majorTileString = fileName.Substring(iFs + 2, 3);
                majorTile = Convert.ToInt32(majorTileString);
            }

            else throw new Exception(String.Format("parseMajorTile(): Cant parse from file name {0}", fileName));
        
        }

        /// <summary>
        /// Reads two three-character fields after the first "_s". For "CTR_s225160.zip" this gives
        /// major 225 and minor "160" / 10 = 16, which undoes the times-ten in getRasterFileName.
        /// </summary>
        public void parseMinorTile(String fileName, out int majorTile, out int minorTile)
        {
            int iFs = fileName.IndexOf("_s");
            if (iFs >= 0)
            {
                String majorTileString = fileName.Substring(iFs + 2, 3);

                majorTile = Convert.ToInt32(majorTileString);

                string minorTileString = fileName.Substring(iFs + 5, 3);

                minorTile = Convert.ToInt32(minorTileString)/10 ;
            }
                        
            else throw new Exception(String.Format("parseMinorTile(): Cant parse from file name {0}", fileName));
        
        }

        /// <summary>
        /// Floor is used instead of truncation so that points left of or below the origin give -1
        /// rather than 0. For example, an x of X_ORIGIN + 0.7 gives 2.1 tile widths, which becomes
        /// offset 2.
        /// </summary>
        public void getMajorOffset( double x, double y, out int xMajorTileOffset, out int yMajorTileOffset )
        {
            double dTemp = (x - X_ORIGIN) / X_TILE_SIZE;
            dTemp = Math.Floor(dTemp) ;
            xMajorTileOffset = (int)dTemp;
            
            dTemp = (y - Y_ORIGIN) / Y_TILE_SIZE;
            dTemp = Math.Floor(dTemp);
            yMajorTileOffset = (int)dTemp;
        
        }


        /// <summary>
        /// The minor number is written times ten in three digits, so minor 16 becomes "160" and
        /// minor 1 becomes "010".
        /// </summary>
        public string getRasterFileName(int xMajorTileOffset, int yMajorTileOffset, int minorTile)
        {
            String fileName = String.Format("CTR_s{0:D3}{1:D3}.zip", getMajorTile(xMajorTileOffset, yMajorTileOffset), minorTile * 10);

            return fileName;
        }

        public string getDemFileName(int xMajorTileOffset, int yMajorTileOffset)
        {

            String fileName = String.Format("DTM10_f{0:D3}.zip", getMajorTile(xMajorTileOffset, yMajorTileOffset));
            return fileName;
        }

        public string getVectorFileName(int xMajorTileOffset, int yMajorTileOffset)
        {
            String fileName = String.Format("CTRN50_f{0:D3}.zip", getMajorTile(xMajorTileOffset, yMajorTileOffset));
            return fileName;
        }

        /// <summary>
        /// This is the inverse of getLowerLeftCoord. The y offset is used directly as a row index,
        /// so it must be 0 to 12 or the array access throws. For example, offsets (2, 1) give 224 +
        /// 2 - 1 = 225.
        /// </summary>
        private int getMajorTile(int xMajorTileOffset, int yMajorTileOffset)
        {
            int iMajorStart = MAJOR_TILE_NUMBERS[yMajorTileOffset, TILE_START_COLUMN];

            int iMajorTile = iMajorStart + xMajorTileOffset - MAJOR_TILE_NUMBERS[yMajorTileOffset, TILE_X_OFFSET];

            return iMajorTile;
        }
       
        /// <summary>
        /// A linear scan over the half-open range [start, start + count) of each row. A number
        /// outside every row throws.
        /// </summary>
        private int getRow(int majorTile)
        {
            for (int ii = 0; ii < MAJOR_TILE_NUMBERS.GetLength(0); ii++)
            {
                int iStart = MAJOR_TILE_NUMBERS[ii, TILE_START_COLUMN];
                int iEnd = iStart + MAJOR_TILE_NUMBERS[ii, TILE_NUMBERS_ON_ROW];
                if (majorTile >= iStart && majorTile < iEnd)
                    return ii;
            }

            throw new Exception(String.Format("getRow(): Invalid majorTile number {0}", majorTile));
        
        }

        /// <summary>
        /// Adds each row's numbers in row order. Row 0, for example, contributes 242 to 245.
        /// </summary>
        private void createMajorTileNumberList()
        {
            _majorTileNumberList = new List<int>();

            for (int ii = 0; ii < MAJOR_TILE_NUMBERS.GetLength(0); ii++)
            {
                int iStart = MAJOR_TILE_NUMBERS[ii, TILE_START_COLUMN];
                int iEnd = iStart + MAJOR_TILE_NUMBERS[ii, TILE_NUMBERS_ON_ROW];

                for (int jj = iStart; jj < iEnd; jj++)
                    _majorTileNumberList.Add(jj);

            } 
        }

    

    }
}
