/*
 * Ensures a coastline shapefile exists in a working directory, fetching and unpacking it only when
 * it is missing. execute stores the directory and hands off to process, which returns early if the
 * .shp is already there. Otherwise process downloads the .tar.bz2 archive with retries, unpacks
 * the bzip2 layer to a single tar file, and then unpacks the tar entries. Entries that resolve
 * outside the working directory are refused at both unpack stages. Exceptions thrown along the way
 * are logged by execute and turned into ERROR_OTHER.
 */
using System;
using System.Reflection;
using System.Net;
using log4net;
using SelnoVel.Utils;
using System.IO;
using System.ComponentModel.DataAnnotations;

namespace SelnoVel.GeoTools
{
    public class CoastlineDownloadTool : BaseTool
    {
        /// <summary>
        /// Base name shared by the archive (.tar.bz2) and the expected shapefile (.shp); the
        /// download request is built from the archive's file name, so changing this changes what is
        /// fetched.
        /// </summary>
        public const string COASTLINE_NAME = "processed_p";
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/downloadCoastlines";
        /// <summary>
        /// Set by execute before process runs; every path check and extraction target is derived
        /// from it.
        /// </summary>
        private string _workingDir;

        public CoastlineDownloadTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
            : base(onActionIndicationHandler, onProgressIndicationHandler)
        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        [Display(Description = "Downloads a coastline shape files from the entire world.")]
        public int execute(string workingDir)
        {
            executionStarted();
            _workingDir = workingDir;
            if (verifyArguments() == false)
            {
                return (int)ExitCode.ERROR_INVALID_ARGUMENTS;
            }
            // Exceptions from process, including those thrown for failed downloads or extraction,
            // end here as ERROR_OTHER; expected outcomes come back as exit codes.
            try
            {
                int retVal = process();
                return retVal;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return (int)ExitCode.ERROR_OTHER;
            }
        }

        private int process()
        {
            if (Directory.Exists(_workingDir) == false)
            {
                Directory.CreateDirectory(_workingDir);
            }
            string coastlineShape = Path.Combine(_workingDir, COASTLINE_NAME) + ".shp";
            // An existing shapefile short-circuits the run, so an earlier extraction is never
            // repeated or overwritten.
            if (File.Exists(coastlineShape) == true)
            {
                _logger.InfoFormat("execute(): The shape file {0} exists already", coastlineShape);
                return (int)ExitCode.OK;
            }

            string coastlineZipFile = Path.Combine(_workingDir, COASTLINE_NAME) + ".tar.bz2";
            downloadCoastlineZipFile(coastlineZipFile, NR_DOWNLOAD_TRIALS);
            // Returns null when the bzip2 archive does not hold exactly one entry or extraction
            // fails; unzipFromTar then throws, so the failure surfaces through execute.
            string tarFile = unzipFromBZip2(coastlineZipFile);
            unzipFromTar(tarFile);
            // Catches an archive that unpacked without error but did not contain the expected
            // shapefile name.
            if (File.Exists(coastlineShape) == false)
            {
                _logger.ErrorFormat("execute(): Unfortunately the expected shape file was not found!");
                return (int)ExitCode.ERROR_DATA;
            }
            return (int)ExitCode.OK;
        }


        private bool verifyArguments()
        {
            return true;
        }

        private void unzipFromTar(string tarFile)
        {
            if (tarFile == null)
            {
                throw new Exception("unzipFromTar(): tarFile is null");
            }
            Unzip unzip = new Unzip(tarFile);
            string[] files = unzip.GetFiles();

            foreach (string file in files)
            {
                // Entries are resolved against the working directory and extracted into their own
                // directory, so an entry like sub/x.shp lands in a subfolder.
                string fullFile = Path.Combine(_workingDir, file);
                if (isInsideWorkingDir(fullFile) == false)
                {
                    _logger.ErrorFormat("unzipFromTar(): Entry {0} from {1} lies outside of {2}", file, tarFile, _workingDir);
                    continue;
                }
                if (File.Exists(fullFile) == true)
                {
                    File.Delete(fullFile);
                }
                bool successfull = unzip.Extract(file, Path.GetDirectoryName(fullFile));
                if (successfull == false)
                {
                    throw new Exception(string.Format("unzipFromTar(): Problems to extract {0} from {1}", file, tarFile));
                }
            }
        }

        private string unzipFromBZip2(string zipFile)
        {
            if (zipFile == null)
            {
                throw new Exception("unzipFromBZip2(): tarFile is null");
            }
            Unzip unzip = new Unzip(zipFile);
            string[] files = unzip.GetFiles();
            if ((files == null)  || (files.Length != 1)) 
            {
                _logger.ErrorFormat("unzipFromBZip2(): Zip file {0} must hold one file, which is not the case!", zipFile);
                return null;
            }
            string file = files[0];
            string fullFile = Path.Combine(_workingDir, file);
            if (isInsideWorkingDir(fullFile) == false)
            {
                _logger.ErrorFormat("unzipFromBZip2(): Entry {0} from {1} lies outside of {2}", file, zipFile, _workingDir);
                return null;
            }
            // A tar left by an earlier run is reused rather than extracted again.
            if (File.Exists(fullFile) == true)
            {
                return fullFile;
            }
            bool successfull = unzip.Extract(file, Path.GetDirectoryName(fullFile));
            if (successfull == false)
            {
                _logger.ErrorFormat("unzipFromBZip2(): Problems to extract {0} from {1}", file, zipFile);
                return null;
            }
            return fullFile;
        }

        private bool isInsideWorkingDir(string fullFile)
        {
            // The trailing separator prevents a prefix match on a sibling folder: for base
            // C:\work, C:\workX\a.shp does not start with C:\work\ and is rejected, while
            // C:\work\a.shp passes. Both sides go through GetFullPath first, so ..\ segments are
            // resolved, and case is ignored.
            string baseDir = Path.GetFullPath(_workingDir);
            if (baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) == false)
            {
                baseDir += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(fullFile).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        private void downloadCoastlineZipFile(string zipFile, int nrTrials)
        {
            // Returns at the first successful trial; after nrTrials failures, or at once when
            // nrTrials is zero or less, an exception ends the run.
            for (int trialNr = 0; trialNr < nrTrials; trialNr++)
            {
                bool successfull = downloadCoastlineZipFile(zipFile);
                if (successfull == true)
                {
                    return;
                }
            }
            throw new Exception("downloadCoastlineZipFile(): Problems to download the coastfile!");
        }

        private bool downloadCoastlineZipFile(string zipFile)
        {
            // An archive already on disk counts as a successful download, so reruns skip the
            // network.
            if (File.Exists(zipFile) == true)
            {
                return true;
            }
            WebClient client = new WebClient();
            // The remote name is the local archive's file name, so the request asks the
            // OpenStreetMap tile server for processed_p.tar.bz2.
            string url = String.Format("http://tile.openstreetmap.org/{0}", Path.GetFileName(zipFile));
            try
            {
                _logger.InfoFormat("downloadCoastlineZipFile: Started!");
                client.DownloadFile(url, zipFile);
                _logger.InfoFormat("downloadCoastlineZipFile: Successfully downloaded!");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
