// A captured file as the host hands it in to the action with AddFile.
using Mivolix.Action;

namespace ActionHost
{
    internal class HostFileInfo : IFileInfo
    {
        private string m_fileName;

        public HostFileInfo(string fileName)
        {
            m_fileName = fileName;
        }

        public string FileName
        {
            get { return m_fileName; }
        }
    }
}
