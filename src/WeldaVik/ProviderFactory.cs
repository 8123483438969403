/*
 * Returns an XmlFileImporter when the workload distribution setting, lowercased, equals the
 * first-file-in-batch constant, otherwise a VariableGroupProcessor.
 */
using MelnoTec.Common;

namespace WeldaVik
{
  internal sealed class ProviderFactory
  {
    public static IResolver CreateProvider(IConfig config)
    {
      if (config.GetStringSetting(AgentConstants.RSConfigWorkloadDistribution)?.ToLower() == AgentConstants.StringJobProcessingFirstFileInBatch)
      {
        return new XmlFileImporter(config);
      }
      else
      {
        return new VariableGroupProcessor();
      }
    }
  }
}
