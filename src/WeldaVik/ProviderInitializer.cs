/*
 * Rejects configs that contain the IO-problem runtime parameter setting and logs an error;
 * otherwise sets a fixed pattern and a VariableGroupProcessor grouper.
 */
using MelnoTec.Common;

namespace WeldaVik
{
  internal sealed class ProviderInitializer : FileArchiver
  {
    protected override bool ValidatePattern(IConfig config)
    {
      if (config.HasSetting(AgentConstants.RSConfigFixRuntimeParamAfterIOProblem))
      {
        Logging.WriteError(tr._("IO-Fehler bei Dateiverarbeitung ist nicht verfügbar in dieser Version"));

        return false;
      }

      pattern = "CD3_MFD";
      grouper = new VariableGroupProcessor();

      return true;
    }
  }
}
