/*
 * Copies a fixed set of GDAL, ECW and MapServer files out of packet archives kept in a packet
 * directory into a GDAL folder under a chosen target directory. The constructor fixes the version
 * and checks the packet directory. Version helpers turn that version into the strings used for
 * packet file names and for the main library name. Each install pass finds its packet file,
 * creates every target subfolder, extracts the table entries that belong to that packet and are
 * not yet on disk, and for the core packet also writes a shell batch file and a shortcut.
 * isInstalled reports installation by looking for the main library file only.
 */
using System;
using System.Linq;
using log4net;
using SelnoVel.Utils;
using System.IO;

namespace SelnoVel.GeoDataAbstractionLayer
{
    /// <summary>
    /// Installer bound to one version and one packet directory; install may be called for several
    /// target directories, and each call first checks that the packet file exists and that the
    /// target directory exists.
    /// </summary>
    public class GDALInstaller
    {
        /// <summary>
        /// Has a single value, and every version helper switch handles only that value, so adding a
        /// value means adding a case to each helper or they throw.
        /// </summary>
        public enum VersionType { GDAL1_10_1_MAPSERVER6_4_0 };

        /// <summary>
        /// Every install path and the isInstalled check are rooted at targetDir combined with this
        /// folder name.
        /// </summary>
        public const string GDAL_DIR = "GDAL";

        /// <summary>
        /// Only installFile writes to this logger, reporting entries that could not be extracted.
        /// </summary>
        private static readonly log4net.ILog _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region ------ private class members ------

        /// <summary>
        /// Set once in the constructor; every packet name and the main library name are derived
        /// from it.
        /// </summary>
        private VersionType _version;
        /// <summary>
        /// Searched first for packet files, then its 64Bit or 32Bit subfolder, chosen by the
        /// bitness of the operating system.
        /// </summary>
        private string _packetDirectory;

        /// <summary>
        /// Note: 
        /// Must contain the complete set of dlls. (Unless deleted from Unmanaged MS-Build Daten.)
        /// Must contain at least the dlls that are copied by the Unmanaged MS-Build Daten actions / AfterBuild target.
        /// But more dlls are welcome.
        /// </summary>
        private readonly FileInfo[] GDAL_FILE_INFO = {
                                         new FileInfo ("cfitsio.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("cs2cs.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("curl.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("epsg_tr.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("esri2wkt.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gcps2vec.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gcps2wld.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal2tiles.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal2xyz.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdaladdo.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalbuildvrt.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalchksum.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalconstjni.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdaldem.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalenhance.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalident.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalimport.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalinfo.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdaljni.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdallocationinfo.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalmanage.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdaltindex.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdaltransform.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalwarp.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_contour.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_fillnodata.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_grid.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_merge.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_polygonize.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_proximity.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_rasterize.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_retile.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_sieve.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_translate.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_wrap.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("geod.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("geos_c.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("hdf5dll.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("iconv.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libcurl.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libeay32.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libexpat.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libmysql.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libpq.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("libxml2.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("mkgraticule.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("nad2bin.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("nearblack.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("netcdf.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ogr2ogr.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ogrinfo.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ogrjni.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ogrtindex.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ogr_wrap.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("openjpeg.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("openssl.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("osrjni.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("osr_wrap.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("pct2rgb.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("pdflib.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("proj.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("proj.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("rgb2pct.py", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("rgb2pct.bat", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("spatialite.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("sqlite3.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("ssleay32.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("xerces-c_2_8.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("zlib1.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("openjp2.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal110.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdalsrsinfo.exe", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.ROOT),

                                         new FileInfo ("coordinate_axis.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("cubewerx_extra.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("ecw_cs.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("ellipsoid.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("epsg.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("esri_extra.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("gcs.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("gcs.override.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("gdal_datum.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("gt_datum.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("gt_ellips.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("header.dxf", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("pcs.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("pcs.override.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("prime_meridian.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("projop_wparm.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57agencies.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57attributes.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57attributes_aml.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57attributes_iw.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57expectedinput.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57objectclasses.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57objectclasses_aml.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("s57objectclasses_iw.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("seed_2d.dgn", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("seed_3d.dgn", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("stateplane.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("trailer.dxf", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("unit_of_measure.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("esri_Wisconsin_extra.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("esri_StatePlane_extra.wkt", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("geoccs.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("ozi_datum.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),
                                         new FileInfo ("ozi_ellips.csv", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.DATA),

                                         new FileInfo ("gdal_BAG.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         new FileInfo ("gdal_FITS.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         new FileInfo ("gdal_GMT.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         new FileInfo ("gdal_HDF5.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         new FileInfo ("gdal_HDF5Image.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         new FileInfo ("gdal_netCDF.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PLUGINS),
                                         
                                         new FileInfo ("alaska", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("conus", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("epsg", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("esri", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("esri.extra", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("GL27", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("hawaii", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("IGNF", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("MD", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("nad.lst", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("nad27", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("nad83", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("ntf_r93.gsb", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("ntv1_can.dat", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("null", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("nzgd2kgrid0005.gsb", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("other.extra", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("proj_def.dat", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("prvi", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("stgeorge", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("stlrnc", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("stpaul", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("TN", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("WI", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("WO", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),
                                         new FileInfo ("world", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.PROJLIB),

                                         new FileInfo ("gdal_csharp.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.CSHARP),
                                         new FileInfo ("ogr_csharp.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.CSHARP),
                                         new FileInfo ("osr_csharp.dll", FileInfo.PacketType.CORE, FileInfo.TargetSubDirType.CSHARP),

                                         new FileInfo ("libecwj2.dll", FileInfo.PacketType.ECW, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("gdal_ECW_JP2ECW.dll", FileInfo.PacketType.ECW, FileInfo.TargetSubDirType.PLUGINS),
                                         
                                         new FileInfo ("shp2img.exe", FileInfo.PacketType.MAP_SERVER, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("mapserver.dll", FileInfo.PacketType.MAP_SERVER, FileInfo.TargetSubDirType.ROOT),
                                         new FileInfo ("cairo.dll", FileInfo.PacketType.MAP_SERVER, FileInfo.TargetSubDirType.ROOT)
                                    };
        
        #endregion

        #region ------ public interface ------

        /// <summary>
        /// Only existence of the packet directory is checked here; individual packet files are
        /// looked up later, on each install call.
        /// </summary>
        public GDALInstaller(string packetDirectory, VersionType version)
        {
            // Any other version is rejected, which keeps the default branches of the version
            // helpers unreachable.
            if (version != VersionType.GDAL1_10_1_MAPSERVER6_4_0)
            {
                throw new Exception("GDALInstaller(): Version not supported");
            }
            _version = version;
            _packetDirectory = packetDirectory;
            // A missing directory throws, so no instance exists whose packet directory was absent
            // when it was constructed.
            if (!Directory.Exists(_packetDirectory))
            {
                throw new Exception("GDALInstaller(): pakcetDirectory doesn't exist");
            }
        }

        /// <summary>
        /// Returns true only if targetDir\GDAL exists and contains the main library, for example
        /// gdal110.dll for the supported version; other listed files are not checked.
        /// </summary>
        public bool isInstalled(string targetDir)
        {
            string installDirectory = Path.Combine(targetDir, GDAL_DIR);
            // Checking the folder first returns false without building the library path when
            // nothing was installed.
            if (!Directory.Exists(installDirectory))
            {
                return false;
            }
            // Built with a literal backslash, so for targetDir "D:\Tools" the checked path is
            // D:\Tools\GDAL\gdal110.dll; this name matches the gdal110.dll entry in the file
            // table.
            String dllFile = String.Format("{0}\\gdal{1}.dll", installDirectory, getGdalMainVersionString(_version));
            return File.Exists(dllFile);
        }

        #endregion
        #region ------ private implementation ------

        /// <summary>
        /// Release number placed as argument {0} in every packet file name.
        /// </summary>
        private string getReleaseString(VersionType version)
        {
            switch (version)
            {
                case VersionType.GDAL1_10_1_MAPSERVER6_4_0:
                    return "1600";
                default:
                    throw new Exception("getReleaseString(): Impossible GDAL Version");
            }
        }

        /// <summary>
        /// Short version "110", used both in packet file names and in the main library name checked
        /// by isInstalled.
        /// </summary>
        private string getGdalMainVersionString(VersionType version)
        {
            switch (version)
            {
                case VersionType.GDAL1_10_1_MAPSERVER6_4_0:
                    return "110";
                default:
                    throw new Exception("getGdalMainVersionString(): Impossible GDAL Version");
            }
        }

        /// <summary>
        /// Dotted version written with dashes, used only in the MapServer zip name.
        /// </summary>
        private string getGdalVersionString(VersionType version)
        {
            switch (version)
            {
                case VersionType.GDAL1_10_1_MAPSERVER6_4_0:
                    return "1-10-1";
                default:
                    throw new Exception("getGdalVersionString(): Impossible GDAL Version");
            }
        }

        /// <summary>
        /// MapServer version written with dashes, used only in the MapServer zip name.
        /// </summary>
        private string getMapServerVersionString(VersionType version)
        {
            switch (version)
            {
                case VersionType.GDAL1_10_1_MAPSERVER6_4_0:
                    //Means that the GDAL version of the MapServer packet is 1.10.1 even in the case of MapServer version 6.4.0 
                    return "6-4-0"; 
                default:
                    throw new Exception("getMapServerVersionString(): Impossible GDAL Version");
            }
        }


        /// <summary>
        /// Maps a sub dir type to an absolute folder, e.g. targetDir "D:\Tools" with DATA gives
        /// D:\Tools\GDAL\gdal-data and with ROOT gives D:\Tools\GDAL.
        /// </summary>
        private string getTargetSubDir(string targetDir, FileInfo.TargetSubDirType targetSubDirType)
        {
            string subDir = getSubDirName(targetSubDirType);
            // ROOT maps to an empty name, so files of that type land directly in the GDAL folder.
            if (subDir == null || subDir == "")
            {
                return Path.Combine(targetDir, GDAL_DIR);
            }
            else
            {
                return Path.Combine(targetDir, GDAL_DIR, subDir);
            }

        }
        /// <summary>
        /// These folder names must stay in step with the paths hard-coded in the GDALShell.bat
        /// lines written by installSpecialFiles_Core (gdal-data, gdalplugins, projlib).
        /// </summary>
        private string getSubDirName(FileInfo.TargetSubDirType targetSubDirType)
        {
            switch (targetSubDirType)
            {
                case FileInfo.TargetSubDirType.ROOT: return "";
                case FileInfo.TargetSubDirType.DATA: return "gdal-data";
                case FileInfo.TargetSubDirType.PLUGINS: return "gdalplugins";
                case FileInfo.TargetSubDirType.PROJLIB: return "projlib";
                case FileInfo.TargetSubDirType.CSHARP: return "csharp";
                // install creates a folder for every TargetSubDirType value, so a value without a
                // case here makes every install call throw before any file is extracted.
                default:
                    throw new Exception("getTargetSubDir(): Impossible sub dir");
            }
        }

        /// <summary>
        /// Builds the packet file name from the version strings; all three formats share one
        /// argument list and each uses only the placeholders it needs.
        /// </summary>
        private string getPacketFile(VersionType version, FileInfo.PacketType packet)
        {
            FileInfo.PacketType packetType = FileInfo.PacketType.MAP_SERVER;

            String release = getReleaseString(version);
            String gdalVersion = getGdalMainVersionString(version);
            String gdalVersionFixed = getGdalVersionString(version);
            String mapServerVersion = getMapServerVersionString(version);
            bool is32Bit = true;
            String extra = Environment.Is64BitOperatingSystem && !is32Bit ? "x64-" : "";

            switch (packetType)
            {
                case FileInfo.PacketType.CORE:
                    // With an empty extra this gives gdal-110-1600-core.msi for the supported
                    // version.
                    return String.Format("gdal-{1}-{0}-{4}core.msi", release, gdalVersion, gdalVersionFixed, mapServerVersion, extra);
                case FileInfo.PacketType.ECW:
                    // With an empty extra this gives gdal-110-1600-core.ecw.
                    return String.Format("gdal-{1}-{0}-{4}core.ecw", release, gdalVersion, gdalVersionFixed, mapServerVersion, extra);
                case FileInfo.PacketType.MAP_SERVER:
                    //release-1600-gdal-1-10-1-mapserver-6-4-0.zip
                    return String.Format("release-{0}-{4}gdal-{2}-mapserver-{3}.zip", release, gdalVersion, gdalVersionFixed, mapServerVersion, extra);
                default:
                    throw new Exception("getPacketFileName(): Unsupported packet");
            }
        }

        /// <summary>
        /// Installs core, then ECW, then MapServer; each call throws if its packet file is missing,
        /// so a missing ECW packet leaves core installed and stops before MapServer.
        /// </summary>
        public void install(String targetDir)
        {
            install(FileInfo.PacketType.CORE, targetDir);
            install(FileInfo.PacketType.ECW, targetDir);
            install(FileInfo.PacketType.MAP_SERVER, targetDir);
        }

        /// <summary>
        /// Installs the files of one packet; files already present in the target are kept, so
        /// calling this again fills in only what is missing.
        /// </summary>
        public void install(FileInfo.PacketType packet, String targetDir)
        {
            // Null means the packet was found neither in the packet directory nor in its bitness
            // subfolder.
            if (getPacketFullyQualifiedFile(_version, packet) == null)
            {
                throw new Exception("install(): Packet file is not available");
            }
            // Only the GDAL folder and its subfolders are created; the target directory itself
            // must exist already.
            if (!Directory.Exists(targetDir))
            {
                throw new Exception("install(): Target path doesn't exist");
            }

            // Creates the folders of every sub dir type, not only those used by this packet, so
            // each later extraction has an existing destination; CreateDirectory also creates the
            // GDAL folder on the first pass.
            Array targetSubDirTypes = Enum.GetValues(typeof(FileInfo.TargetSubDirType));
            foreach (FileInfo.TargetSubDirType targetSubDirType in targetSubDirTypes)
            {
                String dir = getTargetSubDir(targetDir, targetSubDirType);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
            }


            // Same lookup as the guard above, repeated to get the path to open.
            String srcFile = getPacketFullyQualifiedFile(_version, packet);
            var srcZip = new Unzip(srcFile);
            {
                // The whole table is scanned for every packet; entries of other packets yield a
                // null name and are skipped.
                foreach (FileInfo fileInfo in GDAL_FILE_INFO)
                {
                    String targetFileName = fileInfo.getFileName(packet);
                    if (targetFileName != null) //file name is null if not defined for this packet type
                    {
                        String subDir = getTargetSubDir(targetDir, fileInfo.targetSubDirType);
                        // Destination is the entry's sub dir folder plus its name, e.g.
                        // gdal_BAG.dll goes to GDAL\gdalplugins\gdal_BAG.dll.
                        String targetFile = Path.Combine(subDir, targetFileName);
                        // Skipping existing files means a file already on disk is never replaced
                        // by the one in the packet.
                        if (!File.Exists(targetFile))
                        {
                            // Files are handled one by one; a failed extraction is only logged, so
                            // the loop continues with the rest of the table.
                            installFile(srcZip, targetFile);
                        }
                    }
                }
                // Only the core packet has extra steps, run after all its files are extracted so
                // the shell files sit beside the installed tools.
                switch (packet)
                {
                    case FileInfo.PacketType.CORE:
                        installSpecialFiles_Core(targetDir);
                        break;
                    default:
                        break;
                }
            }

        }

        /// <summary>
        /// Creates GDALShell.bat and a shortcut to it in the GDAL root folder; each is written only
        /// when missing, so existing copies are left unchanged.
        /// </summary>
        private void installSpecialFiles_Core(String targetDir)
        {
            //Add a convenient shell
            string subDir = getTargetSubDir(targetDir, FileInfo.TargetSubDirType.ROOT);
            string batFile = Path.Combine(subDir, "GDALShell.bat");
            // An existing batch file is kept as is, so edits made to it survive a repeated
            // install.
            if (!File.Exists(batFile))
            {
                using (StreamWriter batWriter = new StreamWriter(batFile))
                {
                    batWriter.WriteLine("@echo off");
                    batWriter.WriteLine("@echo Setting environment for using the GDAL Utilities.");
                    // %~dp0 expands to the drive and folder of the batch file with a trailing
                    // backslash, which is why later lines append subfolder names without a
                    // separator.
                    batWriter.WriteLine("set SDK_ROOT=%~dp0");
                    // Batch substring replacement turning a doubled backslash into a single one;
                    // the C# literal "\\\\" emits two backslashes into the file.
                    batWriter.WriteLine("set SDK_ROOT=%SDK_ROOT:\\\\=\\%");
                    // Prepending the GDAL root puts its executables and libraries ahead of any
                    // others on PATH; the quotes keep paths with spaces intact.
                    batWriter.WriteLine("SET \"PATH=%SDK_ROOT%;%PATH%\"");
                    // Points GDAL to the gdal-data folder that receives the DATA entries.
                    batWriter.WriteLine("SET \"GDAL_DATA=%SDK_ROOT%gdal-data\"");
                    // Points GDAL to the gdalplugins folder that receives the PLUGINS entries.
                    batWriter.WriteLine("SET \"GDAL_DRIVER_PATH=%SDK_ROOT%gdalplugins\"");
                    // Points PROJ to the projlib folder that receives the PROJLIB entries.
                    batWriter.WriteLine("SET \"PROJ_LIB=%SDK_ROOT%projlib\"");
                    batWriter.WriteLine("SET \"PYTHONPATH=%SDK_ROOT%python\"");

                }
            }
            // The shortcut sits beside the batch file and is named after it with .lnk appended.
            string url = Path.Combine(subDir, "GDALShell.bat.lnk");
            if (!File.Exists(url)) //Linkdatei / Verknüpfung anlegen
            {

                // On 64-bit Windows SysWOW64 holds the 32-bit cmd.exe, on 32-bit Windows System32
                // does, so the shortcut always starts a 32-bit shell.
                string folderSystem = Environment.Is64BitOperatingSystem ? "SysWOW64" : "System32";
                // Uses the windir environment variable, e.g. C:\Windows\SysWOW64\cmd.exe on a
                // 64-bit system.
                String targetPath = String.Format("{0}\\{1}\\cmd.exe", Environment.GetEnvironmentVariable("windir"), folderSystem);
                // /k runs the batch file and keeps the console open, so the environment it sets
                // stays available for typing commands; the quotes cover paths with spaces.
                String arguments = String.Format("/k \"{0}\"", batFile);
                // Quoted folder with a trailing backslash, e.g. "D:\Tools\GDAL\" for a batch file
                // in D:\Tools\GDAL.
                String workingDirectory = String.Format("\"{0}\\\"", Path.GetDirectoryName(batFile));
                //http://social.msdn.microsoft.com/Forums/en-US/vsto/thread/f2704bf3-4ea3-45e5-8abb-60dbd677dd82/
                IWshRuntimeLibrary.IWshShell_Class shell = new IWshRuntimeLibrary.IWshShell_Class();
                // Windows Script Host returns a shortcut object for the given path; nothing is
                // written to disk until Save is called.
                Object obj = shell.CreateShortcut(url);
                IWshRuntimeLibrary.IWshShortcut shortcut = obj as IWshRuntimeLibrary.IWshShortcut;
                shortcut.TargetPath = targetPath;
                shortcut.Arguments = arguments;
                shortcut.WorkingDirectory = workingDirectory;
                shortcut.Description = "Starts the GDAL Shell";
                // Writes the .lnk file with the properties set above.
                shortcut.Save();

            }
        }

        /// <summary>
        /// Extracts one file into the folder of targetFile, passing only its bare file name to
        /// Unzip; a false result is logged as not found and no exception is raised.
        /// </summary>
        private void installFile(Unzip sourceZip, String targetFile)
        {
            bool result = sourceZip.Extract(Path.GetFileName(targetFile), Path.GetDirectoryName(targetFile));
            if (!result)
            {
                _logger.ErrorFormat("installFile(): Can't find file {0}", Path.GetFileName(targetFile));
            }
        }

        /// <summary>
        /// Returns null if the packet is not available
        /// </summary>
        private String getPacketFullyQualifiedFile(VersionType version, FileInfo.PacketType packet)
        {
            // Lookup order: packet directory first, then its 64Bit or 32Bit subfolder by operating
            // system bitness, e.g. D:\Packets\name, then D:\Packets\64Bit\name.
            String fileName = getPacketFile(version, packet);
            String fullFile = Path.Combine(_packetDirectory, fileName);
            // A file at the top level wins over a copy in a bitness subfolder.
            if (File.Exists(fullFile))
            {
                return fullFile;
            }
            else
            {
                String subDir;
                // Chooses the subfolder from the bitness of the operating system, not of the
                // running process.
                if (Environment.Is64BitOperatingSystem)
                {
                    subDir = Path.Combine(_packetDirectory, "64Bit");
                }
                else
                {
                    subDir = Path.Combine(_packetDirectory, "32Bit");
                }
                fullFile = Path.Combine(subDir, fileName);
                if (File.Exists(fullFile))
                {
                    return fullFile;
                }
                else
                {
                    // Null is the only signal of a missing packet; install turns it into an
                    // exception.
                    return null;
                }

            }
        }

        #endregion

    }
}
