/*
 * Wraps OGR vector work: creating or opening a data source, adding a layer whose spatial reference
 * comes from an EPSG code, reading named fields from features, splitting a route into pieces by a
 * profile, and bringing a layer's field schema in line with a wanted set. Creating and opening
 * both make sure the shared GDAL provider exists and register all OGR drivers before any driver
 * lookup. Field readers match names without regard to case and throw when the name is absent, and
 * the string reader also tries to undo a byte-wise reading of UTF-8 text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;

using OSGeo.GDAL;
using OSGeo.OGR;
using OSGeo.OSR;

using SelnoVel.Utils;
using SelnoVel.DotNetProj4;

using log4net;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class OgrHelper
    {
        #region Members
        private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        /// <summary>
        /// Any file already at vectorFile is removed before creation; paths ending in .shp are
        /// handed to FileSystem.deleteShapeFile, since a shapefile is made of several sibling
        /// files, while every other extension is deleted as a single file.
        /// </summary>
        public static OSGeo.OGR.DataSource createDataSource(string vectorFile, string driverName)
        {
            // If the specified file exist and has extension .shp we have to delete it
            if (File.Exists(vectorFile))
            {
                // Path.GetExtension keeps the dot, e.g. ".SHP", which is stripped before the
                // case-insensitive compare with "shp"; a path with no extension gives an empty
                // string and goes to File.Delete.
                string extension = Path.GetExtension(vectorFile);
                extension = extension.Replace(".", "");
                if (string.Compare(extension, "shp", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    FileSystem.deleteShapeFile(vectorFile);
                }
                else
                {
                    // Otherwise we can just delete the file
                    File.Delete(vectorFile);
                }
            }

            // Init provider
            GDALProvider.getInstance(GDALProvider.GdalProviderType.GDAL_LIB_EMBEDDED_1_10_1);

            // Register driver
            Ogr.RegisterAll();

            // driverName may name any OGR driver; an unknown name makes GetDriverByName return
            // null, which throws.
            OSGeo.OGR.Driver shapeFileDriver = Ogr.GetDriverByName(driverName);
            if (shapeFileDriver == null)
            {
                throw new Exception("createDataSource(): Can't get the ESRI Shapefile driver");
            }

            // Create data source
            OSGeo.OGR.DataSource outputDataSource = shapeFileDriver.CreateDataSource(vectorFile, new string[] { });
            // No creation options are passed, so the driver's defaults apply; a failed create
            // returns null and throws.
            if (outputDataSource == null)
            {
                throw new Exception("createDataSource(): Can't create the target data source");
            }

            return outputDataSource;
        }

        /// <summary>
        /// Builds the spatial reference from the proj4 string that Proj4.getProj4String gives for
        /// epsg, creates the layer, then adds one field per entry when both arrays are non-null.
        /// The arrays are paired by index and the loop runs over fieldTypes, so fieldNames must be
        /// at least as long; when either array is null the layer has no fields.
        /// </summary>
        public static OSGeo.OGR.Layer createLayer(OSGeo.OGR.DataSource ds, string layerName, OSGeo.OGR.wkbGeometryType geometryType, int epsg, OSGeo.OGR.FieldType[] fieldTypes, string[] fieldNames)
        {
            // Create SpatialReference object
            SpatialReference osr = new SpatialReference("");
            osr.ImportFromProj4(Proj4.getProj4String(epsg));
            string proj4;
            osr.ExportToProj4(out proj4);

            // Create layer
            OSGeo.OGR.Layer layer = ds.CreateLayer(layerName, osr, geometryType, new string[] { });
            if (layer == null)
            {
                throw new Exception("createVectorLayer(): Can't create the the layer");
            }

            // If fields are given create fields within the created layer
            if (fieldTypes != null && fieldNames != null)
            {
                for (int i = 0; i < fieldTypes.Length; i++)
                {
                    // The argument 1 lets the driver approximate the definition, such as
                    // shortening a name or widening a type, instead of failing; a nonzero result
                    // is an OGR error code and throws.
                    int result = layer.CreateField(new FieldDefn(fieldNames[i], fieldTypes[i]), 1 /*TRUE*/);
                    if (result != 0)
                    {
                        throw new Exception("createVectorLayer(): Can't create the field");
                    }
                }
            }

            return layer;
        }

        /// <summary>
        /// Reads the first field whose name matches and treats each char of its text as one byte of
        /// UTF-8. The decoded text is encoded back; if that round trip does not reproduce the raw
        /// value, the raw value was not byte-wise UTF-8 and is returned as read, otherwise the
        /// decoded text is returned. Example: raw "Ã¼" decodes to "ü", which encodes back to "Ã¼",
        /// so "ü" is returned; raw "ü" decodes to U+FFFD, which does not round-trip, so "ü" is
        /// returned unchanged.
        /// </summary>
        public static string readStringField(Feature feature, string fieldName)
        {
            int featureCount = feature.GetFieldCount();
            for (int i = 0; i < featureCount; i++)
            {
                string name = feature.GetFieldDefnRef(i).GetName();

                if (string.Compare(name, fieldName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    string readValue = feature.GetFieldAsString(i);
                    string readValueUnicodeString = convertFromUtf8ToUnicodeString(readValue);
                    // Try what, happens if we warp our convertedBack-string into a string and 
                    // compare it with the raw value.
                    string convertedBack = convertFromUnicodeToUtf8String(readValueUnicodeString);
                    if (convertedBack != readValue)
                    {
                        _logger.WarnFormat("readStringField(): It seems, that a correct Unicode string was read from the field, so no translation needed!");
                        return readValue;
                    }
                    else
                    {
                        return readValueUnicodeString;
                    }
                }
            }

            throw new Exception(string.Format("readStringField(): Can't find the field {0} in the feature", fieldName));
        }

        /// <summary>
        /// Same case-insensitive lookup as readStringField; the value comes from GetFieldAsInteger
        /// with no text conversion.
        /// </summary>
        public static int readIntegerField(Feature feature, string fieldName)
        {
            int featureCount = feature.GetFieldCount();
            for (int i = 0; i < featureCount; i++)
            {
                string name = feature.GetFieldDefnRef(i).GetName();

                if (string.Compare(name, fieldName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return feature.GetFieldAsInteger(i);
                }
            }

            throw new Exception(string.Format("readIntegerField(): Can't find the field {0} in the feature", fieldName));
        }

        /// <summary>
        /// Same lookup again, returning the value through GetFieldAsDouble.
        /// </summary>
        public static double readDoubleField(Feature feature, string fieldName)
        {
            int featureCount = feature.GetFieldCount();
            for (int i = 0; i < featureCount; i++)
            {
                string name = feature.GetFieldDefnRef(i).GetName();

                if (string.Compare(name, fieldName, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return feature.GetFieldAsDouble(i);
                }
            }

            throw new Exception(string.Format("readDoubleField(): Can't find the field {0} in the feature", fieldName));
        }

        /// <summary>
        /// Keeps only the low 8 bits of each char as a byte, then decodes those bytes as UTF-8, so
        /// chars above U+00FF lose their high byte and invalid byte runs become U+FFFD under the
        /// default UTF8Encoding. GetCharCount runs first so the output array has the exact size.
        /// </summary>
        public static string convertFromUtf8ToUnicodeString(string input)
        {
            char[] inputCh = input.ToCharArray();
            byte[] inputBy = new byte[inputCh.Length];
            for (int i = 0; i < inputBy.Length; i++)
            {
                inputBy[i] = (byte)inputCh[i];
            }
            System.Text.UTF8Encoding u8 = new System.Text.UTF8Encoding();
            System.Text.Decoder utf8Decode = u8.GetDecoder();
            int charCount = utf8Decode.GetCharCount(inputBy, 0, inputBy.Length);
            char[] outputCh = new char[charCount];
            utf8Decode.GetChars(inputBy, 0, inputBy.Length, outputCh, 0);
            return new string(outputCh);
        }

        /// <summary>
        /// Inverse of convertFromUtf8ToUnicodeString: encodes input as UTF-8 and widens each byte
        /// to one char, so "ü" becomes the two chars U+00C3 U+00BC.
        /// </summary>
        public static string convertFromUnicodeToUtf8String(string input)
        {
            System.Text.UTF8Encoding u8 = new System.Text.UTF8Encoding();
            byte[] inputBy = u8.GetBytes(input);
            char[] outputCh = new char[inputBy.Length];
            for (int i = 0; i < inputBy.Length; i++)
            {
                outputCh[i] = (char)inputBy[i];
            }
            return new string(outputCh);
        }

        /// <summary>
        /// Splits route into line strings over runs of points whose profile value lies in [lower,
        /// upper], both ends inclusive; profile is indexed by point, so it needs at least as many
        /// entries as route has points. A run starts at the first point in range, and the first
        /// point out of range after it is still appended to close the piece. Example: values 5, 15,
        /// 20, 30 with range 10 to 25 give one piece through the points at index 1, 2 and 3. Z is
        /// always written as 0.
        /// </summary>
        public static Geometry[] getFragmentGeometries(Geometry route, List<double> profile, double lower, double upper)
        {
            List<Geometry> geometries = new List<Geometry>();
            Geometry lastGeom = null;
            int count = route.GetPointCount();
            for (int i = 0; i < count; i++)
            {
                double value = profile[i];
                double[] pt = new double[3];
                route.GetPoint(i, pt);
                if (lastGeom == null)
                {
                    if (value >= lower && value <= upper)
                    {
                        lastGeom = new Geometry(wkbGeometryType.wkbLineString);
                        geometries.Add(lastGeom);
                        lastGeom.AddPoint(pt[0], pt[1], 0);
                    }
                }
                else
                {
                    if (value >= lower && value <= upper)
                    {
                        lastGeom.AddPoint(pt[0], pt[1], 0);
                    }
                    else
                    {
                        lastGeom.AddPoint(pt[0], pt[1], 0);
                        lastGeom = null;
                    }
                }
            }
            return geometries.ToArray();
        }

        /// <summary>
        /// Opens ogrFile with update flag 0, that is read-only; when no driver can read the file,
        /// Ogr.Open yields null and that null is passed on to the caller.
        /// </summary>
        public static OSGeo.OGR.DataSource openDataSource(string ogrFile)
        {
            // Init provider
            GDALProvider.getInstance(GDALProvider.GdalProviderType.GDAL_LIB_EMBEDDED_1_10_1);

            // Register driver
            Ogr.RegisterAll();

            return Ogr.Open(ogrFile, 0);
        }

        /// <summary>
        /// Get all features from a specified layer in a data source
        /// The lifetime of the features is dependent from the dataSource
        /// So if the data source will be destroyed the features will be invalid aswell
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="layerNumber"></param>
        /// <returns></returns>
        public static Feature[] getFeatures(OSGeo.OGR.DataSource dataSource, int layerNumber)
        {
            if (dataSource == null)
            {
                throw new Exception("getFeatures(): dataSource is null");
            }

            // The layer index is zero-based; an index out of range gives null and throws here.
            Layer layer = dataSource.GetLayerByIndex(layerNumber);
            if (layer == null)
            {
                throw new Exception("getFeatures(): layer is null");
            }

            // The argument 1 makes the driver count every feature, so the array holds them all. An
            // empty layer throws.
            int featureCount = layer.GetFeatureCount(1);
            if (featureCount == 0)
            {
                throw new Exception("getFeatures(): Feature count is 0");
            }

            // Features are read from the layer's current read position; features already read
            // leave their slots at the end null.
            Feature[] retVal = new Feature[featureCount];
            int index = 0;
            Feature tmpFeature = layer.GetNextFeature();
            while (tmpFeature != null)
            {
                retVal[index++] = tmpFeature;
                tmpFeature = layer.GetNextFeature();
            }

            return retVal;
        }

        /// <summary>
        /// Matches on name and field type together, with names compared exactly and with regard to
        /// case, unlike the field readers; width and precision are ignored. An empty reference
        /// array gives false.
        /// </summary>
        public static bool isFieldDefnContained(FieldDefn fieldDefn, FieldDefn[] referencefieldDefns)
        {
            foreach (FieldDefn referenceFieldDefn in referencefieldDefns)
            {
                string name = fieldDefn.GetName();
                string referenceName = referenceFieldDefn.GetName();
                FieldType type = fieldDefn.GetFieldType();
                FieldType referenceType = referenceFieldDefn.GetFieldType();
                if (name == referenceName && type == referenceType)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the layer already matched on entry. After any single delete or
        /// create, it recurses to rescan from a fresh state, because field indices shift. It
        /// returns false even once the recursion has brought the layer into line. A delete or
        /// create that the driver refuses throws.
        /// </summary>
        public static bool checkFieldDefn(Layer layer, FieldDefn[] defaultFieldDefns)
        {
            // Check FieldDefns
            // - Delete all fields that don't fit. Sorry.
            // - Create all fields that are missing!
            FeatureDefn featureDefn = layer.GetLayerDefn();
            int fieldCount = featureDefn.GetFieldCount();

            // Find fields that are wrong!
            for (int i = 0; i < fieldCount; i++)
            {
                FieldDefn fieldDefn = featureDefn.GetFieldDefn(i);

                if (!isFieldDefnContained(fieldDefn, defaultFieldDefns))
                {
                    // Example: with fields A, X, B and wanted A, B, field X is deleted at index 1;
                    // the recursive pass then sees A, B, finds nothing wrong or missing and
                    // returns true, while this call still returns false.
                    if (layer.DeleteField(i) != 0)
                    {
                        throw new Exception("checkFieldDefn(): Can't delete the field");
                    }
                    checkFieldDefn(layer, defaultFieldDefns);
                    return false;
                }
            }

            // Find fields that are missing!
            FieldDefn[] readFieldDefns = new FieldDefn[fieldCount];
            for (int i = 0; i < fieldCount; i++)
            {
                readFieldDefns[i] = featureDefn.GetFieldDefn(i);
            }
            for (int i = 0; i < defaultFieldDefns.Length; i++)
            {
                FieldDefn defaultFieldDefn = defaultFieldDefns[i];
                // Presence is tested against the fields read at the start of this pass; a layer
                // missing two wanted fields nests three calls, one create in each of the first two
                // and the deepest returning true.
                if (!isFieldDefnContained(defaultFieldDefn, readFieldDefns))
                {
                    if (layer.CreateField(defaultFieldDefn, 1 /*TRUE*/) != 0)
                    {
                        throw new Exception("checkFieldDefn(): Can't create the field");
                    }
                    checkFieldDefn(layer, defaultFieldDefns);
                    return false;
                }

            }

            return true;
        }
    }
}
