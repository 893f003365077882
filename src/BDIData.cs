/*
 * Holds one image's data as public fields with no behavior; the string fields start empty rather
 * than null, while ImageJson starts null.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Security.Principal;

namespace BingDailyImage {
    public class BDIData {
        public dynamic ImageJson;
        public string ImageDate = string.Empty;
        public string ImageTitle = string.Empty;
        public string ImageDescription = string.Empty;
        public string ImageUrlBase = string.Empty;
        public string SavePath = string.Empty;
    }
}
