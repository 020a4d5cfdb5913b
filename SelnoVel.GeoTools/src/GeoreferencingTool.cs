/*
 * Turns a directory of scanned map images, each with a matching ground control point file, into
 * merged georeferenced rasters through a chain of GDAL calls. execute stores its arguments in
 * fields that every later step reads, then process sends each image through GCP embedding into a
 * GeoTIFF and a warp to ECW. It merges those ECWs into a VRT and converts that to ECW, then
 * repeats the warp and merge for EPSG_CODE_GOOGLE_MAPS. Intermediate results live in fixed
 * subdirectories of the search directory. While _fullBuild is false, every step that finds its
 * output file already present skips its work, so a rerun resumes rather than rebuilds. A failing
 * GDAL call throws, and execute turns the exception into an exit code.
 */
namespace SelnoVel.GeoTools
{
	using System;
	using System.IO;
	using System.Collections;
	using System.Drawing;
	using System.Drawing.Imaging;
	using System.Reflection;

	using SelnoVel.DotNetProj4;
	using SelnoVel.GeoDataAbstractionLayer;
	using static SelnoVel.GeoDataAbstractionLayer.GDALTypes;
	using SelnoVel.ImageHelpers;

	using log4net;

	/// <summary> 
	///	Georeference a set of scanned maps in the following way:
	///		1. Embed the ground control points (GCP's) included in the GCP files.
	///		2. Assemble the scanned maps properly to a resulting raster map.
	/// 
	/// Basically the implementation is done in a similar way to the following sequence of commands:
	/// =============================================================
	///	gdal_translate -a_ullr 32 25 33 24 -a_srs "EPSG:4326" Cuba_2.jpg b_ullr.tif
	///	gdal_translate -a_ullr 32 27 35 23 -a_srs "EPSG:4326" Cuba_3.jpg cu.tif
	/// 
	///	gdalwarp -ts 1240 1710 b_ullr.tif a.tif 
	///	gdalwarp -ts 1240 1710 cu.tif  c.tif
	/// 
	///	gdal_merge.py -ul_lr 32 25 35 23 -real -of GTiff  -co BIGTIFF=YES -o out.tif a.tif c.tif 
	/// 
	///	gdalwarp -t_srs "EPSG:900913" out.tif out_googlemaps.tif
	/// 
	///	gdal_translate out_googlemaps.tif out_googlemaps.ecw -of ECW
	/// =============================================================
	/// </summary>
	public class GeoreferencingTool : BaseTool
	{
		//---------------------------------------------------------------------
		#region Constant and Static Variables

		private static readonly ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Copied into the base class field _toolCommandLine by the constructor.
		/// </summary>
		private const string TOOL_COMMAND_LINE = "/georef";
		/// <summary>
		/// Names of the subdirectories created under the search directory: GCP-embedded GeoTIFFs,
		/// warped ECWs, reprojected GeoTIFFs, and the merged results of both passes.
		/// </summary>
		private const string GCP_EMBEDDED = "GCPEmbedded";
		private const string GEOREFERENCED = "Georeferenced";
		private const string REPROJECTED = "Reprojected";
		private const string MERGED = "Merged";
		/// <summary>
		/// Shared by both warps, in georeferenceRaster and in mapReprojectRaster.
		/// </summary>
		private const ResamplingAlgorithm GDAL_RESAMPLING_ALGORITHM = ResamplingAlgorithm.BILINEAR;
		/// <summary>
		/// Passed only to the warp in georeferenceRaster; the reprojecting warp passes 0 in the
		/// same argument position.
		/// </summary>
		private const int POLYNOMINAL_ORDER = 2;

		private static readonly string GCP_EXTENSION_POINTS = "points";
		private static readonly string GCP_EXTENSION_MAP = "map";
		/// <summary>
		/// Order matters: getGcpFileName tries both "points" names before any "map" name, so when
		/// both kinds of file exist the points file wins.
		/// </summary>
		private static readonly string[] GCP_FILE_EXTENSIONS = new string[] { GCP_EXTENSION_POINTS, GCP_EXTENSION_MAP };

		#endregion Constant and Static Variables

		//---------------------------------------------------------------------
		#region Class Variables

		private bool _fullBuild = false;
		
		/// <summary>
		/// Passed as the map projection when GCP files are read, used for embedding, the first warp
		/// and the first merge, and taken as the source EPSG of the reprojection. A proj4 string
		/// containing proj=longlat makes georeferenceRaster switch to degree-based pixel sizes.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="The EPSG projection code of the scanned map images.")]
		private int _mapEpsg = Proj4.WORLD_GEODETIC_SYSTEM; // Default geographc WGS84 projection
		
		/// <summary>
		/// Handed together with _mapEpsg to Georeference.create when each GCP file is read.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="The EPSG projection code of the Ground Control Points (GCP) files, whereby qGis *.points files and ozi explorer *.map files are supported.")]
		private int _gcpEpsg = Proj4.WORLD_GEODETIC_SYSTEM; // Default geographc WGS84 projection

		/// <summary>
		/// Every input, intermediate and output path is built under this directory.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="The directory, where the scanned map iamges are located.", GroupName="Directory")]
		private string _searchDir = @"D:\Secure\GPS\Projekte\Cuba";
		
		/// <summary>
		/// Used in a "*." + extension file pattern, so it is given without a leading dot.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="The extension of the scanned map images.")]
		private string _searchExtension = @"jpg"; 

		/// <summary>
		/// Base name only. process appends "_EPSG&lt;code&gt;.vrt" and ".ecw", so "Cuba" with EPSG
		/// 4326 gives Cuba_EPSG4326.vrt and Cuba_EPSG4326.ecw in the Merged directory.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="Name of the resulting output raster map.")]
		private string _outputRaster = "Cuba";
		
		/// <summary>
		/// Works out to 2.0037508342789244e+07 / 524288 ≈ 38.2185. getNextGooglePixelSize maps this
		/// value back onto itself, and georeferenceRaster rescales it for longlat projections.
		/// </summary>
		[System.ComponentModel.DataAnnotations.Display(Description="The pixel size of the resulting output map.")]
		private double _pixelSize = 2.0037508342789244e+07 / (Math.Pow(2, 11) * 256); // Default pixel size of Google Map level = 11

		#endregion Class Variables

		//---------------------------------------------------------------------
		#region Constructor, Destructor

		public GeoreferencingTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : 
							base(onActionIndicationHandler, onProgressIndicationHandler)
		{
			_toolCommandLine = TOOL_COMMAND_LINE;
		}

		#endregion Constructor, Destructor

		//---------------------------------------------------------------------
		#region Public Methods

		/// <summary>
		/// Execute the command.
		/// </summary>
		/// <param name="mapEpsg">The EPSG projection code of the scanned map images.</param>
		/// <param name="gcpEpsg">The EPSG projection code of the Ground Control Points (GCP) files.</param>
		/// <param name="searchDir">The directory, where the scanned map iamges are located.</param>
		/// <param name="searchExtension">The extension of the scanned map images.</param>
		/// <param name="outputRaster">Name of the resulting output raster map.</param>
		/// <param name="pixelSize">The pixel size of the resulting output map.</param>
		[System.ComponentModel.DataAnnotations.Display(Description="Assembles a set of scanned map images to a seamless georeferenced raster map.")] 
		public int execute(int mapEpsg, int gcpEpsg, string searchDir, string searchExtension, string outputRaster, double pixelSize)
		{
			this.executionStarted();
			
			// The fields are overwritten before validation because verifyArguments and every
			// helper read the fields, not the parameters.
			_mapEpsg = mapEpsg;
			_gcpEpsg = gcpEpsg;
			_searchDir = searchDir;
			_searchExtension = searchExtension;
			_outputRaster = outputRaster;
			_pixelSize = pixelSize;
			
			// A missing search directory returns HELP before anything is processed.
			if (!this.verifyArguments()) 
				return (int)ExitCode.HELP;
				
			try
			{
				// process throws on any failed GDAL step and on a GCP file with fewer than two
				// points. The catch logs the full exception and returns EXCEPTION instead of
				// letting it propagate.
				return this.process();
			}
			catch (Exception e)
			{
				_logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());
				
				return (int)ExitCode.EXCEPTION;
			}
		}

		#endregion Public Methods

		//---------------------------------------------------------------------
		#region Class Helper Methods

		/// <summary>
		/// Main processing function.
		/// </summary>
		private int process()
		{
			// The VRTs and ECWs of both merges are written here.
			string outputDir = Path.Combine(_searchDir, MERGED);
			int cnt = 0;

			// Holds bare file names without a directory; null means no image had a GCP file.
			string[] rasterNames = this.getRasterFileList();
			if (rasterNames == null)
			{
				_logger.ErrorFormat("execute(): Sorry, no matching files found in directory {0} with extension {1}", _searchDir, _searchExtension);
				return (int)ExitCode.REMOTE_SENSING_FAILED;
			}

			// One step per image in each of the two loops plus one after each merge, so 3 images
			// give 8 steps.
			_totalStepNumber = 2 + rasterNames.Length * 2; // 2 Merges and 2 reprojections for each raster image...
			_currentStepNumber = 0;
			this.raiseProgressIndicationEvent();

			string[] mergeFiles1 = new string[rasterNames.Length];

			cnt = 0;
			int maxCnt = rasterNames.Length;
			foreach (string rasterFile in rasterNames)
			{
				// getRasterFileList kept only images with a GCP file, so a name is normally found.
				// A null name would make getGroundControlPointsFromFile throw.
				string gcpFileName = this.getGcpFileName(Path.Combine(_searchDir, rasterFile));
				GroundControlPoint[] gcps = this.getGroundControlPointsFromFile(gcpFileName);

				// Two points is the minimum for the bounding box used by georeferenceRaster. One
				// bad file aborts the whole run, not just this image.
				if ((gcps==null) || (gcps.Length < 2))
					throw(new Exception(string.Format("embedGCPsToRaster: Sorry too few GCP's contained in file {0}", gcpFileName)));

				// Add additional GCP's inbetween to ensure the quality of georeferencing
				gcps = this.addGroundControlPoints(gcps);

				// cnt is incremented only after the warp, so with 3 images the messages read 0/3,
				// 1/3 and 2/3.
				this.raiseActionIndicationEvent(string.Format("About embedding Ground Conrol Points (GCP's) to a scanned map ({0}/{1})", cnt, maxCnt));
				this.embedGCPsToRaster(gcps, _searchDir, Path.Combine(_searchDir, GCP_EMBEDDED), rasterFile);
				// Must match the path embedGCPsToRaster_Helper writes: the same base name with
				// .tif in the GCPEmbedded directory.
				string gcpEmbedded = Path.Combine(_searchDir, GCP_EMBEDDED, Path.GetFileNameWithoutExtension(rasterFile)) + ".tif";

				// The second loop rebuilds this exact path to find its input, so both
				// constructions must change together.
				string georeferenced = Path.Combine(_searchDir, GEOREFERENCED, Path.GetFileNameWithoutExtension(rasterFile)) + ".ecw";
				this.raiseActionIndicationEvent(string.Format("About georeferencing a scanned map ({0}/{1})", cnt, maxCnt));
				// In georeferenceRaster the points only set the warp extent. Midpoints lie inside
				// the box of the originals, so densifying does not change that extent.
				this.georeferenceRaster(gcps, gcpEmbedded, georeferenced);
				// Only file names are stored; mergeRaster joins them back onto the Georeferenced
				// directory.
				mergeFiles1[cnt++] = Path.GetFileName(georeferenced);

				this.raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
			}

			this.raiseActionIndicationEvent("About merging the georeferenced maps");
			string outputRasterName = string.Format("{0}_EPSG{1}.{2}", _outputRaster, _mapEpsg, "vrt");
			this.mergeRaster(Path.Combine(_searchDir, GEOREFERENCED), mergeFiles1, outputDir, outputRasterName, _mapEpsg);

			string ecwOutputRasterName = Path.GetFileNameWithoutExtension(outputRasterName) + ".ecw";
			// geotiffToEcw only runs a translate on the named input, so it accepts the VRT here.
			this.geotiffToEcw(outputDir, outputRasterName, ecwOutputRasterName, _mapEpsg);
			// Only the two merged ECWs are reported as outputs, never the intermediate files.
			addOutputFile(string.Format("{0}\\{1}\\{2}", _searchDir, MERGED, ecwOutputRasterName));
			this.raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);

			cnt = 0;
			string[] mergeFiles2 = new string[rasterNames.Length];

			foreach (string rasterFile in rasterNames)
			{
				string georeferenced = Path.Combine(_searchDir, GEOREFERENCED, Path.GetFileNameWithoutExtension(rasterFile)) + ".ecw";
				string reprojected = Path.Combine(_searchDir, REPROJECTED, Path.GetFileNameWithoutExtension(rasterFile)) + ".tif";

				this.raiseActionIndicationEvent("About reprojecting a georeferenced map");
				// Reads the ECW made by the first loop, which must still exist. If the reprojected
				// GeoTIFF is already present, the step is skipped.
				this.mapReprojectRaster(georeferenced, reprojected);
				mergeFiles2[cnt++] = Path.GetFileName(reprojected);

				this.raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
			}

			this.raiseActionIndicationEvent("About merging the reprojected georeferenced maps");
			// Same naming as the first merge but with EPSG_CODE_GOOGLE_MAPS, so the two result
			// sets never overwrite each other.
			string outputRasterName2 = string.Format("{0}_EPSG{1}.{2}", _outputRaster, EPSG_CODE_GOOGLE_MAPS, "vrt");
			this.mergeRaster(Path.Combine(_searchDir, REPROJECTED), mergeFiles2, outputDir, outputRasterName2, EPSG_CODE_GOOGLE_MAPS);

			string ecwOutputRasterName2 = Path.GetFileNameWithoutExtension(outputRasterName2) + ".ecw";
			this.geotiffToEcw(outputDir, outputRasterName2, ecwOutputRasterName2, EPSG_CODE_GOOGLE_MAPS);
			addOutputFile(string.Format("{0}\\{1}\\{2}", _searchDir, MERGED, ecwOutputRasterName2));
			this.raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);

			return (int)ExitCode.SUCCESS;
		}

		/// <summary>
		/// Verify the program arguments and return false in case of invalid settings.
		/// </summary>
		private bool verifyArguments()
		{
			// The extension, EPSG codes and pixel size are not checked here; a bad value surfaces
			// later as an exception in process.
			if (!Directory.Exists(_searchDir))
			{
				_logger.ErrorFormat("verifyArguments(): Sorry, but the search directory {0} doesn't exist", _searchDir);
				return false;
			}
			
			return true;
		}
		
		/// <summary>
		/// For each extension, it first tries the image name with its extension replaced
		/// (Cuba_2.points) and then with the extension appended (Cuba_2.jpg.points). It returns the
		/// first file that exists, or null.
		/// </summary>
		private string getGcpFileName(string rasterFile)
		{
			string gcpFileName = null;

			foreach (string gcpExtension in GCP_FILE_EXTENSIONS)
			{
				gcpFileName = Path.Combine(Path.GetDirectoryName(rasterFile), Path.GetFileNameWithoutExtension(rasterFile) + "." + gcpExtension);
				if (System.IO.File.Exists(gcpFileName))
					return gcpFileName;

				gcpFileName = Path.Combine(Path.GetDirectoryName(rasterFile), Path.GetFileName(rasterFile) + "." + gcpExtension);
				if (System.IO.File.Exists(gcpFileName))
					return gcpFileName;
			}

			return null;
		}

		/// <summary>
		/// Get the file list from the current directory containing the specific extension.
		/// </summary>
		private string[] getRasterFileList()
		{
			System.Collections.ArrayList rasterFiles = new System.Collections.ArrayList();

			// The search is not recursive. The full paths it returns are reduced to file names
			// below.
			string[] files = Directory.GetFiles(_searchDir, "*." + _searchExtension);
			foreach (string file in files)
			{
				string gcpFileName = getGcpFileName(file);
				// Images without a points or map file are logged and skipped rather than failing
				// the run.
				if (gcpFileName != null) // Do only include files that have the mandatory .points file associated
				{
					rasterFiles.Add(Path.GetFileName(file));
				}
				else
				{
					_logger.WarnFormat("getRasterFileList(): No points file found for {0}", file);
				}
			}

			// Returns null rather than an empty array; process treats null as "no input".
			if (rasterFiles.Count == 0)
				return null;
				
			string[] retRasterFiles = new string[rasterFiles.Count];
			rasterFiles.CopyTo(retRasterFiles);
			
			return retRasterFiles;
		}

		/// <summary>
		/// Seeding the minima with MaxValue and the maxima with MinValue lets the first point set
		/// all four; an empty array leaves those seed values. Points (32,25) and (33,24) give
		/// horizontal 32..33 and vertical 24..25.
		/// </summary>
		private void getCoordExtremes(GroundControlPoint[] gcps, 
												out double minHorizontal, out double maxHorizontal,
												out double minVertical, out double maxVertical)
		{
			minHorizontal = System.Double.MaxValue;
			maxHorizontal = System.Double.MinValue;
			minVertical = System.Double.MaxValue;
			maxVertical = System.Double.MinValue;

			foreach (GroundControlPoint gcp in gcps)
			{
				if (gcp.horizontal < minHorizontal)
					minHorizontal = gcp.horizontal;

				if (gcp.vertical < minVertical)
					minVertical = gcp.vertical;

				if (gcp.horizontal > maxHorizontal)
					maxHorizontal = gcp.horizontal;

				if (gcp.vertical > maxVertical)
					maxVertical = gcp.vertical;
			}
		}

		/// <summary>
		/// Averages the pixel and world coordinates alike. Pixel (0,0) at world (32,25) and pixel
		/// (1000,1000) at (33,24) give pixel (500,500) at (32.5,24.5).
		/// </summary>
		private GroundControlPoint calculateGcpCenter(GroundControlPoint gcp1, GroundControlPoint gcp2)
		{
			GroundControlPoint retGcp = new GroundControlPoint((gcp1.xPixel + gcp2.xPixel) / 2, 
																	(gcp1.yPixel + gcp2.yPixel) / 2,
																	(gcp1.horizontal + gcp2.horizontal) / 2, 
																	(gcp1.vertical + gcp2.vertical) / 2, true);
			return retGcp;
		}

		/// <summary>
		/// Each axis takes the first nonzero absolute difference found while scanning the pairs
		/// (0,1), (0,2), …, (1,2), …. An axis stays 0.0 when all points share that coordinate;
		/// corners at 32/33 and 24/25 give a pitch of 1 on both axes.
		/// </summary>
		private void getGroundControlPointPitch(GroundControlPoint[] gcps, out double horizontalPitch, out double verticalPitch)
		{
			horizontalPitch = 0.0; // Initialize
			verticalPitch = 0.0;   // Initialize

			int nrPoints = gcps.Length;
			double diff;
			for (int i=0; i < nrPoints-1; i++)
			{
				for (int j=i+1; j < nrPoints; j++)
				{
					if (horizontalPitch == 0.0)
					{
						diff = Math.Abs(gcps[i].horizontal - gcps[j].horizontal);
						if (diff != 0.0)
							horizontalPitch = diff;
					}

					if (verticalPitch == 0.0)
					{
						diff = Math.Abs(gcps[i].vertical - gcps[j].vertical);
						if (diff != 0.0)
							verticalPitch = diff;
					}
				}
			}
		}

		/// <summary>
		/// Check if GCP's are correct, meaning only 1 pitch for horizontal and vertical directions!
		/// </summary>
		private bool checkGroundControlPoints(GroundControlPoint[] gcps)
		{
			// Only 2 and 4 entries are supported at this point of time
			if (gcps == null)
				return true;

			// Null and any count other than 4 pass without being checked.
			int nrPoints = gcps.Length;
			if (nrPoints != 4)
				return true;

			double excpectedHorizontalPitch;
			double excpectedVerticalPitch;
			this.getGroundControlPointPitch(gcps, out excpectedHorizontalPitch, out excpectedVerticalPitch);

			// A zero pitch means all four points share that coordinate, so no grid can be judged.
			if ((excpectedHorizontalPitch == 0.0) || (excpectedVerticalPitch == 0.0))
			{
				_logger.Warn("checkGroundControlPoints(): Can't calculate the pitch!");
				return false;
			}
			
			double diff;
			// Every nonzero difference must equal the pitch exactly as a double. An axis-aligned
			// rectangle yields only 0 and its side lengths and passes. A rotated square with
			// corners (0,1), (1,0), (2,1), (1,2) yields horizontal differences of 1 and then 2, so
			// it fails.
			for (int i=0; i < nrPoints-1; i++)
			{
				for (int j=i+1; j < nrPoints; j++)
				{
					diff = Math.Abs(gcps[i].horizontal - gcps[j].horizontal);
					if ((diff != 0.0) && (diff != excpectedHorizontalPitch))
					{
						_logger.Warn("checkGroundControlPoints(): There is a new horizontal pitch!");
						return false;
					}

					diff = Math.Abs(gcps[i].vertical - gcps[j].vertical);
					if ((diff != 0.0) && (diff != excpectedVerticalPitch))
					{
						_logger.Warn("checkGroundControlPoints(): There is a new vertical pitch!");
						return false;
					}
				}
			}

			return true;
		}

		/// <summary>
		/// Inserts the midpoint of every pair ahead of the originals, so n points become n +
		/// n(n-1)/2: 2 become 3, 4 become 10 and 5 become 15. Sets larger than 5 are returned
		/// unchanged.
		/// </summary>
		private GroundControlPoint[] addGroundControlPoints(GroundControlPoint[] gcps)
		{
			// Only 2, 3 and 4 entries are supported at this point of time
			int nrPoints = gcps.Length;
			if (nrPoints < 2)
				return gcps;

			if (nrPoints > 5) // Maybe Existing Google Map will work poor, but support the case and do not add more points...
				return gcps;

			// Add the center of each possible line to the end of the array...
			System.Collections.ArrayList gcpresults = new System.Collections.ArrayList();
			for (int i=0; i < nrPoints-1; i++)
			{
				for (int j=i+1; j < nrPoints; j++)
				{
					gcpresults.Add(this.calculateGcpCenter(gcps[i], gcps[j]));
				}
			}

			// Add the orginal points...
			foreach (GroundControlPoint gcp in gcps)
			{
				gcpresults.Add(gcp);
			}
			
			GroundControlPoint[] retGcps = new GroundControlPoint[gcpresults.Count];
			gcpresults.CopyTo(retGcps);
			
			return retGcps;
		}

		private GroundControlPoint[] getGroundControlPointsFromFile(string gcpFile)
		{
			if (!File.Exists(gcpFile))
				throw(new Exception("getGroundControlPointsFromFile(): Sorry file doesn't exist"));

			GroundControlPoint[] gcps = null;
			// A null result leaves gcps null, which process rejects as too few points.
			Georeference georeference = Georeference.create(gcpFile, _mapEpsg, _gcpEpsg);
			if (georeference != null)
				gcps = georeference.gcp;

			// A failed grid check only logs a warning; the questionable points are still returned
			// and used.
			bool res = this.checkGroundControlPoints(gcps);
			if (!res)
			{
				_logger.WarnFormat("getGroundControlPointsFromFile(): Please verify the GCP's in the following file, as they might be wrong! {0}", gcpFile);
			}

			return gcps;
		}

		/// <summary>
		/// Frames each step's output path between separator lines in the log.
		/// </summary>
		private void logging(string methodName, string outputFile)
		{
			_logger.Info("");
			_logger.InfoFormat("{0}(): --------------------------------------------------------------------------", methodName);
			_logger.InfoFormat("{0}(): outputFile = {1}", methodName, outputFile);
			_logger.InfoFormat("{0}(): --------------------------------------------------------------------------", methodName);
			_logger.Info("");
		}

		/// <summary>
		/// QGis write 32bit RGBA geotiffs with associated .tfw and .points files.
		/// The latter one contains the needed ground control/tie points to georeference against them.
		/// 
		/// Do not work on the files itself (convert and insert ground controle point via gdal_translate), 
		/// because this also creates a additional side car .tfw file which let GDAL tools work wrong.
		/// 
		/// Solution: 1. Highly likely there is a problem about the alpha channel, so convert the orginal scanned images to 
		///				 8 bit RGB geotiff files (a reduction to 3 channels is advantageous, files also becomes smaller).
		///				 The QGis .points file can be loaded automatically.
		///			 2. Then apply the ground control/tie points on the 8 bit RGB geotiff
		///			 3. Build the rest on the same base...
		/// </summary>
		private void embedGCPsToRaster(GroundControlPoint[] gcps, string inputDir, string outputDir, string rasterFile)
		{
			// Compared in lower case and without the dot, so .GIF and .gif both take the
			// conversion path; every other format goes straight to the helper.
			string extension = Path.GetExtension(rasterFile).ToLower();

			if (extension.TrimStart(new char[]{'.'}) != "gif")
			{
				this.embedGCPsToRaster_Helper(gcps, inputDir, outputDir, rasterFile);
				return;
			}

			// gif
			string outputFile = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(rasterFile)) + ".tif";
			// Checks the helper's output before converting, so an existing result also skips the
			// GIF conversion. The file is deleted and rebuilt only when _fullBuild is set.
			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			string gifFile = Path.Combine(inputDir, rasterFile);
			// The temporary TIFF sits beside the source image, and any stale copy is removed
			// first.
			string tiffFile = Path.Combine(inputDir, Path.GetFileNameWithoutExtension(rasterFile)) + ".tif";
			if (System.IO.File.Exists(tiffFile))
				System.IO.File.Delete(tiffFile);

			Bitmap gifImage = new Bitmap(gifFile);
			System.IO.MemoryStream newImageData;
			// The image is re-encoded as 24-bit RGB through an in-memory stream and then saved as
			// TIFF.
			ImageUtils.changePixelFormat(gifImage, null, System.Drawing.Imaging.PixelFormat.Format24bppRgb, out newImageData);
			Bitmap tiffImage = new Bitmap(newImageData);
			tiffImage.Save(tiffFile, System.Drawing.Imaging.ImageFormat.Tiff);
			tiffImage.Dispose();
			newImageData.Dispose();
			gifImage.Dispose();

			// tiffFile is a full path, and Path.Combine returns a rooted second argument
			// unchanged, so the helper reads it as given. The output name depends only on the base
			// name, so it matches the .tif path process expects.
			this.embedGCPsToRaster_Helper(gcps, inputDir, outputDir, tiffFile);

			// Runs only after a successful embed. If the helper throws, the temporary TIFF stays
			// until the stale-file deletion on the next run.
			if (System.IO.File.Exists(tiffFile))
				System.IO.File.Delete(tiffFile);
		}

		/// <summary>
		/// Writes inputDir/rasterFile with the GCPs embedded, as GeoTIFF &lt;base&gt;.tif in
		/// outputDir, creating the directory if needed. An existing output is kept unless
		/// _fullBuild is set, and a nonzero GDAL result throws.
		/// </summary>
		private void embedGCPsToRaster_Helper(GroundControlPoint[] gcps, string inputDir, string outputDir, string rasterFile)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string inputFile = Path.Combine(inputDir, rasterFile);
			string outputFile = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(rasterFile)) + ".tif";

			this.logging("embedGCPsToRaster_Helper", outputFile);

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			int retVal = gdal.gdalTranslate(_mapEpsg, inputFile, gcps, RasterFormat.GEOTIFF, outputFile, false, ColorTable.DEFAULT);

			if (retVal != 0)
				throw(new Exception(string.Format("embedGCPsToRaster_Helper(): Failed for file {0}", inputFile)));
		}

		/// <summary>
		/// Warps the GCP-embedded GeoTIFF into an intermediate GeoTIFF cropped to the GCP bounding
		/// box at the configured pixel size. It then converts that to the ECW outputFile and
		/// removes the intermediate .tif and .tfw. An existing ECW skips all of this.
		/// </summary>
		private void georeferenceRaster(GroundControlPoint[] gcps, string inputFile, string outputFile)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string outputDir = Path.GetDirectoryName(outputFile);

			this.logging("georeferenceRaster", outputFile);

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			// The intermediate file shares the ECW's base name and directory. A stale copy is
			// removed together with its .tfw, and File.Delete does not throw when the .tfw is
			// missing.
			string tifOutputFile = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(outputFile) + ".tif");	// Intermediate...
			if (System.IO.File.Exists(tifOutputFile))
			{
				System.IO.File.Delete(tifOutputFile);
				System.IO.File.Delete(Path.Combine(outputDir, Path.GetFileNameWithoutExtension(tifOutputFile) + ".tfw"));
			}

			// Calulate the region of interest
			double minHorizontal;
			double maxHorizontal;
			double minVertical;
			double maxVertical;
			this.getCoordExtremes(gcps, out minHorizontal, out maxHorizontal, out minVertical, out maxVertical);

			// Pass the pixel size according the current map level...
			string proj4 = Proj4.getProj4String(_mapEpsg);
			double pixelSize = _pixelSize;
			// For longlat maps the size is rescaled by 360 / 4.007501668557849e+07, so 38.2185
			// becomes about 0.000343 per pixel. Projected maps use _pixelSize unchanged.
			if (proj4.Contains("proj=longlat"))
				pixelSize = (_pixelSize * 360) / (4.007501668557849e+07);

			int retVal = gdal.gdalWarp(0, _mapEpsg, null, null, POLYNOMINAL_ORDER, false, false, GDAL_RESAMPLING_ALGORITHM, 
										minHorizontal, maxHorizontal, minVertical, maxVertical, inputFile, 
										pixelSize, pixelSize, RasterFormat.GEOTIFF, tifOutputFile, false);

			if (retVal != 0)
				throw (new Exception(string.Format("georeferenceRaster(): Failed for file {0}", inputFile)));

			// Convert from Geotiff to ECW
			this.geotiffToEcw(outputDir, Path.GetFileName(tifOutputFile), Path.GetFileName(outputFile), _mapEpsg);

			// Remove *.tif and *.tfw
			if (System.IO.File.Exists(tifOutputFile))
			{
				System.IO.File.Delete(tifOutputFile);
				System.IO.File.Delete(Path.Combine(outputDir, Path.GetFileNameWithoutExtension(tifOutputFile) + ".tfw"));
			}
		}

		/// <summary>
		/// Joins the names onto inputDir and writes one VRT that lists all inputs. An existing VRT
		/// is kept unless _fullBuild is set, and a kept VRT still lists only the images it was
		/// first built from.
		/// </summary>
		private void mergeRaster(string inputDir, string[] rasterNames, string outputDir, string outputRasterName, int epsg)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string[] inputFiles = new string[rasterNames.Length];
			for (int i=0; i < rasterNames.Length; i++)
			{
				inputFiles[i] = Path.Combine(inputDir, rasterNames[i]);
			}

			string outputFile = Path.Combine(outputDir, outputRasterName);

			this.logging("mergeRaster", outputFile);

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			int retVal = gdal.gdalMerge_virtualRaster(0.0, false, epsg, new double[1], inputFiles, 0, 0, 0, 0, RasterFormat.VRT, outputFile, true);

			if (retVal != 0)
				throw (new Exception(string.Format("mergeRaster(): Failed for file {0}", outputFile)));
		}

		/// <summary>
		/// Convert from geotiff (*.tif) to jpeg2000 (*.jp2) rasters.
		/// </summary>
		private void geotiffToJp2(string workingDir, string inputRasterName, string outputRasterName, int epsg)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string outputFile = Path.Combine(workingDir, outputRasterName);
			
			this.logging("geotiffToJp2", outputFile);

			if(!Directory.Exists(workingDir))
				Directory.CreateDirectory(workingDir);
	
			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			int retVal = gdal.gdalTranslate(epsg, Path.Combine(workingDir, inputRasterName), null, RasterFormat.JP2ECW, outputFile, true, ColorTable.DEFAULT);

			if (retVal != 0)
				throw (new Exception(string.Format("geotiffToJp2(): Failed for file {0}", outputFile)));

			// The .aux.xml sidecar written next to the output is removed, so only the raster
			// remains.
			string aux = outputFile + ".aux.xml";
			if (System.IO.File.Exists(aux))
				System.IO.File.Delete(aux);
		}

		/// <summary>
		/// Convert from geotiff (*.tif) to ecw (*.ecw) rasters.
		/// </summary>
		private void geotiffToEcw(string workingDir, string inputRasterName, string outputRasterName, int epsg)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string outputFile = Path.Combine(workingDir, outputRasterName);
			
			this.logging("geotiffToEcw", outputFile);

			if(!Directory.Exists(workingDir))
				Directory.CreateDirectory(workingDir);
	
			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			int retVal = gdal.gdalTranslate(epsg, Path.Combine(workingDir, inputRasterName), null, RasterFormat.ECW, outputFile, true, ColorTable.DEFAULT);

			if (retVal != 0)
				throw (new Exception(string.Format("geotiffToEcw(): Failed for file {0}", outputFile)));

			string aux = outputFile + ".aux.xml";
			if (System.IO.File.Exists(aux))
				System.IO.File.Delete(aux);
		}

		/// <summary>
		/// Convert to geotiff (*.tif) rasters.
		/// </summary>
		private void toGeotiff(string workingDir, string inputRasterName, string outputRasterName)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string outputFile = Path.Combine(workingDir, outputRasterName);
			
			this.logging("toGeotiff", outputFile);

			if(!Directory.Exists(workingDir))
				Directory.CreateDirectory(workingDir);
	
			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			int retVal = gdal.gdalTranslate(_mapEpsg, Path.Combine(workingDir, inputRasterName), null, RasterFormat.GEOTIFF, outputFile, true, ColorTable.DEFAULT);

			if (retVal != 0)
				throw (new Exception(string.Format("toGeotiff(): Failed for file {0}", outputFile)));
		}

		/// <summary>
		/// Sets the level to 17 - floor(log2 size), then divides 2.0037508342789244e+07 by
		/// 2^(level-1)·256. An input of 38.2185 (log2 ≈ 5.26) gives level 12 and returns 38.2185,
		/// 50 also gives 38.2185, and 100 gives level 11 and 76.437. An input of 1 gives level 17
		/// and ≈ 1.194, so the result can be coarser than the input. Zero or a negative value makes
		/// Math.Log return -Infinity or NaN, and Convert.ToInt32 then throws OverflowException.
		/// </summary>
		private double getNextGooglePixelSize(double pixelSize)
		{
			double log2PixelSize = Math.Log(pixelSize) / Math.Log(2.0);
			log2PixelSize = Math.Floor(log2PixelSize);

			// Convert to Google Map level
			int mapLevel = 17 - Convert.ToInt32(log2PixelSize);

			// Convert further to Google Pixelsize
			double googlePixelsize = (2.0037508342789244e+07) / (Math.Pow(2, mapLevel - 1) * 256);

			return googlePixelsize;
		}

		/// <summary>
		/// Warps one georeferenced ECW from _mapEpsg to EPSG_CODE_GOOGLE_MAPS and writes it as
		/// GeoTIFF at the snapped pixel size, passing zeros in the extent positions. An existing
		/// output skips the warp.
		/// </summary>
		private void mapReprojectRaster(string inputFile, string outputFile)
		{
			GDALInterface gdal = GDALProvider.getInstance(GDAL_DEFAULT_PROVIDER);

			string outputDir = Path.GetDirectoryName(outputFile);

			this.logging("mapReprojectRaster", outputFile);

			if (!Directory.Exists(outputDir))
				Directory.CreateDirectory(outputDir);

			if (System.IO.File.Exists(outputFile))
			{
				if (_fullBuild)
					System.IO.File.Delete(outputFile);
				else
					return;
			}

			// See scaling factor in conjunction with pixel size at: https://developers.google.com/maps/documentation/javascript/maptypes?hl=de
			double pixelSizeGoogleMaps = this.getNextGooglePixelSize(_pixelSize);

			int retVal = gdal.gdalWarp(_mapEpsg, EPSG_CODE_GOOGLE_MAPS, new double[1], null, 0, false, false, GDAL_RESAMPLING_ALGORITHM, 
										0, 0, 0, 0, inputFile, 
										pixelSizeGoogleMaps, pixelSizeGoogleMaps, RasterFormat.GEOTIFF, outputFile, false);

			if (retVal != 0)
				throw (new Exception(string.Format("mapReprojectRaster(): Failed for file {0}", outputFile)));
		}

		#endregion Class Helper Methods
	}
}
