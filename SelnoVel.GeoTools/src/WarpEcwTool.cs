/*
 * Reprojects a large ECW or JPEG2000 raster by cutting it into fixed-size tiles, warping each tile
 * separately with GDAL and merging the warped tiles through a VRT into the target file. execute
 * copies its arguments into fields and checks the source. process then opens the source, settles
 * the source EPSG code and picks the output format, and processMap runs the extract, warp and
 * merge loop. The tile methods read shared fields (_ecwFile, the extraction window
 * _xOrigin/_yOrigin/_xSize/_ySize and the tile sizes), so setExtentData and
 * calculateRecommendedTileSize must run before them. Intermediate files that already exist are
 * reused, so a run that stops with an exception picks up from the existing files when it is
 * started again.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.ComponentModel.DataAnnotations;

using log4net;

using SelnoVel.GeoDataAbstractionLayer;
using static SelnoVel.GeoDataAbstractionLayer.GDALTypes;
using SelnoVel.DotNetProj4;
using SelnoVel.DotNetEcwLib;
using SelnoVel.ImageHelpers;
using SelnoVel.Utils;

#pragma warning disable 1591

namespace SelnoVel.GeoTools
{
	/// <summary>
	/// A tool driven through execute; its private methods share state through instance fields, so
	/// one instance should not run two executions at once.
	/// </summary>
	public class WarpEcwTool : BaseTool
	{
		#region Constants

		/// <summary>
		/// The constructor stores this value in the base class's _toolCommandLine.
		/// </summary>
		private const string TOOL_COMMAND_LINE = "/warpEcw";

		#endregion Constants

		#region Fixed Attributes

		/// <summary>
		/// Subdirectory next to the target file that holds extracted and warped tiles; processMap
		/// deletes it recursively after a successful merge.
		/// </summary>
		private readonly String TEMP_DIR="Temp";

		#endregion Fixed Attributes

		/// <summary>
		/// Constructor
		/// </summary>
		/// <param name="onActionIndicationHandler">delegate for an action finished callback, can be set to null</param>
		/// <param name="onProgressIndicationHandler">delegate for an progress callbac, can be set to null</param>
		public WarpEcwTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler)
		{
			_toolCommandLine = TOOL_COMMAND_LINE;
		}

		/// <summary>
		/// Reprojects an ECW file to a new target projection. 
		/// In contrast to GDAL this tool can reproject raster maps of unlimited size
		/// </summary>
		/// <param name="sourceFile">A ECW source raster map to be reprojected.</param>
		/// <param name="sourceEpsg">The EPSG projection code of the souurce raster map. If the parameter is 0, the EPSG projection code is read out of the ECW source raster map file.</param>
		/// <param name="sourceNoData">A raster value, that represents absence of data.</param>
		/// <param name="targetFile">The reprojected ECW target raster map file.</param>
		/// <param name="targetEpsg">The desired EPSG projection code for the reprojected ECW target raster map.</param>
		/// <param name="targetPixelSize">The desired pixel size in meters.</param>
		/// <param name="resamplingAlgorithm">The resampling algorithme to be applied.</param>
		/// <param name="ulx">Upper left longitude in WGS84 and decimal degree.</param>
		/// <param name="uly">Upper left latitude in WGS84 and decimal degree.</param>
		/// <param name="lrx">Lower right longitude in WGS84 and decimal degree.</param>
		/// <param name="lry">Lower right latitude in WGS84 and decimal degree.</param>
		/// <returns>0 on success
		/// 2 when called with wrong parameterization
		/// 4 when an exception occurred
		/// 5 when the source file can't be opened</returns>
		[Display(Description="Reprojects an ECW file to a new target projection. In contrast to GDAL this tool can reproject raster maps of unlimited size")]
		public int execute(
			[Display(Description="A ECW source raster map to be reprojected.", GroupName="File=ecw,jp2")]
			String sourceFile,
			[Display(Description="The EPSG projection code of the souurce raster map. If the parameter is 0, the EPSG projection code is read out of the ECW source raster map file.")]
			int sourceEpsg,
			[Display(Description="A raster value, that represents absence of data.")]
			int sourceNoData,
			[Display(Description="The reprojected ECW target raster map file.", GroupName="File=ecw,jp2")]
			String targetFile,
			[Display(Description="The desired EPSG projection code for the reprojected ECW target raster map.")]
			int targetEpsg,
			[Display(Description="The desired pixel size in meters.")]
			double targetPixelSize,
			[Display(Description="The resampling algorithme to be applied.")]
			ResamplingAlgorithm resamplingAlgorithm,
			[Display(Description="Upper left longitude in WGS84 and decimal degree.")]
			double ulx,
			[Display(Description="Upper left latitude in WGS84 and decimal degree.")]
			double uly,
			[Display(Description="Lower right longitude in WGS84 and decimal degree.")]
			double lrx,
			[Display(Description="Lower right latitude in WGS84 and decimal degree.")]
		double lry)
		{
			executionStarted();

			// The private methods read these fields rather than parameters, so every call
			// overwrites the field defaults before any work starts.
			_sourceFile = sourceFile;
			_sourceEpsg = sourceEpsg;
			_sourceNoData = sourceNoData;
			_targetFile = targetFile;
			_targetEpsg = targetEpsg;
			_targetPixelSize = targetPixelSize;
			_resamplingAlgorithm = resamplingAlgorithm;

			_ulx = ulx;
			_uly = uly;
			_lrx = lrx;
			_lry = lry;

			// Argument checking runs outside the try block, so a missing or wrongly named source
			// file yields ERROR_PARAMETER_VERIFICATION and never ERROR_EXCEPTION.
			if(!verifyArguments())
			{
				return ERROR_PARAMETER_VERIFICATION;
			}

			// The tile and merge methods report GDAL failures by throwing, and those exceptions
			// end up here as ERROR_EXCEPTION. The Temp directory is then left in place for a later
			// call to reuse.
			try
			{
				return process();
			}
			catch(Exception e)
			{
				_logger.ErrorFormat("execute(): Exception {0} ocurred!", e);
				return ERROR_EXCEPTION;
			}
		}

		#region Private methods

		/// <summary>
		/// An existing target is registered as output and counted as success without the source
		/// being opened. Otherwise the target directory is created before any tile work starts.
		/// </summary>
		private int process()
		{
			if(File.Exists(_targetFile))
			{
				_logger.InfoFormat("process(): Target file {0} exists already",_targetFile);
				addOutputFile(_targetFile);
				return 0;
			} 

			string path=Path.GetDirectoryName(_targetFile);
			if(!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			// A null reader means the source could not be opened, and the method returns
			// ERROR_FILE_CURRUPT.
			_ecwFile=EcwFileReader.Create(_sourceFile);
			if(null==_ecwFile)
			{
				_logger.ErrorFormat("process(): Not possible to open source file {0}", _sourceFile);
				return ERROR_FILE_CURRUPT;
			}
			// A zero argument takes the code stored in the file. If both codes are non-zero and
			// differ, the caller's code wins and only a warning is logged.
			if(_sourceEpsg==0)
			{
				_sourceEpsg=_ecwFile.epsg;
			}
			else if (_ecwFile.epsg!=0 && _ecwFile.epsg!=_sourceEpsg)
			{
				_logger.WarnFormat("process(): Contradictory epsg ({0} <--> {1}) information related to source file {2}", _ecwFile.epsg, _sourceEpsg, _sourceFile);
			}
			// The output format follows the source extension, not the target's. For example,
			// "Map.JP2" becomes "jp2" and gives JP2ECW; an "ecw" source, the only other kind
			// verifyArguments lets through, gives ECW.
			string extension=Path.GetExtension(_sourceFile);
			extension=extension.Replace(".","").ToLower();
			_outputFormat = (extension=="jp2"? RasterFormat.JP2ECW : RasterFormat.ECW);

			processMap();

			addOutputFile(_targetFile);
			return 0;
		}

		/// <summary>
		/// Always 4000 by 4000 pixels, whatever the source size.
		/// </summary>
		private void calculateRecommendedTileSize(out int xTileSize, out int yTileSize)
		{
			xTileSize=4000;
			yTileSize=4000;
		}

		/// <summary>
		/// For example, target C:\out\map.ecw with x=1, y=2 gives C:\out\Temp\map_x1_y2.ecw; tiles
		/// are named after the target, not the source.
		/// </summary>
		private string getTileName(int x, int y)
		{
			string tileFile=string.Format("{0}\\{1}\\{2}_x{3}_y{4}{5}",Path.GetDirectoryName(_targetFile), TEMP_DIR, Path.GetFileNameWithoutExtension(_targetFile), x, y, Path.GetExtension(_targetFile));
			return tileFile;
		}

		/// <summary>
		/// Clips a tile's bounds to the extraction window from setExtentData so that the last row
		/// and column of tiles do not reach past it.
		/// </summary>
		private void limitExtent(ref double minHorizontal, ref double maxHorizontal, ref double minVertical, ref double maxVertical)
		{
			double limitMinHorizontal=_xOrigin;
			double limitMaxHorizontal=_xOrigin+_xSize*_ecwFile.cellIncrementX;
			double limitMaxVertical=_yOrigin+_ySize*_ecwFile.cellIncrementY;
			double limitMinVertical=_yOrigin;
			// Example: origin 1000, _xSize 9500 and cellIncrementX 1 give a limit of 10500, so
			// tile x=2 (9000 to 13000) is cut to 9000 to 10500.
			if(minHorizontal<limitMinHorizontal)
			{
				minHorizontal=limitMinHorizontal;
			}
			if(maxHorizontal>limitMaxHorizontal)
			{
				maxHorizontal=limitMaxHorizontal;
			}
			// In this method minVertical must not lie below the window's bottom edge, and maxVertical
			// must not lie above its origin, which is the top edge. The window is the extract that
			// setExtentData computed, the whole map when no extent is given.
			if(minVertical<limitMaxVertical)
			{
				minVertical=limitMaxVertical;
			}
			if(maxVertical>limitMinVertical)
			{
				maxVertical=limitMinVertical;
			}
		}

		/// <summary>
		/// Returns an already extracted tile without calling GDAL. This is what lets an interrupted
		/// run continue.
		/// </summary>
		private string extractTile(int x, int y)
		{
			string tileFile=getTileName(x, y);
			string path=Path.GetDirectoryName(tileFile);
			if(!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			if(File.Exists(tileFile))
			{
				return tileFile;
			}

			GDALInterface gdalAccess=GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			// Bounds come from the tile index in source coordinates. Example: x=1, tile size 4000
			// and cellIncrementX 2.5 give origin+10000 to origin+20000.
			double minHorizontal = _xOrigin + x*_xTileSize*_ecwFile.cellIncrementX;
			double maxHorizontal = _xOrigin + (x+1)*_xTileSize*_ecwFile.cellIncrementX;
			double minVertical = _yOrigin + y*_yTileSize*_ecwFile.cellIncrementY;
			double maxVertical = _yOrigin + (y+1)*_yTileSize*_ecwFile.cellIncrementY;
			// The vertical arguments are swapped because extractTile names them the other way
			// round. Since the window origin is its top edge, minVertical here is the tile's top
			// edge, and maxVertical, moving away from the origin by cellIncrementY, is its bottom
			// edge; limitExtent receives that bottom edge as its minVertical.
			limitExtent(ref minHorizontal,ref maxHorizontal,ref maxVertical,ref minVertical);
			int result=gdalAccess.gdalTranslate(_sourceEpsg, _sourceFile, null, null, 
			                                    minHorizontal, 
			                                    maxHorizontal,  
			                                    maxVertical, 
		                                        minVertical, 
			                                           _outputFormat, 
			                                           tileFile, true, ColorTable.DEFAULT);
			// A non-zero GDAL result aborts the whole run through the exception handler in
			// execute.
			if(result!=0)
			{
				throw new Exception(string.Format("extractTile(): Can't extract file {0}", tileFile));
			}
			return tileFile;
		}

		/// <summary>
		/// Reprojects one tile into a GeoTIFF beside it, named &lt;tile&gt;_Warped.tif, from
		/// _sourceEpsg to _targetEpsg with the same pixel size on both axes.
		/// </summary>
		private string warpTile(string inputFile)
		{
			string outputFile=string.Format("{0}\\{1}_Warped.jp2",Path.GetDirectoryName(inputFile),Path.GetFileNameWithoutExtension(inputFile));
			// If a _Warped.jp2 already sits beside the tile, it is returned at once and the tile
			// is neither warped nor deleted.
			if(File.Exists(outputFile))
			{
				return outputFile;
			}
			string outputFile2=string.Format("{0}\\{1}_Warped.tif",Path.GetDirectoryName(inputFile),Path.GetFileNameWithoutExtension(inputFile));
			GDALInterface gdalAccess=GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
			// An existing .tif is reused. Because the tile is deleted afterwards, a rerun extracts
			// the tile again, finds the .tif and then deletes the tile once more.
			if(!File.Exists(outputFile2))
			{
				int result=gdalAccess.gdalWarp(_sourceEpsg, _targetEpsg, new double[1] {_sourceNoData}, new double[1] {0}, 0, false, false, 
				                                _resamplingAlgorithm, 0,0,0,0,
				                               inputFile, _targetPixelSize, _targetPixelSize, RasterFormat.GEOTIFF, 
				                                  outputFile2, false) ;
				if(result!=0)
				{
					throw new Exception(string.Format("warpTile(): Can't warp file {0}", inputFile));
				}
			}
			// The extracted tile is deleted only after a successful or reused warp, because a
			// failed warp throws first and leaves the tile for a retry.
			if(File.Exists(inputFile))
			{
				File.Delete(inputFile);
			}
			return outputFile2;
		}

		/// <summary>
		/// If the target already exists, it is returned without merging. Otherwise a fresh VRT
		/// mosaic of the warped tiles is built in _targetEpsg and then translated into the target
		/// in _outputFormat.
		/// </summary>
		private string mergeTiles(string[] tiles)
		{
			if(File.Exists(_targetFile))
			{
				return _targetFile;
			}

			string vrtName=string.Format("{0}\\{1}.vrt",Path.GetDirectoryName(_targetFile), Path.GetFileNameWithoutExtension(_targetFile));
			if(File.Exists(vrtName))
			{
				File.Delete(vrtName);
			}
			GDALInterface gdalAccess=GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);
			int result=gdalAccess.gdalMerge_virtualRaster(0, false, _targetEpsg, new double[1] {0}, tiles, 
			                         0,0,0,0,
			                         RasterFormat.VRT, vrtName, true);
			if(result!=0)
			{
				throw new Exception(string.Format("mergeTiles(): Can't merge to file {0}", vrtName));
			} 
			result=gdalAccess.gdalTranslate(_targetEpsg, vrtName, null, null, 0d, 0d, 0d, 0d, 
			                                _outputFormat, _targetFile, true, ColorTable.DEFAULT);
			if(result!=0)
			{
				throw new Exception(string.Format("warpTile(): Can't translate file {0}", vrtName));
			}
			// For ECW output, GDAL's .aux.xml side file next to the target is removed; for JP2ECW
			// output it is kept.
			if(RasterFormat.ECW==_outputFormat)
			{
				string outputFilename=_targetFile+".aux.xml";
				if(File.Exists(outputFilename))
				{
					File.Delete(outputFilename);
				}
			}
			if(File.Exists(vrtName))
			{
				File.Delete(vrtName);
			}
			return _targetFile;
		}

		/// <summary>
		/// Clamps val into [min, max] and logs a warning when it has to change it.
		/// </summary>
		private void verify(ref double val, double min, double max)
		{
			if(val<min)
			{
				_logger.WarnFormat("verify(): A coordinate is too small and had to be corrected");
				val=min;
			}
			if(val>max)
			{
				_logger.WarnFormat("verify(): A coordinate is too big and had to be corrected");
				val=max;
			}
		}

		/// <summary>
		/// Clamps the corners to the full bounds of the file, not to the window, then requires a
		/// non-empty box. The vertical range runs from the bottom edge (originY plus cellIncrementY
		/// times sizeY) up to originY.
		/// </summary>
		private void verifyExtent(ref double minHorizontal, ref double maxHorizontal, ref double minVertical, ref double maxVertical)
		{
			verify(ref maxHorizontal, _ecwFile.originX, _ecwFile.originX+_ecwFile.cellIncrementX*_ecwFile.sizeX);
			verify(ref minHorizontal, _ecwFile.originX, _ecwFile.originX+_ecwFile.cellIncrementX*_ecwFile.sizeX);
			verify(ref maxVertical, _ecwFile.originY+_ecwFile.cellIncrementY*_ecwFile.sizeY, _ecwFile.originY);
			verify(ref minVertical, _ecwFile.originY+_ecwFile.cellIncrementY*_ecwFile.sizeY, _ecwFile.originY);
			if(minHorizontal>=maxHorizontal)
			{
				throw new Exception("verifyExtent(): minHorizontal >= maxHorizontal");
			}
			if(minVertical>=maxVertical)
			{
				throw new Exception("verifyExtent(): minVertical >= maxVertical");
			}
		}

		/// <summary>
		/// Sets the window to the whole file, and leaves it that way when all four corners are
		/// zero.
		/// </summary>
		private void setExtentData()
		{
			_xOrigin=_ecwFile.originX;
			_yOrigin=_ecwFile.originY;
			_xSize=_ecwFile.sizeX;
			_ySize=_ecwFile.sizeY;
			if(_ulx==0 && _uly==0 && _lrx==0 && _lry==0)
			{
				return;
			}

			// The lower-right corner is projected first. Despite their names, minHorizontal holds
			// its projected x and maxHorizontal holds the upper-left x.
			double x=_lrx;
			double y=_lry;
			double z=0;
			// The corners are projected into _sourceEpsg, the given code or else the file's own.
			if(!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, _sourceEpsg, ref x, ref y, ref z))
			{
				throw new Exception("getEcwFile(): Can't transform lower left");
			}
			double minHorizontal = x;
			double minVertical = y;
			x=_ulx;
			y=_uly;
			z=0;
			if(!Proj4.transform_degree(Proj4.WORLD_GEODETIC_SYSTEM, _sourceEpsg, ref x, ref y, ref z))
			{
				throw new Exception("getEcwFile(): Can't transform upper right");
			}
			double maxHorizontal = x;
			double maxVertical = y;
			// The arguments are ordered so that verifyExtent checks left < right and bottom < top
			// on the projected corners.
			verifyExtent(ref maxHorizontal,ref minHorizontal,ref minVertical,ref maxVertical);
			// The window starts at the projected upper-left corner. Example: left 1000, right
			// 11000, cellIncrementX 2.5 give 4000 columns; top 5000, bottom 0, cellIncrementY -2.5
			// give 2000 rows.
			_xOrigin=maxHorizontal;
			_yOrigin=maxVertical;
			_xSize=(int)Math.Floor((minHorizontal-maxHorizontal)/_ecwFile.cellIncrementX);
			_ySize=(int)Math.Floor((maxVertical-minVertical)/-_ecwFile.cellIncrementY);
			_logger.InfoFormat("setExtentData(): Will extract from origin {0}/{1} with size {2}/{3}", _xOrigin, _yOrigin, _xSize, _ySize);
		}

		private void processMap()
		{
			calculateRecommendedTileSize(out _xTileSize, out _yTileSize);
			setExtentData();
			// Ceiling keeps a last partial tile. Example: 9500 columns / 4000 gives 3 tiles, and
			// the third is cut back to the window's edge by limitExtent.
			int xMax=Convert.ToInt32(Math.Ceiling((double)_xSize/(double)_xTileSize));
			int yMax=Convert.ToInt32(Math.Ceiling((double)_ySize/(double)_yTileSize));
			_logger.InfoFormat("processMap(): Will process tiles the following amout of tiles: xMax={0} * yMax={1}", xMax, yMax);
			// Tiles are stored row by row, so index i equals y*xMax+x and the merge receives them
			// in that order.
			string[] tiles=new string[xMax*yMax];
			int i=0;
			// Two steps per tile (extract and warp) plus one for the merge; 3 by 2 tiles give 13
			// steps.
			_totalStepNumber=2*xMax*yMax+1;
			_currentStepNumber=0;
			raiseProgressIndicationEvent();
			double percentage=0;
			for(int y=0; y<yMax; ++y)
			{
				for(int x=0; x<xMax; ++x)
				{
					// The percentage shown is the value from the previous tile, because it is
					// updated only at the end of each iteration.
					raiseActionIndicationEvent(String.Format("Extracting a tile from the source map. {0:F1} % done!", percentage));
					string tileFile=extractTile(x, y);
					raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
					
					raiseActionIndicationEvent(String.Format("Reprojecting a tile from the source map. {0:F1} % done!", percentage));
					string warpFile=warpTile(tileFile);
					raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
					
					tiles[i]=warpFile;
					++i;
					// The right-hand side is computed in integers, so only whole percents come
					// out. With 6 tiles, the first gives 100*1/6 = 16.
					percentage=100*(x+1+y*xMax)/(xMax*yMax);
					_logger.InfoFormat("processMap(): Fraction done is {0:F0} percent", percentage);
				}
			}
			raiseActionIndicationEvent(string.Format("About merging the reprojected tiles"));
			mergeTiles(tiles);
			raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
			// Cleanup is reached only after a successful merge.
			string tempPath=Path.Combine(Path.GetDirectoryName(_targetFile), TEMP_DIR);
			Directory.Delete(tempPath, true);
		}

		/// <summary>
		/// Checks only that the source exists and has a jp2 or ecw extension, in any letter case;
		/// the target, the EPSG codes and the pixel size are not checked here.
		/// </summary>
		private bool verifyArguments()
		{
			if(!File.Exists(_sourceFile))
			{
				_logger.ErrorFormat("verifyArguments(): File {0} dosen't exist", _sourceFile);
				return false;
			}
			string extension=Path.GetExtension(_sourceFile);
			extension=extension.Replace(".","").ToLower();
			if(extension!="jp2" && extension!="ecw")
			{
				_logger.ErrorFormat("verifyArguments(): File {0} has an unsupported extension", _sourceFile);
				return false;
			}
			return true;
		}

		#endregion Private methods

		#region Attributes

		/// <summary>
		/// Every default in this region is replaced by execute before use; the Display attributes
		/// repeat those of the matching execute parameters.
		/// </summary>
		[Display(Description="A ECW source raster map to be reprojected.", GroupName="File=ecw,jp2")]
		private string _sourceFile="D:\\Map\\Topo25_IT\\IGM25\\Toscana IGM 25000.ecw";

		[Display(Description="The EPSG projection code of the souurce raster map. If the parameter is 0, the EPSG projection code is read out of the ECW source raster map file.")]
		private int _sourceEpsg=0;

		[Display(Description="A raster value, that represents absence of data.")]
		private int _sourceNoData=0;

		[Display(Description="The reprojected ECW target raster map file.", GroupName="File=ecw,jp2")]
		private string _targetFile="D:\\Secure\\GPS\\Projekte\\Italy\\Elba\\Elba_IGM25_EPSG900913.ecw";

		[Display(Description="The desired EPSG projection code for the reprojected ECW target raster map.")]
		private int _targetEpsg=EPSG_CODE_GOOGLE_MAPS;

		[Display(Description="The desired pixel size in meters.")]
		private double _targetPixelSize=2.388657133911;

		[Display(Description="The resampling algorithme to be applied.")]
		private ResamplingAlgorithm _resamplingAlgorithm=ResamplingAlgorithm.CUBIC;

		[Display(Description="Upper left longitude in WGS84 and decimal degree.")]
		private double _ulx=10.09;

		[Display(Description="Upper left latitude in WGS84 and decimal degree.")]
		private double _uly=42.88;

		[Display(Description="Lower right longitude in WGS84 and decimal degree.")]
		private double _lrx=10.45;

		[Display(Description="Lower right latitude in WGS84 and decimal degree.")]
		private double _lry=42.70;

		/// <summary>
		/// Tile size in pixels, set by calculateRecommendedTileSize.
		/// </summary>
		private int _xTileSize;

		private int _yTileSize;

		/// <summary>
		/// Window size in source pixels, either the whole file or the part covered by the given
		/// corners.
		/// </summary>
		private int _xSize;

		private int _ySize;

		/// <summary>
		/// Window origin in source coordinates, at its upper-left corner.
		/// </summary>
		private double _xOrigin;

		private double _yOrigin;

		/// <summary>
		/// Opened in process; its origin, cell increments and sizes set the bounds for every tile.
		/// </summary>
		private EcwFileReader _ecwFile;

		private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Chosen from the source extension and used for both the tiles and the final target.
		/// </summary>
		private RasterFormat _outputFormat;

		#endregion Attributes
	}
}

#pragma warning restore 1591
