/*
 * Expands each input XML file into message files. It loads the document, selects nodes with a
 * configured XPath that has a default, and evaluates a configured filename expression once per
 * node. The node is wrapped into a variable set built from the file's variables. The result maps
 * each XML path to the existing filenames it produced, each paired with its variable set. Failures
 * inside one file are logged, and that file keeps whatever entries were collected before the
 * failure.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using System.Collections.Generic;

/// <summary>
/// Ermittelt die zu verarbeitenden Nachrichtendateien aus XML-Dateien
/// </summary>
internal sealed class XmlFileImporter : IResolver
{

    /// <summary>
    /// Konfigurationseinstellungen
    /// </summary>
    readonly IConfig ConfigData;

    /// <summary>
    /// Erstellt den Importer mit den Konfigurationseinstellungen
    /// </summary>
    /// <param name="config">Konfigurationseinstellungen</param>
    public XmlFileImporter(IConfig config)
    {
        ConfigData = config;
    }

    /// <summary>
    /// Ermittelt die Nachrichtendateien aus den XML-Dateien
    /// </summary>
    /// <param name="variables">Dateinamen und variablen der XML-Nachricht</param>
    /// <returns>Zu verarbeitende E-Mail Nachrichten-Dateien</returns>
    public Dictionary<string, Dictionary<string, EvaluationVars>> Resolve(Dictionary<string, EvaluationVars> variables)
    {
        Dictionary<string, Dictionary<string, EvaluationVars>> result = new Dictionary<string, Dictionary<string, EvaluationVars>>();

        foreach (var entry in variables)
        {
            // The inner map is created before loading, so every input key appears in the result
            // even when its file fails or yields nothing.
            result[entry.Key] = new Dictionary<string, EvaluationVars>();
            try
            {
                System.Xml.XmlDocument xmlDoc = new System.Xml.XmlDocument();
                // With no resolver, the loader does not fetch external resources referenced by the
                // file.
                xmlDoc.XmlResolver = null;
                xmlDoc.Load(entry.Key);
                System.Xml.XPath.XPathNodeIterator nodes = xmlDoc.CreateNavigator()
                    .Select(ConfigData.GetStringSetting(ResourceText.GetString(1071975164), ResourceText.GetString(1071973640)));

                while (nodes.MoveNext())
                {
                    // Clone keeps a navigator fixed on this node after the iterator moves on.
                    var node = nodes.Current.Clone();
                    var variableEntry = new EvaluationVars(entry.Value);
                    variableEntry.Add(ResourceText.GetString(1071973632), new WeldaVik.Imports.FileImport.XMLWrapper(node));

                    var filename = ExpressionProcessing.Process(ConfigData.GetStringSetting(ResourceText.GetString(1071978185)), variableEntry);

                    if (!string.IsNullOrEmpty(filename))
                    {

                        if (System.IO.File.Exists(filename))
                        {
                            // When a later node evaluates to the same filename, it replaces the
                            // earlier entry's variables.
                            result[entry.Key][filename] = variableEntry;
                        }
                        else
                        {
                            Logging.WriteError(ResourceText.GetString(1071973654), filename);
                        }
                    }
                    else
                    {
                        Logging.WriteError(ResourceText.GetString(1071973681));
                    }
                }

            }
            catch (System.Exception ex)
            {
                // A load or XPath error drops this file's remaining nodes, and processing
                // continues with the next file.
                Logging.WriteException(ex);
            }

        }
        return result;
    }

    /// <summary>
    /// Gibt an, ob der Importer bereit ist
    /// </summary>
    public bool IsReady()
    {
        return false;
    }
}
