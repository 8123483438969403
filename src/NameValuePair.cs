/*
 * A cloneable name/value pair of strings, together with a helper that removes control characters
 * from text while keeping carriage return, line feed and tab.
 */
using System;
using System.Collections.Generic;

internal sealed class NameValuePair : ICloneable
{
    private string name;

    private string value;

    public NameValuePair()
    {
    }

    public string GetName()
    {
        return name;
    }

    public void SetName(string value)
    {
        name = value;
    }

    public string GetValue()
    {
        return value;
    }

    public void SetValue(string value)
    {
        this.value = value;
    }

    /// <summary>
    /// The clone is shallow, so it holds the same two string references. Because strings are
    /// immutable, later Set calls on either copy do not affect the other.
    /// </summary>
    public object Clone()
    {
        return MemberwiseClone();
    }

    /// <summary>
    /// Returns an empty string for both null and empty input. The loop walks backward so that
    /// removing a character does not shift any index that has not been checked yet.
    /// </summary>
    internal static string StripControlChars(string input)
    {
        if (string.IsNullOrEmpty(input))
        {
            return string.Empty;
        }
        for (int num = input.Length - 1; num >= 0; num--)
        {
            if (IsRemovableControlChar(input[num]))
            {
                input = input.Remove(num, 1);
            }
        }
        return input;
    }

    private static bool IsRemovableControlChar(char character)
    {
        switch (character)
        {
            case '\r':
            case '\n':
            case '\t':
                return false;
            default:
                return char.IsControl(character);
        }
    }
}
