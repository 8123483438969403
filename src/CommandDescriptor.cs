/*
 * Holds a command's title, description and handler through plain get/set pairs with no checks; a
 * handler takes a name and a config section and returns a RunSchedule.
 */
using MelnoTec.Common.Expression;
using MelnoTec.Common;

internal sealed class CommandDescriptor
{
    private string m_title;
    private string m_description;
    private ConfigHandler m_handler;

    public CommandDescriptor()
    {
    }

    public string GetTitle() { return m_title; }
    public void SetTitle(string value) { m_title = value; }
    public string GetDescription() { return m_description; }
    public void SetDescription(string value) { m_description = value; }
    public ConfigHandler GetHandler() { return m_handler; }
    public void SetHandler(ConfigHandler value) { m_handler = value; }

    internal delegate RunSchedule ConfigHandler(string name, IConfig config);
}
