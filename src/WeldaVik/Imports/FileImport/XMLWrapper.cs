/*
 * Reads single values from an XPath navigator by expression, turning any evaluation error into an
 * ExpressionException that keeps the original as inner exception.
 */
using System;
using System.Xml.XPath;
using MelnoTec.Common.Expression;

namespace WeldaVik.Imports.FileImport;

internal class XMLWrapper
{
    private XPathNavigator m_navigator;

    public XMLWrapper(XPathNavigator navigator)
    {
        m_navigator = navigator;
    }

    public string Evaluate(string path)
    {
        try
        {
            // A null navigator or an expression with no matching node both yield an empty string,
            // never null.
            return m_navigator?.SelectSingleNode(path)?.ToString() ?? string.Empty;
        }
        catch (Exception innerException)
        {
            throw new ExpressionException("FileImport: Evaluating XML failed! " + innerException.Message, innerException);
        }
    }
}
