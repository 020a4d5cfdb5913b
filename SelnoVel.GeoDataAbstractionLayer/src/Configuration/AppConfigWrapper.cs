using System;
using System.Configuration;

namespace SelnoVel.Configuration
{
    /// <summary>
    /// Settings from the program's config file (GeoToolsCmd.exe.config, appSettings).
    /// </summary>
    public class AppConfigWrapper
    {
        /// <summary>
        /// 1 writes JPEG 2000 instead of ECW; any other value is the ECW target compression ratio.
        /// </summary>
        public static int ecwCompressionFactor
        {
            get { return Convert.ToInt32(ConfigurationManager.AppSettings["ecwCompressionFactor"]); }
        }

        /// <summary>
        /// The address of the avalanche bulletin (a zip of its danger districts' shape file).
        /// </summary>
        public static string avalancheBulletin
        {
            get { return ConfigurationManager.AppSettings["avalancheBulletin"]; }
        }

        /// <summary>
        /// The FTP server (host[:port]) of the MODIS land cover tiles, ftp.glcf.umd.edu unless set.
        /// </summary>
        public static string modisServer
        {
            get { return ConfigurationManager.AppSettings["modisServer"] ?? "ftp.glcf.umd.edu"; }
        }
    }
}
