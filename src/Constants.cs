/*
 * Shared literals: the service identity used by both the service and its installer, the names of
 * the stored settings, program text, and fetch defaults. The default timeout works out to 60000
 * ms.
 */
namespace BingDailyImage {
    public static class Constants {
        /// <summary>
        /// The service class, its installer and each ServiceController lookup all use this name, so
        /// changing it orphans an existing install.
        /// </summary>
        public const string BingDailyImageServiceName           = "bdiwallsvc";
        public const string BingDailyImageServiceDisplayName    = "BingDailyImage Downloader";
        public const string BingDailyImageServiceDescription    = "BingDailyImage downloader service retrieves Bing desktop wallpapers.";
        public const string BingDailyImageServiceCompanyName    = "sample-vendor.example";
        public const string BingDailyImageServiceFolderKey      = "Folder";
        public const string BingDailyImageServiceTimeoutKey     = "Timeout";
        public const string BingDailyImageServiceAddTextKey     = "AddText";
        public const string BingDailyImageServiceTextPositionKey = "TextPosition";

        // default timeout in milliseconds for service fetch (3600 seconds per hour x 1000 milliseconds per second) / 60 = 1 minute
        public const int    BingDailyImageServiceDefaultTimeout = 3600 * 1000 / 60;

        public const string BingDailyImageProgramName           = "BingDailyImage";
        public const string BingDailyImageProgramDescription    = "Download desktop wallpaper images from Bing";

        public const int    BingDailyImageDefaultDaysBack       = 14;
        /// <summary>
        /// string.Format fills {0} with the idx query value; format=js asks for a JSON reply.
        /// </summary>
        public const string BingDailyImageBingDownloadUrl       = "https://www.bing.com/HPImageArchive.aspx?format=js&idx={0}&n=1&mkt=en-US";
        public const string BingDailyImageLastDirectory         = "Bing Wallpapers";
    }
}
