/*
 * Skeleton of the tool pattern. The constructor sets the command-line switch. execute stores its
 * arguments in fields and checks them in verifyArguments. It then runs process, turning any
 * exception into ERROR_EXCEPTION. Display attributes carry description text for the tool and its
 * parameters.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.Reflection;

using log4net;

namespace SelnoVel.GeoTools
{
  public class TemplateTool : BaseTool
  {
    private static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private const string TOOL_COMMAND_LINE = "/templateTool";

    [Display(Description = "Description of the purpose of the parameter.")]
    private string _param1;
    [Display(Description = "Description of the purpose of the parameter.")]
    private int _param2;
    [Display(Description = "Description of the purpose of the parameter.")]
    private byte _param3;
    [Display(Description = "Description of the purpose of the parameter.")]
    private double _param4;
    [Display(Description = "Description of the purpose of the parameter.")]
    private Param5_Enum _param5;

    public TemplateTool(ActionIndicationDelegate onActionIndicationHandler, ProgressIndicationDelegate onProgressIndicationHandler)
      : base(onActionIndicationHandler, onProgressIndicationHandler)
    {
      _toolCommandLine = TOOL_COMMAND_LINE;
    }

    [Display(Description = "Description of what the tool is doing.")]
    public int execute(string param1, int param2, byte param3, double param4, Param5_Enum param5)
    {
      executionStarted();
      _param1 = param1;
      _param2 = param2;
      _param3 = param3;
      _param4 = param4;
      _param5 = param5;

      // Verification happens outside the try block, so it must not throw; a rejected argument
      // returns ERROR_PARAMETER_VERIFICATION.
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
        _logger.ErrorFormat("execute(): Exception {0} ocurred!", e.ToString());
        return ERROR_EXCEPTION;
      }
    }

    /// <summary>
    /// Does no work and reports success with 0.
    /// </summary>
    private int process()
    {
      return 0;
    }

    /// <summary>
    /// Values are fixed explicitly at 0 and 1.
    /// </summary>
    public enum Param5_Enum
    {
      ENUM1 = 0,
      ENUM2 = 1
    }

    /// <summary>
    /// Only a null _param1 is rejected; an empty string passes.
    /// </summary>
    private bool verifyArguments()
    {
      if (_param1 == null)
      {
        return false;
      }
      return true;
    }
  }
}
