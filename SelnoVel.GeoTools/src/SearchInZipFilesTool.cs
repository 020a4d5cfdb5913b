/*------------------------------------------------------------------------------
 * description:
 * ------------
 * This is the SearchInZipFilesTool class with its dedicated methods
 *----------------------------------------------------------------------------*/
using System;
using System.Reflection;
using System.Globalization;
using System.ComponentModel.DataAnnotations;
using System.Text.RegularExpressions;
using System.IO;
using log4net;
using SelnoVel.Utils;

namespace SelnoVel.GeoTools
{
   /// <summary>
   /// Class SearchInZipFilesTool is a tool for searching a text in files contained in a zip file
   /// </summary>
   public class SearchInZipFilesTool : BaseTool
   {
      #region enums ................................................................

      /// <summary>
      /// Mode, if search in a directory should be done with or without including all its sub directories
      /// </summary>
      public enum SearchMode
      {
         /// <summary>
         /// The Display descriptions are the texts a caller can show for each option.
         /// </summary>
         [Display(Description = "Search only the search directory.")] ONLY_DIRECTORY,
         [Display(Description = "Search the search directory and all its sub directories.")] DIRECTORY_AND_SUBDIRECTORIES
      };

      /// <summary>
      /// Mode, if the search should be done matching or not matching cases
      /// </summary>
      public enum CaseMode
      {
         [Display(Description = "Search is case sensitive.")] MATCH_CASE,
         [Display(Description = "Search isn't case sensitive.")] DONT_MATCH_CASE
      };

      #endregion


      #region members ..............................................................

      // The logger, log4net
      private static readonly ILog                     _logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

      private const string                             TOOL_COMMAND_LINE = "/searchInZipFiles";
      
      // Arguments
      [Display(Description = "The text to be searched for.")]
      private string                                   _searchText = "Manifest";

      /// <summary>
      /// This default is overwritten by every call of execute.
      /// </summary>
      [Display(Description = "Directory, where zip files are located.")]
      private string                                   _searchDirectory = @"D:\Secure\Code\mobac1.9.2";

      [Display(Description = "Search only in the search directory or as well in all its sub directories.")]
      private SearchMode                               _searchMode = SearchMode.DIRECTORY_AND_SUBDIRECTORIES;

      [Display(Description = "Search matching case or ignoring case.")]
      private CaseMode                                 _caseMode = CaseMode.DONT_MATCH_CASE;

      [Display(Description = "Search patterns for the zip files. If you define more then one search pattern, separate them with |. Example: *src*.jar|*source*.jar")]
      private string                                   _zipFileSearchPattern = "*.jar";

      [Display(Description = "Search ptterns for the files within the zip files. If you define more then one search pattern, separate them with |. Example: *.java|*xml")]
      private string                                   _fileSearchPattern = "*.*";

      #endregion


      #region constructor ..........................................................

      /// <summary>
      /// Constructor of SearchInZipFilesTool
      /// </summary>
      public SearchInZipFilesTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler) : base(onActionIndicationHandler, onProgressIndicationHandler)
      {
         _toolCommandLine = TOOL_COMMAND_LINE;  
      }

      #endregion


      #region methods ..............................................................
          
      /// <summary>
      /// Method executes the SearchInZipFilesTool
      /// </summary>
      [Display(Description = "Searches a text in all files contained in zip files, that match the search pattern and are contained within the search directory or a sub directory of the search directory.")]
      public int execute(string searchText, string searchDirectory, SearchMode searchMode, CaseMode caseMode, string zipFileSearchPattern, string fileSearchPattern)
      {
         // Announce execution to base tool
         executionStarted();

         // Prepare parameters
         _searchText = searchText;
         _searchDirectory = searchDirectory;
         _searchMode = searchMode;
         _caseMode = caseMode;
         _zipFileSearchPattern = zipFileSearchPattern;
         _fileSearchPattern = fileSearchPattern;

         // Verify that all arguments are fine
         if (!verifyArguments())
         {
            return ERROR_PARAMETER_VERIFICATION;
         }

         // Process stuff
         try
         {
            // Search in zipfiles
            return process();

         } catch (Exception e)
         {
            // Info action
            _logger.ErrorFormat("execute(): Exception {0} ocurred!", e.ToString());

            // End of method execution
            return ERROR_EXCEPTION;
         }
      }

      /// <summary>
      /// Method returns the total number of files to scan
      /// </summary>
      private int getNumberFiles(string dir)
      {
         // This pass only counts files to give the progress total, and it must use the same
         // patterns, skips and recursion as searchInFiles so that the progress ends at the total.
         int numberOfFiles = 0;

         // Retrieve all zip-files from the search directory
         string[] zipFiles = FileSystem.GetFilesInDirectory(dir, _zipFileSearchPattern);

         // Process zip files
         foreach (string zipFile in zipFiles)
         {
            try
            {
               // Unzip the file
               Unzip unzip = new Unzip(zipFile);

               // Retrieve files contained in zip file
               string[] files = unzip.GetFiles(_fileSearchPattern);

               // Process files
               foreach (string file in files)
               {
                  // If it is no directory
                  if (file == "")
                  {
                     // Empty entry names are skipped, as the existing comment treats them as
                     // directory entries.
                     continue;
                  }

                  // Increment the number of files to process
                  numberOfFiles++;
               }
            } catch (Exception)
            {
               // An archive that can't be opened is skipped, and the search goes on with the next
               // one.
               _logger.WarnFormat("getNumberFiles(): Couldn't unzip the zipFile {0}", zipFile);
               continue;
            }
         }

         // In ONLY_DIRECTORY mode no sub directories are visited.
         if (_searchMode == SearchMode.ONLY_DIRECTORY)
         {
            // End of method execution
            return numberOfFiles;
         }

         // Get all sub-directories and search them recursively
         string[] subDirs = Directory.GetDirectories(dir);

         foreach (string subDir in subDirs)
         {
            // The recursion has no depth limit and follows every sub directory.
            numberOfFiles += getNumberFiles(subDir);
         }

         // End of method execution
         return numberOfFiles;
      }

      /// <summary>
      /// Method searches for the search text in the files contained in the zip files
      /// </summary>
      private int searchInFiles(string dir)
      {
         int numberOfSearchTextsFound = 0;

         // Retrieve all zip-files from the search directory
         string[] zipFiles = FileSystem.GetFilesInDirectory(dir, _zipFileSearchPattern);

         // Process zip files
         foreach (string zipFile in zipFiles)
         {
            try
            {
               // Unzip the file
               Unzip unzip = new Unzip(zipFile);

               // Retrieve files contained in zip file
               string[] files = unzip.GetFiles(_fileSearchPattern);

               // Process files
               foreach (string file in files)
               {
                  // If it is no directory
                  if (file == "")
                  {
                     // This skip must match the one in getNumberFiles so that each counted file
                     // advances the progress exactly once.
                     continue;
                  }

                  // Search in the file and add the number of found search texts
                  numberOfSearchTextsFound += searchInFile(zipFile, unzip, file);

                  // Increment current step number
                  raiseProgressIndicationEvent(++_currentStepNumber, _totalStepNumber);
               }
            } catch (Exception)
            {
               // A failure part way through an archive keeps the hits already counted from it but
               // loses the rest of its files, so progress may stop short of the total.
               _logger.WarnFormat("searchInFiles(): Couldn't unzip the zipFile {0}", zipFile);
               continue;
            }
         }

         if (_searchMode == SearchMode.ONLY_DIRECTORY)
         {
            // End of method execution
            return numberOfSearchTextsFound;
         }

         // Get all sub-directories and search them recursively
         string[] subDirs = Directory.GetDirectories(dir);

         foreach (string subDir in subDirs)
         {
            numberOfSearchTextsFound += searchInFiles(subDir);
         }

         // End of method execution
         return numberOfSearchTextsFound;
      }

      /// <summary>
      /// Method searches for the search text in the given file belonging to given zip file
      /// </summary>
      private int searchInFile(string zipFile, Unzip unzip, string file)
      {
         string tempDir = Environment.GetEnvironmentVariable("TEMP");
         // Only the file name is kept, so equally named entries from different folders of an
         // archive share one temporary path; any leftover file is deleted first so the existence
         // check below proves this extraction wrote it.
         string tempUnzippedFile = Path.Combine(tempDir, Path.GetFileName(file));

         if (File.Exists(tempUnzippedFile))
         {
            File.Delete(tempUnzippedFile);
         }

         // Extract the file to system temp directory
         if (!unzip.Extract(file, tempDir))
         {
            _logger.WarnFormat("searchInFile(): Problems to unzip file {0} from {1}", file, zipFile);
            return 0;
         }

         // Extract reporting success is not relied on alone; the file must be found where it is
         // expected.
         if (!File.Exists(tempUnzippedFile))
         {
            _logger.WarnFormat("searchInFile(): Problems to unzip file {0} from {1}, as file is not there, where it was expected", file, zipFile);
            return 0;
         }

         int numberOfSearchTextsFound = searchInFile(zipFile, file, tempUnzippedFile);

         // The temporary copy is removed after searching so that files do not pile up in the
         // temporary directory.
         if (File.Exists(tempUnzippedFile))
         {
            File.Delete(tempUnzippedFile);
         }

         // End of method execution
         return numberOfSearchTextsFound;
      }

      /// <summary>
      /// Method searches for search text in the given file part of given zip file
      /// </summary>
      private int searchInFile(string zipFile, string file, string tempUnzippedFile)
      {
         int numberOfSearchTextsFound = 0;
         // The invariant culture keeps case insensitive matching independent of the machine's
         // culture.
         CultureInfo cultureInfo = System.Globalization.CultureInfo.InvariantCulture;
         int lineNumber = 0;

         // Open unzipped file for reading
         using (StreamReader sr = href.Utils.EncodingTools.OpenTextFile(tempUnzippedFile))
         {
            // The stream's encoding is logged because the opening helper chooses it.
            _logger.InfoFormat("searchInFile(): The file {0} will be opened with the encoding \"{1}({2})\"", tempUnzippedFile, sr.CurrentEncoding.EncodingName, sr.CurrentEncoding.CodePage);

            string line;

            // Read file till its end
            while ((line = sr.ReadLine()) != null)
            {
               // Count line number
               lineNumber++;

               bool foundSearchText;
               
               // Test, if text can be found in line
               if (_caseMode == SearchInZipFilesTool.CaseMode.DONT_MATCH_CASE)
               {
                  foundSearchText = (cultureInfo.CompareInfo.IndexOf(line, _searchText, CompareOptions.IgnoreCase) >= 0);
               } else
               {
                  // Case sensitive search uses an ordinal Contains.
                  foundSearchText = (line.Contains(_searchText));
               }

               // A line is counted once however often the text appears in it, so the total counts
               // matching lines.
               if (foundSearchText)
               {
                  // Prepare output, clean the line of unnecassary spaces etc
                  string cleanedLine = cleanText(line);

                  // Prepare appropriate log message
                  string result = string.Format("Zip-File={0}, File={1}, LineNumber={2}, Line=\"{3}\"", zipFile, file, lineNumber, cleanedLine);
                  _logger.InfoFormat("searchInFile(): Search text got found: {0}", result);

                  // Announce search result
                  raiseActionIndicationEvent(result);

                  // Increment number of found search texts
                  numberOfSearchTextsFound++;
               }
            }
         }

         // End of method execution
         return numberOfSearchTextsFound;
      }

      /// <summary>
      /// Method cleans the text with it inner and surrounding spaces
      /// </summary>
      private string cleanText(string text)
      {
         // Remove multiple inner spaces
         string spaceCleanedLine = Regex.Replace(text, @"\s+", " ");

         // End of method execution
         return spaceCleanedLine;
      }

      /// <summary>
      /// Processes the SearchInZipFilesTool
      /// </summary>
      private int process()
      {
         // Determine total number of step, i.e. files to be analysed
         _totalStepNumber = getNumberFiles(_searchDirectory);
         // The counter is reset before searching so that repeated runs of one instance start the
         // progress at zero.
         _currentStepNumber = 0;

         // Initial indication of progress
         raiseProgressIndicationEvent();

         // Search in matching zip files in the search directory
         int numberOfSearchTextsFound = searchInFiles(_searchDirectory);

         // Announce result
         raiseActionIndicationEvent(string.Format("Found the search text \"{0}\" {1} times", _searchText, numberOfSearchTextsFound));

         // End of method execution
         return 0;
      }

      /// <summary>
      /// Method verifies if directory exists for search action
      /// </summary>
      private bool verifyArguments()
      {
         // Verify search directory
         if (!Directory.Exists(_searchDirectory))
         {
            // An empty search text would match every line, so it is rejected along with a missing
            // directory.
            _logger.ErrorFormat("verifyArguments(): The directory \"{0}\" doesn't exist", _searchDirectory);
            // End of method execution
            return false;
         }

         // Test, if search text exists
         if (_searchText == "")
         {
            _logger.ErrorFormat("verifyArguments(): The search text has no content");
            // End of method execution
            return false;
         }

         // End of method execution
         return true;
      }

      #endregion
   }
}
