/*
 * Static helpers for import settings: expanding expressions in dictionary values, turning an
 * expanded string into a CKVersion, and picking a numbered file name not already in a given list.
 */
using MelnoTec.Common;
using MelnoTec.Common.Expression;
using MelnoTec.ERP.Util;
using System;
using System.Collections.Generic;

internal static class ImportHelpers
{
    public static void ResolveDictionaryValues(Dictionary<string, string> dictionary, EvaluationVars variables)
    {
        // Iterating over a copy of the keys lets each value be replaced without modifying the
        // dictionary being enumerated.
        foreach (string key in new List<string>(dictionary.Keys))
        {
            string processedValue = ExpressionProcessing.Process(dictionary[key], variables);
            dictionary[key] = processedValue;
        }
    }

    public static CKVersion ParseVersion(string value, EvaluationVars variables)
    {
        string processedValue = value;
        try
        {
            processedValue = ExpressionProcessing.Process(value, variables);
        }
        catch (Exception ex)
        {
            Logging.WriteError(Resources.MSG_UNABLE_TO_PARSER_VALUE, ex);
        }

        return new CKVersion(processedValue);

    }

    public static string GenerateUniqueFileName(string file, IEnumerable<string> files)
    {
        // Matches a name ending in "(digits)", with an optional space before it, capturing the
        // base name and the number.
        System.Text.RegularExpressions.Regex rx = new System.Text.RegularExpressions.Regex(@"^(?<name>.*?) ?\((?<cnt>\d+)\)$");

        string result = string.Empty;
        string normFileName = System.IO.Path.GetFileNameWithoutExtension(file);
        string ext = System.IO.Path.GetExtension(file);

        int duplicateRelease = 2;
        var rxResult = rx.Match(normFileName);
        // "report (3).txt" splits into "report" and 3 and starts at 4. "report.txt" does not match
        // and starts at 2, giving "report (2).txt".
        if (rxResult.Success)
        {
            duplicateRelease = Convert.ToInt32(rxResult.Groups["cnt"].Value);
            normFileName = rxResult.Groups["name"].Value;
            duplicateRelease++;
        }

        int dupCount;
        do
        {
            dupCount = duplicateRelease;
            result = normFileName + @" (" + duplicateRelease + @")" + ext;

            // Each hit against the list, compared case-insensitively in the current culture,
            // raises the number by one. The loop ends on the first pass with no hit, so if "report
            // (4).txt" is taken the result is "report (5).txt".
            if (files != null)
            {
                foreach (var item in files)
                {
                    if (result.Equals(item, StringComparison.CurrentCultureIgnoreCase))
                    {
                        ++duplicateRelease;
                        break;
                    }
                }
            }
        } while (dupCount != duplicateRelease);

        return result;
    }
}
