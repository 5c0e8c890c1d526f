namespace FacebookAction
{
    /// <summary>
    /// One of the user's Facebook albums, as GetAlbums lists it.
    /// </summary>
    public class AlbumInfo
    {
        private string m_name;
        private string m_id;

        public AlbumInfo(string name, string id)
        {
            m_name = name;
            m_id = id;
        }

        public string Name
        {
            get { return m_name; }
        }

        public string Id
        {
            get { return m_id; }
        }
    }
}
