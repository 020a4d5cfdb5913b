// Stand-in for GDAL's C# bindings (OSGeo.GDAL, OSGeo.OGR, OSGeo.OSR), which no registry serves:
// the classes and members the project calls, each a thin P/Invoke call into Debian's libgdal (the
// C API of gdal.h, ogr_api.h and ogr_srs_api.h). The provider points GDAL_DATA and PROJ_LIB at the
// Windows bundle, so registering the drivers points the library back at Debian's data; file names
// may use the backslash as separator, as on Windows.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace OSGeo
{
    internal static class Native
    {
        public const string GDAL_LIBRARY = "gdal";

        [DllImport(GDAL_LIBRARY)]
        private static extern void CPLSetConfigOption(string key, string value);

        [DllImport(GDAL_LIBRARY)]
        private static extern void OSRSetPROJSearchPaths(string[] paths);

        [DllImport(GDAL_LIBRARY)]
        public static extern void VSIFree(IntPtr pointer);

        public static void useDebianData()
        {
            CPLSetConfigOption("GDAL_DATA", "/usr/share/gdal");
            OSRSetPROJSearchPaths(new string[] { "/usr/share/proj", null });
        }

        /// <summary>
        /// A file name as GDAL takes it here: like GDAL on Windows, the bindings accept a backslash
        /// as the separator.
        /// </summary>
        public static string path(string fileName)
        {
            return fileName.Replace('\\', '/');
        }

        /// <summary>
        /// A NULL-terminated list of strings (char**) as an array.
        /// </summary>
        public static string[] toStrings(IntPtr list)
        {
            List<string> strings = new List<string>();
            for (int i = 0; list != IntPtr.Zero && Marshal.ReadIntPtr(list, i * IntPtr.Size) != IntPtr.Zero; i++)
            {
                strings.Add(Marshal.PtrToStringAnsi(Marshal.ReadIntPtr(list, i * IntPtr.Size)));
            }
            return strings.ToArray();
        }

        /// <summary>
        /// An array as a NULL-terminated list of strings, as the C API takes options.
        /// </summary>
        public static string[] toList(string[] strings)
        {
            string[] list = new string[(strings == null ? 0 : strings.Length) + 1];
            if (strings != null)
            {
                strings.CopyTo(list, 0);
            }
            return list;
        }
    }
}

namespace OSGeo.GDAL
{
    public enum Access { GA_ReadOnly = 0, GA_Update = 1 }

    public enum DataType { GDT_Unknown = 0, GDT_Byte = 1, GDT_UInt16 = 2, GDT_Int16 = 3, GDT_UInt32 = 4, GDT_Int32 = 5, GDT_Float32 = 6, GDT_Float64 = 7 }

    public enum ColorInterp { GCI_Undefined = 0, GCI_GrayIndex = 1, GCI_PaletteIndex = 2, GCI_RedBand = 3, GCI_GreenBand = 4, GCI_BlueBand = 5, GCI_AlphaBand = 6 }

    public class Gdal
    {
        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void GDALAllRegister();

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALOpen(string fileName, Access access);

        public static void AllRegister()
        {
            GDALAllRegister();
            Native.useDebianData();
        }

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetDriverByName(string name);

        public static Dataset Open(string fileName, Access access)
        {
            IntPtr handle = GDALOpen(Native.path(fileName), access);
            return handle == IntPtr.Zero ? null : new Dataset(handle);
        }

        public static Driver GetDriverByName(string name)
        {
            IntPtr handle = GDALGetDriverByName(name);
            return handle == IntPtr.Zero ? null : new Driver(handle);
        }
    }

    public class Driver
    {
        private readonly IntPtr _handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetDriverLongName(IntPtr driver);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALCreate(IntPtr driver, string fileName, int xSize, int ySize, int bands, DataType type, string[] options);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALCreateCopy(IntPtr driver, string fileName, IntPtr source, int strict, string[] options, IntPtr progress, IntPtr progressData);

        internal Driver(IntPtr handle)
        {
            _handle = handle;
        }

        public Dataset Create(string fileName, int xSize, int ySize, int bands, DataType type, string[] options)
        {
            IntPtr handle = GDALCreate(_handle, Native.path(fileName), xSize, ySize, bands, type, Native.toList(options));
            return handle == IntPtr.Zero ? null : new Dataset(handle);
        }

        public Dataset CreateCopy(string fileName, Dataset source, int strict, string[] options)
        {
            IntPtr handle = GDALCreateCopy(_handle, Native.path(fileName), source.Handle, strict, Native.toList(options), IntPtr.Zero, IntPtr.Zero);
            return handle == IntPtr.Zero ? null : new Dataset(handle);
        }

        public string LongName
        {
            get { return Marshal.PtrToStringAnsi(GDALGetDriverLongName(_handle)); }
        }
    }

    public class Dataset : IDisposable
    {
        private IntPtr _handle;

        internal IntPtr Handle { get { return _handle; } }

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALSetGeoTransform(IntPtr dataset, double[] transform);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALSetProjection(IntPtr dataset, string wkt);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetGeoTransform(IntPtr dataset, [Out] double[] transform);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetProjectionRef(IntPtr dataset);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetRasterCount(IntPtr dataset);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetRasterXSize(IntPtr dataset);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetRasterYSize(IntPtr dataset);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetDatasetDriver(IntPtr dataset);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetMetadata(IntPtr dataset, string domain);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetRasterBand(IntPtr dataset, int band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void GDALClose(IntPtr dataset);

        internal Dataset(IntPtr handle)
        {
            _handle = handle;
        }

        public int RasterCount { get { return GDALGetRasterCount(_handle); } }
        public int RasterXSize { get { return GDALGetRasterXSize(_handle); } }
        public int RasterYSize { get { return GDALGetRasterYSize(_handle); } }

        public void GetGeoTransform(double[] transform)
        {
            GDALGetGeoTransform(_handle, transform);
        }

        public int SetGeoTransform(double[] transform)
        {
            return GDALSetGeoTransform(_handle, transform);
        }

        public int SetProjection(string wkt)
        {
            return GDALSetProjection(_handle, wkt);
        }

        public string GetProjectionRef()
        {
            return Marshal.PtrToStringAnsi(GDALGetProjectionRef(_handle));
        }

        public Driver GetDriver()
        {
            return new Driver(GDALGetDatasetDriver(_handle));
        }

        public string[] GetMetadata(string domain)
        {
            return Native.toStrings(GDALGetMetadata(_handle, domain));
        }

        public Band GetRasterBand(int band)
        {
            IntPtr handle = GDALGetRasterBand(_handle, band);
            return handle == IntPtr.Zero ? null : new Band(handle);
        }

        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                GDALClose(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    public class Band
    {
        private readonly IntPtr _handle;

        private delegate double ValueGetter(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern DataType GDALGetRasterDataType(IntPtr band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetRasterBandXSize(IntPtr band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetRasterBandYSize(IntPtr band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern ColorInterp GDALGetRasterColorInterpretation(IntPtr band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALGetOverviewCount(IntPtr band);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr GDALGetOverview(IntPtr band, int overview);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void GDALGetBlockSize(IntPtr band, out int xSize, out int ySize);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double GDALGetRasterMinimum(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double GDALGetRasterMaximum(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double GDALGetRasterNoDataValue(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double GDALGetRasterOffset(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double GDALGetRasterScale(IntPtr band, out int success);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int GDALRasterIO(IntPtr band, int readOrWrite, int xOffset, int yOffset, int xSize, int ySize, IntPtr buffer, int bufferXSize, int bufferYSize, DataType bufferType, int pixelSpace, int lineSpace);

        internal Band(IntPtr handle)
        {
            _handle = handle;
        }

        public DataType DataType { get { return GDALGetRasterDataType(_handle); } }
        public int XSize { get { return GDALGetRasterBandXSize(_handle); } }
        public int YSize { get { return GDALGetRasterBandYSize(_handle); } }

        public ColorInterp GetRasterColorInterpretation()
        {
            return GDALGetRasterColorInterpretation(_handle);
        }

        public int GetOverviewCount()
        {
            return GDALGetOverviewCount(_handle);
        }

        public Band GetOverview(int overview)
        {
            return new Band(GDALGetOverview(_handle, overview));
        }

        public void GetBlockSize(out int xSize, out int ySize)
        {
            GDALGetBlockSize(_handle, out xSize, out ySize);
        }

        public void GetMinimum(out double value, out int hasValue) { value = GDALGetRasterMinimum(_handle, out hasValue); }
        public void GetMaximum(out double value, out int hasValue) { value = GDALGetRasterMaximum(_handle, out hasValue); }
        public void GetNoDataValue(out double value, out int hasValue) { value = GDALGetRasterNoDataValue(_handle, out hasValue); }
        public void GetOffset(out double value, out int hasValue) { value = GDALGetRasterOffset(_handle, out hasValue); }
        public void GetScale(out double value, out int hasValue) { value = GDALGetRasterScale(_handle, out hasValue); }

        /// <summary>
        /// Reads the window into the buffer, converting to bufferType; returns the CPLErr (0 = none).
        /// </summary>
        public int ReadRaster(int xOffset, int yOffset, int xSize, int ySize, IntPtr buffer, int bufferXSize, int bufferYSize, DataType bufferType, int pixelSpace, int lineSpace)
        {
            return GDALRasterIO(_handle, 0, xOffset, yOffset, xSize, ySize, buffer, bufferXSize, bufferYSize, bufferType, pixelSpace, lineSpace);
        }

        /// <summary>
        /// Writes the buffer into the window; returns the CPLErr (0 = none).
        /// </summary>
        public int WriteRaster(int xOffset, int yOffset, int xSize, int ySize, IntPtr buffer, int bufferXSize, int bufferYSize, DataType bufferType, int pixelSpace, int lineSpace)
        {
            return GDALRasterIO(_handle, 1, xOffset, yOffset, xSize, ySize, buffer, bufferXSize, bufferYSize, bufferType, pixelSpace, lineSpace);
        }
    }
}

namespace OSGeo.OSR
{
    public class SpatialReference
    {
        internal readonly IntPtr Handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OSRNewSpatialReference(string wkt);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OSRImportFromProj4(IntPtr srs, string proj4);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OSRExportToProj4(IntPtr srs, out IntPtr proj4);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OSRRelease(IntPtr srs);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OSRImportFromEPSG(IntPtr srs, int epsg);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OSRExportToWkt(IntPtr srs, out IntPtr wkt);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OSRAutoIdentifyEPSG(IntPtr srs);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OSRGetAuthorityCode(IntPtr srs, string targetKey);

        public SpatialReference(string wkt)
        {
            Handle = OSRNewSpatialReference(wkt);
        }

        /// <summary>
        /// The handle is released only when the finalizer runs. The real bindings' SpatialReference
        /// also has Dispose for releasing it at once, and this stub has no Dispose.
        /// </summary>
        ~SpatialReference()
        {
            OSRRelease(Handle);
        }

        public int ImportFromProj4(string proj4)
        {
            return OSRImportFromProj4(Handle, proj4);
        }

        public int ImportFromEPSG(int epsg)
        {
            return OSRImportFromEPSG(Handle, epsg);
        }

        public int ExportToWkt(out string wkt)
        {
            IntPtr text;
            int result = OSRExportToWkt(Handle, out text);
            wkt = Marshal.PtrToStringAnsi(text);
            Native.VSIFree(text);
            return result;
        }

        public int AutoIdentifyEPSG()
        {
            return OSRAutoIdentifyEPSG(Handle);
        }

        public string GetAuthorityCode(string targetKey)
        {
            return Marshal.PtrToStringAnsi(OSRGetAuthorityCode(Handle, targetKey));
        }

        public int ExportToProj4(out string proj4)
        {
            IntPtr text;
            int result = OSRExportToProj4(Handle, out text);
            proj4 = Marshal.PtrToStringAnsi(text);
            Native.VSIFree(text);
            return result;
        }
    }
}

namespace OSGeo.OGR
{
    public enum wkbGeometryType { wkbUnknown = 0, wkbPoint = 1, wkbLineString = 2, wkbPolygon = 3 }

    public enum FieldType { OFTInteger = 0, OFTIntegerList = 1, OFTReal = 2, OFTRealList = 3, OFTString = 4 }

    public class Ogr
    {
        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGRRegisterAll();

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGROpen(string name, int update, IntPtr driver);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGRGetDriverByName(string name);

        public static void RegisterAll()
        {
            OGRRegisterAll();
            Native.useDebianData();
        }

        public static DataSource Open(string name, int update)
        {
            IntPtr handle = OGROpen(Native.path(name), update, IntPtr.Zero);
            return handle == IntPtr.Zero ? null : new DataSource(handle);
        }

        public static Driver GetDriverByName(string name)
        {
            IntPtr handle = OGRGetDriverByName(name);
            return handle == IntPtr.Zero ? null : new Driver(handle);
        }
    }

    public class Driver
    {
        private readonly IntPtr _handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_Dr_CreateDataSource(IntPtr driver, string name, string[] options);

        internal Driver(IntPtr handle)
        {
            _handle = handle;
        }

        public DataSource CreateDataSource(string name, string[] options)
        {
            IntPtr handle = OGR_Dr_CreateDataSource(_handle, Native.path(name), Native.toList(options));
            return handle == IntPtr.Zero ? null : new DataSource(handle);
        }
    }

    public class DataSource : IDisposable
    {
        private IntPtr _handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_DS_CreateLayer(IntPtr dataSource, string name, IntPtr srs, wkbGeometryType type, string[] options);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_DS_GetLayer(IntPtr dataSource, int index);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_DS_Destroy(IntPtr dataSource);

        internal DataSource(IntPtr handle)
        {
            _handle = handle;
        }

        public Layer CreateLayer(string name, OSGeo.OSR.SpatialReference srs, wkbGeometryType type, string[] options)
        {
            IntPtr handle = OGR_DS_CreateLayer(_handle, name, srs == null ? IntPtr.Zero : srs.Handle, type, Native.toList(options));
            return handle == IntPtr.Zero ? null : new Layer(handle);
        }

        public Layer GetLayerByIndex(int index)
        {
            IntPtr handle = OGR_DS_GetLayer(_handle, index);
            return handle == IntPtr.Zero ? null : new Layer(handle);
        }

        /// <summary>
        /// Closes the data source and writes what is pending.
        /// </summary>
        public void Dispose()
        {
            if (_handle != IntPtr.Zero)
            {
                OGR_DS_Destroy(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    public class Layer
    {
        private readonly IntPtr _handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_L_CreateField(IntPtr layer, IntPtr field, int approxOk);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern long OGR_L_GetFeatureCount(IntPtr layer, int force);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_L_GetNextFeature(IntPtr layer);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_L_GetLayerDefn(IntPtr layer);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_L_DeleteField(IntPtr layer, int field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_L_CreateFeature(IntPtr layer, IntPtr feature);

        internal Layer(IntPtr handle)
        {
            _handle = handle;
        }

        public int CreateField(FieldDefn field, int approxOk)
        {
            return OGR_L_CreateField(_handle, field.Handle, approxOk);
        }

        public int GetFeatureCount(int force)
        {
            return (int)OGR_L_GetFeatureCount(_handle, force);
        }

        public Feature GetNextFeature()
        {
            IntPtr handle = OGR_L_GetNextFeature(_handle);
            return handle == IntPtr.Zero ? null : new Feature(handle);
        }

        public FeatureDefn GetLayerDefn()
        {
            return new FeatureDefn(OGR_L_GetLayerDefn(_handle));
        }

        public int DeleteField(int field)
        {
            return OGR_L_DeleteField(_handle, field);
        }

        public int CreateFeature(Feature feature)
        {
            return OGR_L_CreateFeature(_handle, feature.Handle);
        }
    }

    public class FeatureDefn
    {
        internal readonly IntPtr Handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_FD_GetFieldCount(IntPtr featureDefn);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_FD_GetFieldDefn(IntPtr featureDefn, int field);

        internal FeatureDefn(IntPtr handle)
        {
            Handle = handle;
        }

        public int GetFieldCount()
        {
            return OGR_FD_GetFieldCount(Handle);
        }

        public FieldDefn GetFieldDefn(int field)
        {
            return new FieldDefn(OGR_FD_GetFieldDefn(Handle, field), false);
        }
    }

    public class FieldDefn
    {
        internal readonly IntPtr Handle;
        private readonly bool _owned;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_Fld_Create(string name, FieldType type);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_Fld_Destroy(IntPtr field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_Fld_GetNameRef(IntPtr field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern FieldType OGR_Fld_GetType(IntPtr field);

        public FieldDefn(string name, FieldType type) : this(OGR_Fld_Create(name, type), true)
        {
        }

        internal FieldDefn(IntPtr handle, bool owned)
        {
            Handle = handle;
            _owned = owned;
        }

        ~FieldDefn()
        {
            if (_owned)
            {
                OGR_Fld_Destroy(Handle);
            }
        }

        public string GetName()
        {
            return Marshal.PtrToStringAnsi(OGR_Fld_GetNameRef(Handle));
        }

        public FieldType GetFieldType()
        {
            return OGR_Fld_GetType(Handle);
        }
    }

    public class Feature
    {
        internal readonly IntPtr Handle;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_F_Create(IntPtr featureDefn);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_F_Destroy(IntPtr feature);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_F_GetFieldCount(IntPtr feature);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_F_GetFieldDefnRef(IntPtr feature, int field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_F_GetFieldAsString(IntPtr feature, int field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_F_GetFieldAsInteger(IntPtr feature, int field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double OGR_F_GetFieldAsDouble(IntPtr feature, int field);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_F_GetGeometryRef(IntPtr feature);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_F_SetGeometry(IntPtr feature, IntPtr geometry);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_F_SetFieldDouble(IntPtr feature, int field, double value);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_F_SetFieldString(IntPtr feature, int field, string value);

        public Feature(FeatureDefn featureDefn) : this(OGR_F_Create(featureDefn.Handle))
        {
        }

        internal Feature(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// As with SpatialReference, the native feature is destroyed only by the finalizer. The
        /// real bindings' Feature also offers Dispose, and this stub has none.
        /// </summary>
        ~Feature()
        {
            OGR_F_Destroy(Handle);
        }

        public int GetFieldCount()
        {
            return OGR_F_GetFieldCount(Handle);
        }

        public FieldDefn GetFieldDefnRef(int field)
        {
            return new FieldDefn(OGR_F_GetFieldDefnRef(Handle, field), false);
        }

        /// <summary>
        /// The field's bytes, one char each, as the bindings hand them (UTF-8 stays undecoded).
        /// </summary>
        public string GetFieldAsString(int field)
        {
            IntPtr text = OGR_F_GetFieldAsString(Handle, field);
            List<char> chars = new List<char>();
            for (int i = 0; Marshal.ReadByte(text, i) != 0; i++)
            {
                chars.Add((char)Marshal.ReadByte(text, i));
            }
            return new string(chars.ToArray());
        }

        public int GetFieldAsInteger(int field)
        {
            return OGR_F_GetFieldAsInteger(Handle, field);
        }

        public double GetFieldAsDouble(int field)
        {
            return OGR_F_GetFieldAsDouble(Handle, field);
        }

        /// <summary>
        /// The geometry the feature owns; it lives as long as the feature.
        /// </summary>
        public Geometry GetGeometryRef()
        {
            IntPtr handle = OGR_F_GetGeometryRef(Handle);
            return handle == IntPtr.Zero ? null : new Geometry(handle, this);
        }

        /// <summary>
        /// The feature takes a copy of the geometry.
        /// </summary>
        public int SetGeometry(Geometry geometry)
        {
            return OGR_F_SetGeometry(Handle, geometry.Handle);
        }

        public void SetField(int field, double value)
        {
            OGR_F_SetFieldDouble(Handle, field, value);
        }

        public void SetField(int field, string value)
        {
            OGR_F_SetFieldString(Handle, field, value);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    public class Envelope
    {
        public double MinX;
        public double MaxX;
        public double MinY;
        public double MaxY;
    }

    public class Geometry
    {
        internal readonly IntPtr Handle;
        // The feature that owns the geometry, kept alive while the geometry is used; null when owned.
        private readonly Feature _owner;

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern IntPtr OGR_G_CreateGeometry(wkbGeometryType type);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_G_DestroyGeometry(IntPtr geometry);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_G_GetPointCount(IntPtr geometry);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_G_GetPoint(IntPtr geometry, int point, out double x, out double y, out double z);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_G_AddPoint(IntPtr geometry, double x, double y, double z);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern void OGR_G_GetEnvelope(IntPtr geometry, [Out] Envelope envelope);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern int OGR_G_Contains(IntPtr geometry, IntPtr other);

        [DllImport(Native.GDAL_LIBRARY)]
        private static extern double OGR_G_Distance(IntPtr geometry, IntPtr other);

        public Geometry(wkbGeometryType type) : this(OGR_G_CreateGeometry(type), null)
        {
        }

        internal Geometry(IntPtr handle, Feature owner)
        {
            Handle = handle;
            _owner = owner;
        }

        ~Geometry()
        {
            if (_owner == null)
            {
                OGR_G_DestroyGeometry(Handle);
            }
        }

        public int GetPointCount()
        {
            return OGR_G_GetPointCount(Handle);
        }

        /// <summary>
        /// Writes x, y and z of the vertex into the first three entries of point.
        /// </summary>
        public void GetPoint(int index, double[] point)
        {
            OGR_G_GetPoint(Handle, index, out point[0], out point[1], out point[2]);
        }

        public void AddPoint(double x, double y, double z)
        {
            OGR_G_AddPoint(Handle, x, y, z);
        }

        public void GetEnvelope(Envelope envelope)
        {
            OGR_G_GetEnvelope(Handle, envelope);
        }

        public bool Contains(Geometry other)
        {
            return OGR_G_Contains(Handle, other.Handle) != 0;
        }

        public double Distance(Geometry other)
        {
            return OGR_G_Distance(Handle, other.Handle);
        }
    }
}
