using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using OSGeo.OGR;
using SelnoVel.Configuration;
using SelnoVel.GeoDataAbstractionLayer;
using SelnoVel.Utils;

namespace SelnoVel.AvalancheRisk
{
    /// <summary>
    /// The avalanche bulletin: its danger districts, polygons (EPSG 21781) with the fields DANGER
    /// (level 1..5), ELEVATION (the core zone lies above it, m), ASPECTFROM and ASPECTTO (the core
    /// zone's aspects, degrees clockwise from north, e.g. 270 and 90 for the northern half) and
    /// EDITION. The latest bulletin created is current.
    /// </summary>
    public class AvalancheInfo
    {
        public class District
        {
            public Geometry area;
            public int danger;
            public double elevation;
            public double aspectFrom;
            public double aspectTo;
        }

        private readonly DataSource _dataSource;

        public static AvalancheInfo current { get; private set; }

        public string edition { get; private set; }
        public List<District> districts { get; private set; }

        private AvalancheInfo(DataSource dataSource)
        {
            _dataSource = dataSource;
            districts = new List<District>();
            foreach (Feature feature in OgrHelper.getFeatures(dataSource, 0).Where(f => f != null))
            {
                districts.Add(new District
                {
                    area = feature.GetGeometryRef(),
                    danger = OgrHelper.readIntegerField(feature, "DANGER"),
                    elevation = OgrHelper.readDoubleField(feature, "ELEVATION"),
                    aspectFrom = OgrHelper.readDoubleField(feature, "ASPECTFROM"),
                    aspectTo = OgrHelper.readDoubleField(feature, "ASPECTTO"),
                });
                edition = OgrHelper.readStringField(feature, "EDITION");
            }
        }

        /// <summary>
        /// Reads the districts from avalancheInfoFile, or when it is "" from the bulletin server:
        /// the setting avalancheBulletin names the address of a zip holding the districts'
        /// shape file, which is unpacked into workingDir\Bulletin.
        /// </summary>
        public static AvalancheInfo create(string workingDir, string avalancheInfoFile, object[] settings)
        {
            if (avalancheInfoFile == null || avalancheInfoFile == "")
            {
                string dir = Path.Combine(workingDir, "Bulletin");
                Directory.CreateDirectory(dir);
                string zipFile = Path.Combine(dir, "bulletin.zip");
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(AppConfigWrapper.avalancheBulletin, zipFile);
                }
                Unzip unzip = new Unzip(zipFile);
                foreach (string file in unzip.GetFiles().Where(f => f != ""))
                {
                    unzip.Extract(file, dir);
                }
                avalancheInfoFile = Directory.GetFiles(dir, "*.shp").First();
            }
            DataSource dataSource = OgrHelper.openDataSource(avalancheInfoFile);
            if (dataSource == null)
            {
                throw new Exception(string.Format("AvalancheInfo.create(): Can't open the bulletin {0}", avalancheInfoFile));
            }
            current = new AvalancheInfo(dataSource);
            return current;
        }
    }
}
