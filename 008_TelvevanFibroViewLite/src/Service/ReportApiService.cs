/*
 * Manages per-indication reference ranges for E and CAP values, and the reference images shown
 * with them. The ranges are kept as one JSON string under the "ReportInfos" configuration key, and
 * the images as PNG files under resources/riImage in the workspace content root. Init fills the
 * Default image folder from embedded resources and from a bundled folder. Reading the ranges seeds
 * and saves a built-in list when the key is empty; later reads return whatever was last saved.
 * Image saves are confined below resources/riImage by resolving full paths and checking them with
 * IsWithinFolder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Http;
using Telvevan.Core;
using Telvevan.Core.Data;
using Telvevan.FibroViewLite.DS;
using Telvevan.FibroViewLite.Properties;
using Newtonsoft.Json;

namespace Telvevan.FibroViewLite.Service
{
    public class ReportApiService : IReportApiService
    {
        #region Members and constructor

        private readonly IConfiguration configuration;
        private readonly ILogger logger;
        /// <summary>
        /// Provides ContentRoot, the base for every image path in this class; it is resolved once
        /// in the constructor from the service container.
        /// </summary>
        private readonly IServerWorkspace _serviceWorkspace;

        private readonly object _lock = new object();


        public ReportApiService(IConfiguration configuration, IServiceContainer serviceContainer, ILogger logger)
        {
            this.configuration = configuration;
            this.logger = logger;
            _serviceWorkspace = serviceContainer.Resolve<IServerWorkspace>();
        }

        #endregion

        /// <summary>
        /// Puts EReport.PNG and CAPReport.PNG from embedded resources into
        /// resources/riImage/Default, then adds any files from the bundled
        /// NewIndicationCariticalValue folder, logging each stage.
        /// </summary>
        public void Init()
        {

            logger.Info("ReportApiService begin init");

            var imageEReport = Resources.EReport;
            var imageCAPReport = Resources.CAPReport;
            // Both embedded images are required; if either is missing, nothing is written, not
            // even the bundled files.
            if (imageEReport == null || imageCAPReport == null)
            {
                logger.Error("imageCAPReport and imageEReport are null ");

                return;
            }




            //给默认参数生成参考值图片
            var rootPath = _serviceWorkspace.ContentRoot.FullName;

            // Without a content root there is nowhere to put the images, so initialization stops
            // here without logging.
            if (string.IsNullOrEmpty(rootPath))
            {
                return;
            }

            var defaultPath = Path.Combine(rootPath, "resources/riImage/Default");
            logger.Info("Create default path: " + defaultPath);
            // The two embedded images are written only when the Default folder is first created. A
            // folder that already exists keeps the images it holds across restarts.
            if (!Directory.Exists(defaultPath))
            {
                logger.Info("default path don`t exists");

                Directory.CreateDirectory(defaultPath);
                //生成默认报告的图片

                logger.Info("Start creating image");
                imageEReport.Save(defaultPath + "/EReport.PNG");
                imageCAPReport.Save(defaultPath + "/CAPReport.PNG");
                logger.Info(" end creating image ");

            }

            //2022.3件系统升级 生成升级后的参考值图片
            if (Directory.Exists("./Resources/NewIndicationCariticalValue"))
            {
                // The source folder is resolved against the process working directory, not the
                // content root. Errors while listing or copying are logged and swallowed, so Init
                // still returns normally; files copied before the error stay in place.
                try
                {
                    var files = Directory.GetFiles("./Resources/NewIndicationCariticalValue");
                    if (files != null)
                    {
                        logger.Info("Start creating NewIndicationCariticalValue image");
                        foreach (var f in files)
                        {

                            // Only files missing from the Default folder are copied, so a file of
                            // the same name already there is kept even though File.Copy is allowed
                            // to overwrite.
                            if (!File.Exists(defaultPath + "/" + Path.GetFileName(f)))
                            {
                                File.Copy(f, defaultPath + "/" + Path.GetFileName(f), true);
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    logger.Error(ex);
                }
            }

        }



        /// <summary>
        /// Returns the stored ranges; on a call that finds the ReportInfos setting empty, the
        /// built-in list is seeded and saved first.
        /// </summary>
        public IEnumerable<ReportIndicationsInfo> GetAllReportIndicationsInfo()
        {
            return InitReportIndicationsJsonSetting();
        }

        /// <summary>
        ///  保存E 参考值图片
        /// </summary>
        /// <param name="imageBase64"></param>
        /// <param name="fullName">科室id+科室名称</param>
        /// <param name="imageName">E 还是 CAP</param>
        public bool SaveReportIndicationsImage(string imageBase64, string fullName, string imageName)
        {
            // Any failure, such as invalid Base64, bytes that are not an image, or an I/O error,
            // reaches the catch and yields false instead of throwing.
            try
            {

                var rootPath = _serviceWorkspace.ContentRoot.FullName;
                if (string.IsNullOrEmpty(rootPath))
                {
                    return false;
                }

                // Three full paths are compared: the riImage root, the folder for fullName, and
                // the target file. GetFullPath collapses segments such as "..", so the checks see
                // where each path really lands.
                var imageRootPath = Path.GetFullPath(Path.Combine(rootPath, "resources/riImage"));
                var reportImagePath = Path.Combine(rootPath, "resources/riImage/" + fullName);
                var fullReportImagePath = Path.GetFullPath(reportImagePath);
                var fullImageFilePath = Path.GetFullPath(rootPath + "/resources/riImage/" + fullName + "/" + imageName + ".PNG");
                // The folder must be the riImage root itself or lie below it, and the file must
                // lie strictly below that folder. For example, fullName "../x" resolves to
                // resources/x, outside the root. An imageName of "../E" with fullName "A" resolves
                // to riImage/E.PNG, not inside riImage/A. Both return false before anything is
                // created.
                if (!IsWithinFolder(fullReportImagePath, imageRootPath, true)
                    || !IsWithinFolder(fullImageFilePath, fullReportImagePath, false))
                {
                    return false;
                }
                // The folder is created only after both checks pass, so rejected names leave no
                // directories behind.
                if (!Directory.Exists(reportImagePath))
                {
                    Directory.CreateDirectory(reportImagePath);
                }
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(imageBase64)))
                {
                    // The decoded image is copied into a new Bitmap, and that Bitmap is what gets
                    // saved, always as PNG whatever the input format was.
                    System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms));

                    //保存图片要ABP的路径
                    var relativePath = "resources/riImage/" + fullName + "/" + imageName + ".PNG";

                    // This rebuilds, without full-path resolution, the same location that
                    // fullImageFilePath was checked against.
                    var absolutePath = rootPath + "/" + relativePath;
                    bitmap.Save(absolutePath, System.Drawing.Imaging.ImageFormat.Png);
                    ms.Close();
                    bitmap = null;
                }
                return true;
            }
            catch
            {
                return false;
            }


        }

        /// <summary>
        /// Writes only the configuration: the whole collection replaces the ReportInfos value and
        /// is saved at once, and no image files are touched. Null input returns false without
        /// saving. An empty collection serializes to "[]", is saved and returns true; later reads
        /// then return an empty list, because seeding runs only for an empty setting.
        /// </summary>
        public bool SaveReportIndicationsInfo(IEnumerable<ReportIndicationsInfo> reportIndicationsInfos)
        {
            if (reportIndicationsInfos != null)
            {
                //更改对应的参考值.同时重新生成参考值图片
                var value = JsonConvert.SerializeObject(reportIndicationsInfos);
                if (!string.IsNullOrEmpty(value))
                {
                    configuration.SetValue("ReportInfos", value);
                    configuration.Save();
                    return true;

                }


            }
            return false;

        }

        #region private 

        /// <summary>
        /// Checks by string prefix, ignoring case, whether fullPath lies inside folder; both
        /// arguments should already be full paths. Trailing separators are trimmed first, so
        /// "C:\a\" and "C:\a" count as equal when allowSame is true.
        /// </summary>
        private static bool IsWithinFolder(string fullPath, string folder, bool allowSame)
        {
            var trimmedFolder = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var trimmedPath = fullPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            if (allowSame && string.Equals(trimmedPath, trimmedFolder, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // The separator appended after the folder stops sibling names from matching. With
            // folder C:\root\riImage, the path C:\root\riImageX\f.PNG fails while
            // C:\root\riImage\A\f.PNG passes. Only the primary separator is appended, so a path
            // spelled with the alternate separator does not match.
            return fullPath.StartsWith(trimmedFolder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the range list from the ReportInfos setting. When the setting is empty, it
        /// builds the default list in code, writes it back to configuration and returns it without
        /// re-reading. Otherwise it deserializes the stored JSON.
        /// </summary>
        private List<ReportIndicationsInfo> InitReportIndicationsJsonSetting()
        {
            var reportInfosValue = configuration.GetValue<string>("ReportInfos");

            //转换 获取对应的值
            var reportIndicationsInfos = new List<ReportIndicationsInfo>();
            if (string.IsNullOrEmpty(reportInfosValue))
            {
                // The Default entry is the only one with IsEnableDefaultEImage set. Its E scale
                // has four range values and five descriptions, while every other entry has three
                // values and four descriptions. Every CAP scale has three values and four
                // descriptions.
                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "Default",
                    IndicationsName = "Default",
                    IsEnableDefaultEImage = true,
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "7.3",
                        RangeValue2 = "9.7",
                        RangeValue3 = "12.4",
                        RangeValue4 = "17.5",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F2F3",
                        RangeDescription4 = "F3F4",
                        RangeDescription5 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "238",
                        RangeValue2 = "259",
                        RangeValue3 = "292",
                        RangeDescription1 = "脂肪变 ≤ 10%",
                        RangeDescription2 = "脂肪变 ≥ 11%",
                        RangeDescription3 = "脂肪变 ≥ 34%",
                        RangeDescription4 = "脂肪变 ≥ 67%",

                        Unit = "CAP[db/m]"
                    }
                });

                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "DI005",
                    IndicationsName = "慢性乙型肝炎",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "7.3",
                        RangeValue2 = "9.7",
                        RangeValue3 = "10.7",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "222",
                        RangeValue2 = "247",
                        RangeValue3 = "274",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });

                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "DI004",
                    IndicationsName = "慢性丙型肝炎",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "7.1",
                        RangeValue2 = "9.5",
                        RangeValue3 = "12.5",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "222",
                        RangeValue2 = "233",
                        RangeValue3 = "290",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });

                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "DI001",
                    IndicationsName = "HCV-HIV合并感染",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "7",
                        RangeValue2 = "11.5",
                        RangeValue3 = "14",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "248",
                        RangeValue2 = "268",
                        RangeValue3 = "280",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });


                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "DI002",
                    IndicationsName = "非酒精性脂肪性肝病/肝炎 NAFLD/DASH",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "8.2",
                        RangeValue2 = "9.7",
                        RangeValue3 = "13.6",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "302",
                        RangeValue2 = "331",
                        RangeValue3 = "337",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });

                // This entry and the next have an empty Key, unlike the DI-prefixed keys of the
                // others, so Key alone does not tell every entry apart.
                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "",
                    IndicationsName = "酒精性脂肪性肝炎ASH",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "9",
                        RangeValue2 = "12.1",
                        RangeValue3 = "18.6",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "248",
                        RangeValue2 = "268",
                        RangeValue3 = "280",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });

                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "",
                    IndicationsName = "原发性胆道闭锁肝硬化 PBC",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "8",
                        RangeValue2 = "10.7",
                        RangeValue3 = "16.9",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "248",
                        RangeValue2 = "268",
                        RangeValue3 = "280",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });

                reportIndicationsInfos.Add(new ReportIndicationsInfo()
                {
                    Key = "DI009",
                    IndicationsName = "自身免疫性肝炎",
                    ReportEInfo = new ReportEInfo()
                    {
                        RangeValue1 = "5.8",
                        RangeValue2 = "10.4",
                        RangeValue3 = "16",
                        RangeDescription1 = "F0F1",
                        RangeDescription2 = "F2",
                        RangeDescription3 = "F3",
                        RangeDescription4 = "F4",
                        Unit = "E[kPa]"
                    },
                    ReportCAPInfo = new ReportCAPInfo()
                    {
                        RangeValue1 = "248",
                        RangeValue2 = "268",
                        RangeValue3 = "280",
                        RangeDescription1 = "S0",
                        RangeDescription2 = "S1",
                        RangeDescription3 = "S2",
                        RangeDescription4 = "S3",
                        Unit = "CAP[db/m]"
                    }
                });


                //科室结构是不一样的.这里讲数据序列化后存入配置
                var convertValue = JsonConvert.SerializeObject(reportIndicationsInfos);
                // Once the seeded list is persisted, the next call takes the deserialization path,
                // and edits saved later through SaveReportIndicationsInfo are what callers see
                // from then on.
                configuration.SetValue("ReportInfos", convertValue);
                configuration.Save();
            }

            // The list is empty here only when the setting held text, because the seeding branch
            // always adds entries. The stored JSON then replaces the list, so a stored "[]" gives
            // an empty list.
            if (!reportIndicationsInfos.Any())
            {
                reportIndicationsInfos = JsonConvert.DeserializeObject<List<ReportIndicationsInfo>>(reportInfosValue);
            }

            return reportIndicationsInfos;
        }

        #endregion
    }
}
