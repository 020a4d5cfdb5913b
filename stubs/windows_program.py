#!/usr/bin/env python3
# Stand-in for the Windows programs the tools run: those of the embedded GDAL bundle
# (gdal_translate.exe, gdalwarp.exe, gdalbuildvrt.exe, gdaldem.exe, gdal_contour.exe, ogr2ogr.exe,
# gdal_rasterize.exe, rgb2pct.bat, shp2img.exe) and osmconvert.exe beside the program. The build
# puts this script into the stand-in GDAL release packet once under each of the bundle's names, and
# beside the program as osmconvert.exe; it hands its arguments to Debian's program of that name
# (MapServer 8's map2img for shp2img). Like the Windows programs it takes Windows-style paths, in the arguments and in the
# file list of -input_file_list, and expands a wildcard itself. Debian's GDAL has no ECW driver:
# -of ECW writes GeoTIFF, -of JP2ECW writes a JP2 file, whatever its extension, through JP2OpenJPEG
# (lossless where TARGET is 0; 32 bit integers with 28 bits, which OpenJPEG keeps exactly), and the
# ECW-only creation options are dropped.
import glob
import json
import os
import subprocess
import sys
import tempfile

PROGRAMS = {'shp2img': 'map2img', 'rgb2pct': 'rgb2pct.py'}
FORMATS = {'ECW': 'GTiff', 'JP2ECW': 'JP2OpenJPEG'}
ECW_OPTIONS = ('TARGET', 'LARGE_OK', 'DATUM', 'PROJ')

name = os.path.splitext(os.path.basename(sys.argv[0]))[0]
# The caller points these at the Windows bundle; Debian's programs find their own data without them.
for variable in ('GDAL_DATA', 'GDAL_DRIVER_PATH', 'PROJ_LIB', 'PYTHONPATH'):
    os.environ.pop(variable, None)

args = [argument.replace('\\', '/') for argument in sys.argv[1:]]
command = [PROGRAMS.get(name, name)]
converted_lists = []
ecw = False
i = 0
while i < len(args):
    argument = args[i]
    if argument == '-of' and i + 1 < len(args) and args[i + 1] in FORMATS:
        ecw = True
        command += ['-of', FORMATS[args[i + 1]]]
        i += 2
        continue
    if argument == '-co' and i + 1 < len(args) and ecw and args[i + 1].split('=')[0].upper() in ECW_OPTIONS:
        i += 2
        continue
    if argument == '-input_file_list' and i + 1 < len(args):
        with open(args[i + 1]) as fileList:
            files = [line.strip().replace('\\', '/') for line in fileList if line.strip()]
        converted = tempfile.NamedTemporaryFile('w', suffix='.txt', delete=False)
        converted.write('\n'.join(files) + '\n')
        converted.close()
        converted_lists.append(converted.name)
        command += [argument, converted.name]
        i += 2
        continue
    if ('*' in argument or '?' in argument) and glob.glob(argument):
        command += sorted(glob.glob(argument))
    else:
        command.append(argument)
    i += 1

if 'JP2OpenJPEG' in command:
    options = ['CODEC=JP2']
    if 'TARGET=0' in (argument.upper() for argument in args):
        options += ['REVERSIBLE=YES', 'QUALITY=100']
    if name == 'gdal_translate':
        bands = json.loads(subprocess.run(['gdalinfo', '-json', command[-2]], capture_output=True).stdout or '{}').get('bands', [])
        if any(band['type'] in ('Int32', 'UInt32') for band in bands):
            options.append('NBITS=28')
    command[1:1] = [word for option in options for word in ('-co', option)]
exit_code = subprocess.call(command)
for converted_list in converted_lists:
    os.unlink(converted_list)
sys.exit(exit_code)
