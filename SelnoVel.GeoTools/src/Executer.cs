/*
 * Runs one BaseTool's execute call with a fixed argument array on its own background thread and
 * reports the end of the run through stoppedEvent. start creates and launches the thread, and stop
 * aborts it. threadMethod turns the tool's integer return code, an abort or any other exception
 * into an error message, which is null on success. It passes that message and the tool's output
 * files to the handler, or null files when the run failed. The _thread and _stopRequested fields
 * are used from both the caller's thread and the worker, and the handler runs on the worker
 * thread.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using log4net;
using System.Reflection;
using SelnoVel.MapGenerators;
using SelnoVel.TileCache;
using SelnoVel.Globals;

namespace SelnoVel.GeoTools
{
    #region Executer class

    public class Executer
    {
        /// <summary>
        /// errorMessage is null only when the tool returned SUCCESS; outputFiles is null whenever
        /// the run ended by an abort or an exception.
        /// </summary>
        public delegate void StoppedDelegate(string errorMessage, IList<string> outputFiles);
        public event StoppedDelegate stoppedEvent;

        /// <summary>
        /// Set only after Abort returned without throwing, so repeated stop calls return early;
        /// start clears it for the next run.
        /// </summary>
        private bool _stopRequested = false;
        /// <summary>
        /// Null before the first start and after threadMethod has finished; stop uses this to tell
        /// that nothing is running.
        /// </summary>
        private Thread _thread;

        private BaseTool _geoTool;
        private Object[] _parameters;

        #region public functions

        /// <summary>
        /// Only stores the tool and its arguments; nothing runs until start is called.
        /// </summary>
        public Executer(BaseTool geoTool, Object[] parameters)
        {
            _geoTool = geoTool;
            _parameters = parameters;
        }

        /// <summary>
        /// Each call creates a new thread and replaces _thread, so stop only ever acts on the most
        /// recently started thread.
        /// </summary>
        public void start()
        {
            _stopRequested = false;
            _thread = new Thread(new ThreadStart(threadMethod));
            _thread.Name = "MapProcessingThread";
            _thread.Start();
        }

        /// <summary>
        /// Abort raises ThreadAbortException inside threadMethod, whose handler reports
        /// THREAD_ABORT through stoppedEvent. If Abort itself throws, the exception is logged and
        /// _stopRequested stays false, so stop can be tried again.
        /// </summary>
        public void stop()
        {
            if (_stopRequested)
            {
                return;
            }

            if (_thread == null)
            {
                _logger.ErrorFormat("stop(): Can't stop, as there is no thread");
                return;
            }

            try
            {
                _thread.Abort();
                _logger.WarnFormat("stop(): Thread tried to be aborted");
                _stopRequested = true;
            }
            catch (Exception ex)
            {
                _logger.ErrorFormat("stop(): Exception = {0}", ex.ToString());
            }
        }
        #endregion

        private void threadMethod()
        {
            _logger.Info("threadMethod(): Started");
            string errorMessage;

            try
            {
                int result = _geoTool.execute(_parameters);                
                errorMessage = null;
                // Any code other than SUCCESS is turned into its message text, while output files
                // are still collected and passed on.
                if (result != (int)BaseTool.ReturnCodes.SUCCESS)
                {
                    errorMessage = BaseTool.getErrorMessage(result);
                }
                IList<string> outputFiles = _geoTool.getOutputFiles();
                // Clearing _thread makes a later stop log an error instead of aborting a finished
                // thread; it comes first, as the handler may start the next run.
                _thread = null;
                raiseStoppedEvent(errorMessage, outputFiles);
            }
            catch (ThreadAbortException)
            {
                // Reached when stop aborted the thread; no output files are collected, so the
                // handler receives null.
                _logger.Info("threadMethod(): Thread aborted");
                errorMessage = BaseTool.getErrorMessage((int) BaseTool.ReturnCodes.THREAD_ABORT);
                _thread = null;
                raiseStoppedEvent(errorMessage, null);
            }
            catch (Exception ex)
            {
                // Also catches an exception thrown by a stoppedEvent handler on the success path,
                // in which case the handler is called a second time with the ERROR_EXECUTION
                // message.
                _logger.ErrorFormat("threadMethod(): Exception during thread execution: {0}", ex.ToString());
                errorMessage = BaseTool.getErrorMessage((int)BaseTool.ReturnCodes.ERROR_EXECUTION);
                _thread = null;
                raiseStoppedEvent(errorMessage, null);
            }
        }

        private void raiseStoppedEvent(string errorMessage, IList<string> outputFiles)
        {
            // Copying the delegate first means an unsubscribe on another thread cannot make it
            // null between the check and the call.
            StoppedDelegate handler = stoppedEvent;
            if (handler != null)
            {
                handler(errorMessage, outputFiles);
            }
        }


        #region private members

        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
    #endregion
}
