/*
 * Runs the command-line program in-process and checks the coordinate tool, argument parsing and
 * the stopping of a running tool. Start sends all log4net output to one memory appender and
 * returns the messages of a single run, so tests judge a run by its log text and exit code. The
 * other tests call BaseTool and Executer directly.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using SelnoVel.GeoTools;
using Xunit;

namespace SelnoVel.GeoTools.Tests
{
    /// <summary>
    /// Runs the program's start with a command line and collects what it logs.
    /// </summary>
    public static class Start
    {
        /// <summary>
        /// One appender serves the whole test process. BasicConfigurator attaches it in the static
        /// constructor, before any run.
        /// </summary>
        private static readonly MemoryAppender _appender = new MemoryAppender();

        static Start()
        {
            BasicConfigurator.Configure(_appender);
        }

        public static string run(out int exitCode, params string[] args)
        {
            // Tests may run in parallel on the shared appender, so the lock keeps one run's
            // messages apart from another's between Clear and GetEvents.
            lock (_appender)
            {
                _appender.Clear();
                exitCode = GeoToolsCmd.Program.run(args);
                return string.Join("\n", _appender.GetEvents().Select(e => e.RenderedMessage));
            }
        }
    }

    public class CoordinateToolTests
    {
        [Fact]
        public void ConvertsWgs84ToSwissGridAndBack()
        {
            int exitCode;
            string log = Start.run(out exitCode, "/coordinate", "4326", "21781", "8.543", "47.378");
            Assert.Equal(0, exitCode);
            // The regex takes the transformed x and y from the log. For WGS 84 8.543/47.378 it
            // expects Swiss grid values near 683400/248100.
            Match m = Regex.Match(log, @"x=([\d.]+), y=([\d.]+)");
            Assert.InRange(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 683300, 683500);
            Assert.InRange(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 247950, 248150);

            log = Start.run(out exitCode, "/coordinate", "21781", "4326", "683400", "248100");
            m = Regex.Match(log, @"x=([\d.]+), y=([\d.]+)");
            Assert.InRange(double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 8.542, 8.544);
            Assert.InRange(double.Parse(m.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 47.377, 47.379);
        }

        [Fact]
        public void AMistakeInTheArgumentsPrintsTheUsage()
        {
            int exitCode;
            string log = Start.run(out exitCode, "/coordinate", "4326", "21781", "abc", "47.378");
            Assert.NotEqual(0, exitCode);
            // An argument that cannot be parsed fails the run, and the log then shows the usage of
            // every tool, including the coordinate and template tools.
            Assert.Contains(">GeoToolsCmd /coordinate epsgIn epsgOut x y", log);
            Assert.Contains(">GeoToolsCmd /templateTool", log);
        }
    }

    public class BaseToolTests
    {
        private readonly TemplateTool _tool = new TemplateTool(null, null);

        [Fact]
        public void ParsesEachParameterByItsTypeInAnyCulture()
        {
            // de-DE writes 3.5 as 3,5, so parsing "3.5" below shows that the arguments are read
            // independently of the thread's culture.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            // With true, the first argument is the command, and each following string is converted
            // to the type at its place: string, int, byte, double and enum.
            object[] parameters = _tool.parseArguments(true, new[] { "/templateTool", "x", "1", "2", "3.5", "ENUM2" });
            Assert.Equal(new object[] { "x", 1, (byte)2, 3.5, TemplateTool.Param5_Enum.ENUM2 }, parameters);
        }

        [Fact]
        public void RefusesAWrongCountAnEnumInOtherCaseAndAnotherCommand()
        {
            // One argument too few gives null. With false the arguments come without the command,
            // and "enum2" in lower case matches no enum name.
            Assert.Null(_tool.parseArguments(true, new[] { "/templateTool", "x", "1", "2", "3.5" }));
            Assert.Null(_tool.parseArguments(false, new[] { "x", "1", "2", "3.5", "enum2" }));
            Assert.False(_tool.handlesCommandLine(new[] { "/coordinate", "x", "1", "2", "3.5", "ENUM2" }));
        }
    }

    public class SleepingTool : BaseTool
    {
        public SleepingTool() : base(null, null)
        {
            _toolCommandLine = "/sleep";
        }

        /// <summary>
        /// Executer calls this with the object array it was given, here 60000 ms, so the tool is
        /// still sleeping when it is stopped.
        /// </summary>
        public int execute(int milliseconds)
        {
            Thread.Sleep(milliseconds);
            return 0;
        }
    }

    public class ExecuterTests
    {
        [Fact]
        public void StoppingARunningToolReportsTheAbort()
        {
            Executer executer = new Executer(new SleepingTool(), new object[] { 60000 });
            string message = null;
            ManualResetEvent stopped = new ManualResetEvent(false);
            executer.stoppedEvent += (errorMessage, outputFiles) => { message = errorMessage; stopped.Set(); };
            executer.start();
            // The pause lets the tool start sleeping before stop is called. stoppedEvent passes
            // the error message and the output files, and the wait gives it 10 s to arrive.
            Thread.Sleep(300);
            executer.stop();
            Assert.True(stopped.WaitOne(10000));
            Assert.Equal("Tool got aborted", message);
        }
    }
}
