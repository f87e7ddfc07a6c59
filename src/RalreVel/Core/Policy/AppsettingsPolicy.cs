/*
 * Names of configuration keys; the colon in ExcelOutputDirectory addresses a key nested inside the
 * FileServiceSettings section.
 */
namespace RalreVel.Core.Policy
{
    public class AppsettingsPolicy
    {
        public const string ApplicationUrl = "ApplicationUrl";
        public const string UrlOrigins = "UrlOrigins";
        /// <summary>路徑設定</summary>
        public const string ExcelOutputDirectory = "FileServiceSettings:ExcelOutputDirectory";
    }
}
