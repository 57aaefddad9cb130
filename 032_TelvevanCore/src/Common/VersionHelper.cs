/*
 * Reads and compares application versions: the ClickOnce deployment version, parsed version
 * strings, and the DisplayVersion of an installed program found through InstalledAppHelper.
 */
using System;
using System.Deployment.Application;
using System.Linq;

namespace Telvevan.Core.Common
{
    public static class VersionHelper
    {
        /// <summary>
        /// 获取点击式（ClickOnce）部署的应用的版本
        /// </summary>
        /// <returns></returns>
        public static string GetClickOnceAppVersion()
        {
            // Outside a ClickOnce network deployment the result is an empty string.
            if (ApplicationDeployment.IsNetworkDeployed)
            {
                return ApplicationDeployment.CurrentDeployment.CurrentVersion.ToString();
            }

            return string.Empty;
        }

        public static Version Parse(string versionString)
        {
            if (Version.TryParse(versionString, out Version version))
            {
                return version;
            }
            return null;
        }

        /// <summary>
        /// 比较两个版本的前三个版本号部分（Major, Minor, Build）
        /// </summary>
        public static int CompareFirst3(Version v1, Version v2)
        {
            // Revision is ignored. A two-part version has Build -1, so 1.2 compares below 1.2.0,
            // and null arguments throw NullReferenceException.
            if (v1.Major != v2.Major)
                return v1.Major.CompareTo(v2.Major);

            if (v1.Minor != v2.Minor)
                return v1.Minor.CompareTo(v2.Minor);

            if (v1.Build != v2.Build)
                return v1.Build.CompareTo(v2.Build);

            return 0;
        }

        /// <summary>
        /// 获取已安装的应用版本
        /// </summary>
        /// <param name="appName">应用名称</param>
        /// <returns></returns>
        public static string GetInstalledAppVersion(string appName)
        {
            // Every call rescans the registry. The match is a case-sensitive substring test, so
            // the alphabetically first name that contains appName wins; no match gives an empty
            // string.
            var installedApps = InstalledAppHelper.GetInstalledApps();

            return installedApps.Where(x => x.DisplayName.Contains(appName))?.FirstOrDefault()?.DisplayVersion ?? string.Empty;
        }
    }
}
