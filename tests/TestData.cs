using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace SelnoVel.GeoTools.Tests
{
    /// <summary>
    /// Folders and files the tests make, and Debian's GDAL programs to look at the products.
    /// </summary>
    public static class TestData
    {
        private static readonly object _lock = new object();
        private static bool _installed;
        private static string _webRoot;
        private static string _ftpRoot;

        /// <summary>
        /// Installs the stand-in GDAL packet beside the tests the way the start does.
        /// </summary>
        public static void installGdal()
        {
            lock (_lock)
            {
                if (!_installed)
                {
                    int exitCode;
                    Start.run(out exitCode);
                    _installed = true;
                }
            }
        }

        /// <summary>
        /// The folder the stand-in web server answers from, laid out as host/path; the server is
        /// started on first use and the program reaches it as its HTTP proxy.
        /// </summary>
        public static string webRoot()
        {
            lock (_lock)
            {
                if (_webRoot == null)
                {
                    _webRoot = newDir();
                    int port = new Random().Next(20000, 40000);
                    Process server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" \"{1}\" {2}",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web_server.py"), _webRoot, port)) { UseShellExecute = false });
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
                    // What http_proxy does for the started program; this process may have read it already.
                    System.Net.WebRequest.DefaultWebProxy = new System.Net.WebProxy("http://127.0.0.1:" + port);
                    // What the program's config sets (connectionManagement).
                    System.Net.ServicePointManager.DefaultConnectionLimit = 1000;
                    waitForPort(port);
                }
                return _webRoot;
            }
        }

        /// <summary>
        /// The folder the stand-in FTP server answers from, started on first use at the address
        /// the test configuration names (modisServer).
        /// </summary>
        public static string ftpRoot()
        {
            lock (_lock)
            {
                if (_ftpRoot == null)
                {
                    _ftpRoot = newDir();
                    string port = System.Configuration.ConfigurationManager.AppSettings["modisServer"].Split(':')[1];
                    Process server = Process.Start(new ProcessStartInfo("/usr/bin/python3", string.Format("\"{0}\" \"{1}\" {2}",
                        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ftp_server.py"), _ftpRoot, port)) { UseShellExecute = false });
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => server.Kill();
                    waitForPort(int.Parse(port));
                }
                return _ftpRoot;
            }
        }

        /// <summary>
        /// Waits (10 s at most) until a server listens on the port of this machine.
        /// </summary>
        private static void waitForPort(int port)
        {
            for (int trial = 0; trial < 100; trial++)
            {
                try
                {
                    using (new System.Net.Sockets.TcpClient("127.0.0.1", port))
                    {
                        return;
                    }
                }
                catch (System.Net.Sockets.SocketException)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// A display for the clipboard: a virtual one (Xvfb) where there is none.
        /// </summary>
        public static void display()
        {
            lock (_lock)
            {
                if (Environment.GetEnvironmentVariable("DISPLAY") == null)
                {
                    string display = ":" + new Random().Next(100, 999);
                    Process xvfb = Process.Start(new ProcessStartInfo("Xvfb", display) { UseShellExecute = false });
                    AppDomain.CurrentDomain.ProcessExit += (sender, e) => xvfb.Kill();
                    Environment.SetEnvironmentVariable("DISPLAY", display);
                    System.Threading.Thread.Sleep(1000);
                }
            }
        }

        /// <summary>
        /// Puts a file on the stand-in web server under http://host/path.
        /// </summary>
        public static void serve(string hostAndPath, byte[] content)
        {
            string file = Path.Combine(webRoot(), hostAndPath);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllBytes(file, content);
        }

        public static string newDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "geotools-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// An ArcView ASCII grid of size x size cells whose value (by row and column) rises from
        /// west to east unless given.
        /// </summary>
        public static string asciiGrid(string file, double xll, double yll, double cellSize, int size, string center = "corner", Func<int, int, int> value = null)
        {
            value = value ?? ((row, col) => 500 + 10 * col + 3 * row);
            StringBuilder text = new StringBuilder();
            text.AppendFormat("ncols {0}\nnrows {0}\nxll{1} {2}\nyll{1} {3}\ncellsize {4}\nnodata_value -9999\n",
                size, center, xll.ToString(System.Globalization.CultureInfo.InvariantCulture),
                yll.ToString(System.Globalization.CultureInfo.InvariantCulture), cellSize.ToString(System.Globalization.CultureInfo.InvariantCulture));
            for (int row = 0; row < size; row++)
            {
                text.AppendLine(string.Join(" ", Enumerable.Range(0, size).Select(col => value(row, col).ToString())));
            }
            File.WriteAllText(file, text.ToString());
            return file;
        }

        /// <summary>
        /// A lossless JPEG 2000 raster of 256 x 256 cells of 10 m in EPSG 32632 with its upper left
        /// corner at 600000/5002560, one band per value function.
        /// </summary>
        public static string jp2(string file, params Func<int, int, int>[] bands)
        {
            string[] grids = bands.Select((band, i) => asciiGrid(file + i + ".asc", 600000, 5000000, 10, 256, "corner", band)).ToArray();
            run("gdalbuildvrt", new[] { "-separate", file + ".vrt" }.Concat(grids).ToArray());
            run("gdal_translate", "-ot", "Byte", "-a_srs", "EPSG:32632", "-of", "JP2OpenJPEG", "-co", "REVERSIBLE=YES", "-co", "QUALITY=100", file + ".vrt", file);
            return file;
        }

        /// <summary>
        /// The SRTM archive (K32.zip by default) in the folder, holding the 3 arc second tile of the
        /// degree north and east (N42E010.hgt by default).
        /// </summary>
        public static string srtmZip(string dir, int lat = 42, int lon = 10, string archive = "K32.zip")
        {
            string tile = string.Format("N{0:D2}E{1:D3}", lat, lon);
            asciiGrid(Path.Combine(dir, tile + ".asc"), lon - 1 / 2400.0, lat - 1 / 2400.0, 1 / 1200.0, 1201);
            run("gdal_translate", "-of", "SRTMHGT", "-ot", "Int16", Path.Combine(dir, tile + ".asc"), Path.Combine(dir, tile + ".hgt"));
            return zip(Path.Combine(dir, archive), Path.Combine(dir, tile + ".hgt"));
        }

        /// <summary>
        /// A three band web Mercator raster (EPSG 3857) of one colour on whole tiles of the zoom
        /// level: from tile column 113 and the row below tile row 543 (counted from the equator
        /// and Greenwich), 2 x 2 tiles of level 12 at any level.
        /// </summary>
        public static string webMercatorJp2(string file, int zoomLevel, int red)
        {
            double tile12 = 20037508.342789244 / 2048;
            int size = 512 << (zoomLevel - 12);
            run("gdal_create", "-of", "GTiff", "-outsize", size.ToString(), size.ToString(), "-bands", "3", "-burn", red.ToString(), "-burn", "150", "-burn", "200", "-ot", "Byte",
                "-a_srs", "EPSG:3857", "-a_ullr", (113 * tile12).ToString("R"), (543 * tile12).ToString("R"), (115 * tile12).ToString("R"), (541 * tile12).ToString("R"), file + ".tif");
            run("gdal_translate", "-of", "JP2OpenJPEG", file + ".tif", file);
            File.Delete(file + ".tif");
            return file;
        }

        /// <summary>
        /// Packs the files into a zip archive, each under its file name.
        /// </summary>
        public static string zip(string zipFile, params string[] files)
        {
            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zip = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(File.Create(zipFile)))
            {
                foreach (string file in files)
                {
                    zip.PutNextEntry(new ICSharpCode.SharpZipLib.Zip.ZipEntry(Path.GetFileName(file)));
                    byte[] content = File.ReadAllBytes(file);
                    zip.Write(content, 0, content.Length);
                }
            }
            return zipFile;
        }

        /// <summary>
        /// Starts GeoToolsCmd.exe under Mono in a process of its own, for the tools that look for
        /// their files beside the program; returns what it printed.
        /// </summary>
        public static string runProgram(out int exitCode, params string[] args)
        {
            return runProgramIn(null, null, out exitCode, args);
        }

        /// <summary>
        /// Starts GeoToolsCmd.exe like runProgram, in the folder dir and with httpProxy as its
        /// http_proxy where they are given.
        /// </summary>
        public static string runProgramIn(string dir, string httpProxy, out int exitCode, params string[] args)
        {
            return run(out exitCode, dir, httpProxy, "mono", new[] { Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "GeoToolsCmd.exe") }.Concat(args).ToArray());
        }

        /// <summary>
        /// Makes the culture, a decimal comma one such as "de-DE", this thread's until disposed.
        /// </summary>
        public static IDisposable culture(string name)
        {
            return new CultureScope(new System.Globalization.CultureInfo(name));
        }

        private class CultureScope : IDisposable
        {
            private readonly System.Globalization.CultureInfo _previous = System.Threading.Thread.CurrentThread.CurrentCulture;

            public CultureScope(System.Globalization.CultureInfo culture)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = culture;
            }

            public void Dispose()
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = _previous;
            }
        }

        /// <summary>
        /// Runs one of Debian's programs and returns what it printed.
        /// </summary>
        public static string run(string program, params string[] args)
        {
            int exitCode;
            return run(out exitCode, null, null, program, args);
        }

        private static string run(out int exitCode, string dir, string httpProxy, string program, params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo(program, string.Join(" ", args.Select(a => "\"" + a.Replace(@"\", "/") + "\"")))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = dir ?? "",
            };
            if (httpProxy != null)
            {
                info.EnvironmentVariables["http_proxy"] = httpProxy;
            }
            // The GDAL provider points these at the Windows bundle.
            info.EnvironmentVariables.Remove("GDAL_DATA");
            info.EnvironmentVariables.Remove("PROJ_LIB");
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return output;
            }
        }
    }

    /// <summary>
    /// A test that works in a folder of its own.
    /// </summary>
    public abstract class FolderTest
    {
        protected readonly string _dir = TestData.newDir();

        protected string file(string name)
        {
            return Path.Combine(_dir, name);
        }

        /// <summary>
        /// A shape file of the GeoJSON features, in the spatial reference system srs ("" for none).
        /// </summary>
        protected string shapes(string name, string srs, params string[] features)
        {
            File.WriteAllText(file(name + ".geojson"), "{\"type\":\"FeatureCollection\",\"features\":[" + string.Join(",", features) + "]}");
            string[] assign = srs == "" ? new string[0] : new[] { "-a_srs", srs };
            TestData.run("ogr2ogr", assign.Concat(new[] { file(name + ".shp"), file(name + ".geojson") }).ToArray());
            return file(name + ".shp");
        }
    }
}
