namespace Mivolix.Action
{
    /// <summary>
    /// A file that the host hands in with IAction.AddFile.
    /// </summary>
    public interface IFileInfo
    {
        string FileName { get; }
    }
}
