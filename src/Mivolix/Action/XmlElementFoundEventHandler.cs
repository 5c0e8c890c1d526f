namespace Mivolix.Action
{
    /// <summary>
    /// Reads one element for SerializationUtility.ParseTree, which calls it by element name.
    /// </summary>
    public delegate void XmlElementFoundEventHandler();
}
