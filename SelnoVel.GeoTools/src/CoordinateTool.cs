/*
 * Converts one coordinate pair from one EPSG system to another and logs the result. Nothing is
 * returned to the caller except a status code. Longitude/latitude systems are detected from their
 * Proj4 definition and converted between degrees and radians around the transform.
 */
using System;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

using log4net;

using SelnoVel.DotNetEcwLib;
using SelnoVel.DotNetProj4;

namespace SelnoVel.GeoTools
{
  public class CoordinateTool : BaseTool
  {
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private const string TOOL_COMMAND_LINE = "/coordinate";

    private int _epsgIn;
    private int _epsgOut;
    private double _x;
    private double _y;

    public CoordinateTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
      : base(onActionIndicationHandler, onProgressIndicationHandler)
    {
      _toolCommandLine = TOOL_COMMAND_LINE;
    }

    public int execute(int epsgIn, int epsgOut, double x, double y)
    {
      executionStarted();

      _epsgIn = epsgIn;
      _epsgOut = epsgOut;
      _x = x;
      _y = y;

      if (!verifyArguments())
      {
        return ERROR_PARAMETER_VERIFICATION;
      }

      try
      {
        return process();
      }
      catch (Exception e)
      {
        _logger.ErrorFormat("execute(): Exception during execution = {0}", e.ToString());
        return ERROR_EXCEPTION;
      }
    }

    /// <summary>
    /// An input system whose Proj4 string contains "longlat" is treated as degrees and converted to
    /// radians: 10° becomes about 0.1745. The result is converted back to degrees if the output
    /// system is also longlat. A failed transform gives ERROR_UNKNOWN.
    /// </summary>
    private int process()
    {
      var isLonLat = Proj4.getProj4String(_epsgIn).Contains("longlat");
      var x = _x;
      var y = _y;
      if (isLonLat == true)
      {
        x = x * Math.PI / 180;
        y = y * Math.PI / 180;
      }
      var z = 0.0;
      var succ = Proj4.transform(_epsgIn, _epsgOut, ref x, ref y, ref z);
      if (succ == false)
      {
        _logger.ErrorFormat("execute(): Problems to transform!");
        return ERROR_UNKNOWN;
      }
      isLonLat = Proj4.getProj4String(_epsgOut).Contains("longlat");
      if (isLonLat == true)
      {
        x = x * 180 / Math.PI;
        y = y * 180 / Math.PI;
      }
      _logger.InfoFormat("execute(): Coordinate in output epsg {0} is: x={1}, y={2}", _epsgOut, x, y);
      return 0;
    }

    /// <summary>
    /// Accepts every input; any error surfaces only from the transform.
    /// </summary>
    private bool verifyArguments()
    {
      return true;
    }
  }
}
