#!/usr/bin/env python3
# Stand-in for CartoType's map compiler generate_map_data_type1(_x64).exe, which is not served: the
# build copies it beside the program under both names. Like the compiler it takes /option=value
# arguments followed by the OSM input and the .ctm1 output, and fails when an input (/input=,
# /usgs= or the OSM file) doesn't exist; the .ctm1 it writes is a plain text record of the
# compilation (the options and inputs), not a CartoType map.
import os
import sys

args = [argument.replace('\\', '/') for argument in sys.argv[1:]]
if len(args) < 2:
    sys.exit('usage: generate_map_data_type1 [/option=value ...] input.osm output.ctm1')
options = [argument for argument in args[:-2] if argument.startswith('/')]
inputs = [option.split('=', 1)[1] for option in options if option.startswith(('/input=', '/usgs='))] + [args[-2]]
missing = [name for name in inputs if not os.path.exists(name)]
if missing:
    sys.exit('generate_map_data_type1: missing input ' + ', '.join(missing))
with open(args[-1], 'w') as output:
    output.write('CTM1 stand-in\n' + '\n'.join(options + ['source=' + args[-2]]) + '\n')
