using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.GeoTools;
using SelnoVel.Utils;

namespace GeoToolsCmd
{
    /// <summary>
    /// Runs one tool of SelnoVelGeoTools from the command line: the first argument is the tool's
    /// command word, the others its parameters. Without a command it prints every tool's usage.
    /// </summary>
    public class Program
    {
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static int Main(string[] args)
        {
            BasicConfigurator.Configure(new ConsoleAppender { Layout = new PatternLayout("%message%newline") });
            return run(args);
        }

        public static int run(string[] args)
        {
            // Windows gives every program a TEMP folder; the tools rely on it.
            if (Environment.GetEnvironmentVariable("TEMP") == null)
            {
                Environment.SetEnvironmentVariable("TEMP", System.IO.Path.GetTempPath());
            }

            // The tools run GDAL's programs from <app>\GDAL, installed from the packet beside the program.
            string appDir = AssemblyUtils.getAssemblyDirectory(Assembly.GetEntryAssembly());
            GDALInstaller installer = new GDALInstaller(appDir, GDALInstaller.VersionType.GDAL1_10_1_MAPSERVER6_4_0);
            try
            {
                if (!installer.isInstalled(appDir))
                {
                    installer.install(appDir);
                }
            }
            catch (Exception e)
            {
                // Tools that need no GDAL still run; the others fail on their own.
                _logger.Error(e.Message);
            }

            List<BaseTool> tools = typeof(BaseTool).Assembly.GetTypes()
                .Where(type => type.IsSubclassOf(typeof(BaseTool)) && !type.IsAbstract)
                .OrderBy(type => type.Name)
                .Select(type => (BaseTool)Activator.CreateInstance(type,
                    new BaseTool.ActionIndicationDelegate(onActionIndication),
                    new BaseTool.ProgressIndicationDelegate(onProgressIndication)))
                .ToList();

            BaseTool tool = tools.FirstOrDefault(t => t.handlesCommandLine(args));
            if (tool == null)
            {
                foreach (BaseTool t in tools)
                {
                    t.printCommandLine();
                }
                return args.Length == 0 ? 0 : 1;
            }

            string errorMessage = null;
            IList<string> outputFiles = null;
            ManualResetEvent stopped = new ManualResetEvent(false);
            Executer executer = new Executer(tool, tool.parseArguments(true, args));
            executer.stoppedEvent += (message, files) =>
            {
                errorMessage = message;
                outputFiles = files;
                stopped.Set();
            };
            executer.start();
            stopped.WaitOne();

            _logger.Info(errorMessage ?? BaseTool.getErrorMessage(BaseTool.ERROR_NONE));
            foreach (string file in outputFiles ?? new List<string>())
            {
                _logger.InfoFormat("Output file: {0}", file);
            }
            return errorMessage == null ? 0 : 1;
        }

        private static void onActionIndication(string currentActionMessage)
        {
            _logger.Info(currentActionMessage);
        }

        private static void onProgressIndication(int currentStepNumber, int totalStepNumber)
        {
            _logger.InfoFormat("Step {0} of {1}", currentStepNumber, totalStepNumber);
        }
    }
}
