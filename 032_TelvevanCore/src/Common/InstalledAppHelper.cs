/*
 * Lists installed programs by reading the Windows uninstall registry entries from the local
 * machine's 64-bit and 32-bit views and from the current user hive. All three scans append to one
 * shared list and skip blank or already listed names, so the first scan to see a name keeps it.
 * GetAppFromRegistryKey turns each subkey into an InstalledApp and drops system components,
 * updates and child entries. The combined list is sorted by display name at the end.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Telvevan.Core.Common
{
    public static class InstalledAppHelper
    {
        /// <summary>
        /// 获取本地安装的应用列表
        /// </summary>
        public static List<InstalledApp> GetInstalledApps()
        {
            var appList = new List<InstalledApp>();

            // 扫描 64 位节点
            ScanRegistryApps(RegistryHive.LocalMachine, RegistryView.Registry64, appList);

            // 如果是 32 位系统或 64 位系统，扫描 32 位节点
            ScanRegistryApps(RegistryHive.LocalMachine, RegistryView.Registry32, appList);

            // 扫描当前用户的安装记录
            ScanRegistryApps(RegistryHive.CurrentUser, RegistryView.Default, appList);

            // Sorting happens once after all three scans; inside the scans the list stays in
            // discovery order.
            return appList.OrderBy(app => app.DisplayName).ToList();
        }

        /// <summary>
        /// 扫描注册表卸载节点
        /// </summary>
        private static void ScanRegistryApps(RegistryHive hive, RegistryView view, List<InstalledApp> appList)
        {
            string[] uninstallKeys = {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };

            foreach (var path in uninstallKeys)
            {
                // RegistryView.Default is opened as Registry64, so the current user hive is read
                // through the 64-bit view. A fresh base key is opened and disposed for each of the
                // two paths.
                using (RegistryKey baseKey = view == RegistryView.Default
                    ? RegistryKey.OpenBaseKey(hive, RegistryView.Registry64)
                    : RegistryKey.OpenBaseKey(hive, view))
                using (RegistryKey uninstallKey = baseKey.OpenSubKey(path))
                {
                    if (uninstallKey == null) continue;

                    foreach (var subKeyName in uninstallKey.GetSubKeyNames())
                    {
                        using (RegistryKey subKey = uninstallKey.OpenSubKey(subKeyName))
                        {
                            // Filtered entries come back null. Duplicates are found by exact,
                            // case-sensitive comparison of trimmed names, so an entry from an
                            // earlier scan wins over a later one with the same name.
                            var app = GetAppFromRegistryKey(subKey);
                            // 过滤掉空名称和重复的条目
                            if (app != null && !string.IsNullOrWhiteSpace(app.DisplayName) && !appList.Any(a => a.DisplayName == app.DisplayName))
                            {
                                appList.Add(app);
                            }
                        }
                    }
                }
            }
        }

        private static InstalledApp GetAppFromRegistryKey(RegistryKey subKey)
        {
            if (subKey == null) return null;

            // 获取 DisplayName 值（如果为 null 则直接返回）
            string displayName = subKey.GetValue("DisplayName") as string;
            if (string.IsNullOrWhiteSpace(displayName)) return null;

            // 过滤 Windows 补丁和组件
            var systemComponent = subKey.GetValue("SystemComponent");
            var releaseType = subKey.GetValue("ReleaseType") as string;
            var parentKeyName = subKey.GetValue("ParentKeyName") as string;

            // An entry is skipped if SystemComponent reads as 1, if ReleaseType is exactly Update
            // or Security Update, or if it names any parent key. Because && binds tighter than ||,
            // the first test is evaluated as one unit.
            if (systemComponent != null && systemComponent.ToString() == "1" ||
                (releaseType != null && (releaseType == "Security Update" || releaseType == "Update")) ||
                !string.IsNullOrEmpty(parentKeyName))
            {
                return null;
            }

            // 解析安装日期
            DateTime? installDate = null;
            string dateRaw = subKey.GetValue("InstallDate") as string;
            // InstallDate is read as yyyyMMdd text: characters 0-3 are the year, 4-5 the month and
            // 6-7 the day, and anything after that is ignored. Non-digits or an impossible date
            // throw inside the try and leave installDate null.
            if (!string.IsNullOrWhiteSpace(dateRaw) && dateRaw.Length >= 8)
            {
                try
                {
                    string yearStr = dateRaw.Substring(0, 4);
                    string monthStr = dateRaw.Substring(4, 2);
                    string dayStr = dateRaw.Substring(6, 2);
                    installDate = new DateTime(int.Parse(yearStr), int.Parse(monthStr), int.Parse(dayStr));
                }
                catch{  }
            }

            // Missing string values become empty strings, so null can only appear in InstallDate.
            return new InstalledApp
            {
                DisplayName = displayName.Trim(),
                DisplayVersion = subKey.GetValue("DisplayVersion") as string ?? "",
                Publisher = subKey.GetValue("Publisher") as string ?? "",
                InstallLocation = subKey.GetValue("InstallLocation") as string ?? "",
                InstallSource = subKey.GetValue("InstallSource") as string ?? "",
                UninstallString = subKey.GetValue("UninstallString") as string ?? "",
                DisplayIcon = subKey.GetValue("DisplayIcon") as string ?? "",
                InstallDate = installDate
            };
        }
    }
}
