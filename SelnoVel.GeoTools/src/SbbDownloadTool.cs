/*
 * Downloads timetable PDFs for one timetable year into a working directory. process fixes the
 * year, loads the list of field numbers from a CSV file (downloading it first if missing), logs
 * duplicates, fetches one PDF per field and finally a line plan PDF. Each download is skipped when
 * its target file already exists, so a run that stopped midway can be repeated and only fetches
 * the missing files. Values from the CSV become parts of file names, and getTimetables writes only
 * files whose full path stays inside the working directory.
 */
using System;
using System.IO;
using System.Net;
using log4net;
using System.Collections.Generic;
using SelnoVel.GeoDataAbstractionLayer;

namespace SelnoVel.GeoTools
{
    //http://www.fahrplanfelder.ch/
    //http://nummern.fahrplanfelder.ch/typo3conf/ext/st_fnv/pi1/csv_export.php?n=22
    //http://nummern.fahrplanfelder.ch/typo3conf/ext/st_fnv/pi1/csv_export.php?n=23
    //http://www.fahrplanfelder.ch/fileadmin/fap_explanations/pdf-Dateien/kb1.pdf
    //http://www.fahrplanfelder.ch/fileadmin/eigenschaften/pdf-Dateien/kb3.pdf
    //http://www.fahrplanfelder.ch/fileadmin/eigenschaften/pdf-Dateien/kb4.pdf
    //http://www.fahrplanfelder.ch/fileadmin/fap_pdf_nets/2013/kb1.pdf


    public class SbbDownloadTool: BaseTool
    {
        #region private members
        private static readonly ILog _logger =  LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private const string TOOL_COMMAND_LINE = "/sbb";
        private readonly string TIMETABLE_FIELDS_FILENAME = @"AAA_TimetableFields.csv";

        private string _workingDir;
        /// <summary>
        /// Only a default; process overwrites it from the current date before any URL is built.
        /// </summary>
        private int _timetableYear = 2013;
        private List<string> _timetableFieldList = new List<string>();
  
        #endregion

        #region public methods
        //====================================================
        public SbbDownloadTool( ActionIndicationDelegate     onActionIndicationHandler,
                                ProgressIndicationDelegate    onProgressIndicationHandler):
            base(onActionIndicationHandler, onProgressIndicationHandler)

        {
            _toolCommandLine = TOOL_COMMAND_LINE;
        }

        //====================================================
        public int execute(string workingDir)
        {
            executionStarted();

            _workingDir = workingDir;

            // verifyArguments accepts everything, so a bad working directory only shows up as an
            // exception inside process.
            if (verifyArguments() == false)
            {
                return (int)EXIT_CODE.INPUT_PARAMETERS_CORRUPT;
            }

            try
            {
                return process();
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("execute(): Exception during execution = {0}", ex.ToString());
                return (int)EXIT_CODE.UNKNOWN_PROBLEM_OCCURED;
            }
        }
        #endregion
        #region private methods
        //====================================================
        private int process()
        {
            // The year comes first because both the CSV export and the PDF URLs depend on it.
            _timetableYear = calculateTimetableYear();

            _timetableFieldList = getTimetableFields();

            analyzeTimetableFields(_timetableFieldList);

            getTimetables(_timetableFieldList);

            downloadPlan();


            return (int)EXIT_CODE.SUCCESS;
        }

        //====================================================
        private bool verifyArguments()
        {
            return true;
        }
        /// <summary>
        /// Takes the second ';'-separated column, trims spaces and then double quotes, turns inner
        /// spaces into '_' and cuts at the first '/'. It returns null for lines with fewer than two
        /// columns and for the header value feld_nr. Example: 7;"300.1" gives 300.1, and 7;"100 /
        /// 101" gives 100_.
        /// </summary>
        private string getField(string line)
        {
            string[] parts = line.Split(new char[]{';'});
            if(parts == null)
            {
                return null;
            }

            if(parts.Length < 2)
            {
                return null;
            }

            string field = parts[1];
            field = field.Trim(new char[]{' '});
            field = field.Trim(new char[]{'\"'});
            

            if(field == "feld_nr")
            {
                return null;
            }

            // convert spaces to _
            field = field.Replace(' ', '_');

            // if there is a '/' in the string delete it an the following path.
            int pos = field.IndexOf('/');
            if(pos >= 0)
            {
                field = field.Substring(0, pos);
                _logger.InfoFormat("getField(): Found and the char \'/\' and corrected the field to: {0}", field);
            }

            return field;
        }

        //====================================================
        private List<string> getTimetableFields()
        {
            string fullpathFieldFile = Path.Combine(_workingDir, TIMETABLE_FIELDS_FILENAME);

            if(File.Exists(fullpathFieldFile) ==false)
            {
                // The export number counts from 25 for the year 2013, so 2014 requests 26.
                int yearSetting = 25 + _timetableYear - 2013;

                WebClient wc = new WebClient();
                string fieldsUrl = String.Format("http://nummern.fahrplanfelder.ch/typo3conf/ext/st_fnv/pi1/csv_export.php?n={0}", yearSetting);
                // The CSV is cached under a fixed name, so when the year changes the old list is
                // reused until the file is deleted.
                wc.DownloadFile(fieldsUrl, fullpathFieldFile);
            }

            List<string> fieldList = new List<string>();
            using (StreamReader sr = new StreamReader(fullpathFieldFile))
            {
                String line;
                // Read and display lines from the file until the end of 
                // the file is reached.
                while ((line = sr.ReadLine()) != null)
                {
                    string field = getField(line);
                    if(field != null)
                    {
                        fieldList.Add(field);

                    }
                }
            }

            return fieldList;
        }

        //====================================================
        private void downloadPlan()
        {
            // Fetched once under a fixed name; its URL does not depend on _timetableYear.
            string planPath = Path.Combine(_workingDir, @"AAA_SBB_LinePlan.pdf");
            if(File.Exists(planPath) == false)
            {
                WebClient wc = new WebClient();
                    
                String url = @"http://www.fahrplanfelder.ch/fileadmin/fap_explanations/pdf-Dateien/kb1.pdf";
                wc.DownloadFile(url, planPath);
            }
        }

        //====================================================
        private void analyzeTimetableFields(List<string> timetableFieldList)
        {
            // Counts each value against the whole list, so a value occurring n times is logged n
            // times. Duplicates are only reported and stay in the list; they map to the same PDF
            // file, which getTimetables then downloads once.
            foreach(string f in timetableFieldList)
            {
                int count = 0;
                foreach(string ff in timetableFieldList)
                {
                    if(ff == f)
                    {
                        count++;
                    }
                }

                if(count != 1)
                {
                    _logger.InfoFormat("analyzeTimetableFields(): The follwoing field {0} was found {1} times", f, count);
                }
            }
        }

        //====================================================
        private void getTimetables(List<string> timetableFieldList)
        {
            int maxCnt = timetableFieldList.Count;
            int cnt = 1;
            foreach(string field in timetableFieldList)
            {
                // cnt starts at 1, so progress is logged at the 10th, 20th and every further tenth
                // field.
                if(cnt%10==0)
                {
                    _logger.InfoFormat("getTimetables(): Download field {0}/{1}", cnt, maxCnt);
                }
                
                string fullpathTimetable = String.Format(@"SBBLine {0}.pdf", field);
                fullpathTimetable = Path.Combine(_workingDir, fullpathTimetable);
                // Fields whose combined path resolves outside the working directory are logged and
                // skipped instead of downloaded.
                if(isInWorkingDir(fullpathTimetable) == false)
                {
                    _logger.WarnFormat("getTimetables(): Skipped the field {0}, as its file would lie outside the working directory", field);
                }
                else if(File.Exists(fullpathTimetable) == false)
                {
                    WebClient wc = new WebClient();
                    
                    // The field goes into the URL as cleaned by getField, with spaces already
                    // turned into '_'.
                    String url = String.Format(@"http://www.fahrplanfelder.ch/fileadmin/fap_pdf_fields/{0}/{1}.pdf", _timetableYear, field);

                    wc.DownloadFile(url, fullpathTimetable);
                }
                
                cnt++;
            }
        }

        //====================================================
        private bool isInWorkingDir(string path)
        {
            // Compares full paths case-insensitively; the separator appended to the base keeps a
            // sibling folder such as W2 from passing as inside W, and an empty working directory
            // falls back to the current directory.
            string baseDir = Path.GetFullPath(String.IsNullOrEmpty(_workingDir) ? "." : _workingDir)
                                 .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        //====================================================
        private int calculateTimetableYear()
        {
            // April 2012, Mai 2012, Juni 2012, Juli 2012, August 2012, September 2012, Oktober 2012, November 2012 und Dezember 2012 (bis zum Fahrplanwechsel am 09.12.2012) --> FAP2012
            // Januar 2013, Februar 2013 und März 2013 (bis zum Fahrplanwechsel am 15.12.2012) --> FAP2012. 
            // April 2013 (bis zum Fahrplanwechsel am 09.12.2012) --> FAP 2013

            DateTime theTime = System.DateTime.Now;
            // From day 9 of month 12 onward the following year is returned; every other day
            // returns the current year.
            int year = theTime.Year;
            if(theTime.Month ==12 && theTime.Day >= 9)
            {
                year++;
            }

            return year;
        }
        #endregion
    }
}
