namespace Com.HP.EVRARIA.ToolboxProxyLib
{
    /// <summary>
    /// What the proxy window calls on its presenter.
    /// </summary>
    public interface IToolboxProxyExeSide
    {
        /// <summary>
        /// Returns the cached file of the page at uri, fetching it from the device, or posting data to it.
        /// </summary>
        string GetWebPageFromUrl(string uri, string data, bool forceRefresh);

        /// <summary>
        /// Takes "Authorization=user:password".
        /// </summary>
        void SetUserData(string data);

        /// <summary>
        /// Forgets the cached pages and returns the uri to fetch again.
        /// </summary>
        string ForceRefresh(string uri);
    }

    /// <summary>
    /// The proxy window as its presenter sees it.
    /// </summary>
    public interface IToolboxProxyDataView
    {
        /// <summary>
        /// The file that is shown.
        /// </summary>
        string _url { get; set; }

        /// <summary>
        /// Setting it shows the file.
        /// </summary>
        string _file { get; set; }

        bool _connected { get; set; }

        CErrorData _showError { get; set; }

        /// <summary>
        /// Asks where to save the file at uri; returns the chosen path, or empty.
        /// </summary>
        string SaveFile(string uri, string filename);

        /// <summary>
        /// Closes the window.
        /// </summary>
        bool CloseUI();
    }

    /// <summary>
    /// An error that a device answered.
    /// </summary>
    public class CErrorData
    {
        public int errCode;
        public bool errDisplayed;
        public string errFilename;
        public string errUri;
    }
}
