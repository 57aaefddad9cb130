/*
 * Holds the data used to render a report. ReportIndicationsInfo groups a named indication with a
 * ReportCAPInfo block, a ReportEInfo block and their image paths. Both blocks store a unit, range
 * values and range descriptions as strings. ReportRenderDataRespone bundles the exam, institution,
 * key-value pairs, token, dictionary items, boundaries, image paths and device properties in
 * public fields. ReportRenderDataRequest pairs an exam UID with a state JSON string. None of these
 * types validate or convert what they store.
 */
using System.Collections.Generic;

namespace Telvevan.Core.Data
{
    /// <summary>
    /// Each property wraps its private field directly, with no checks and no change notification.
    /// </summary>
    public class ReportIndicationsInfo
    {
        private string indicationsName;
        private ReportCAPInfo reportCAPInfo;
        private ReportEInfo reportEInfo;
        /// <summary>
        /// This backs Key and stays null until it is set.
        /// </summary>
        private string key;
        /// <summary>
        /// This defaults to false, so the flag stays off unless a caller sets it.
        /// </summary>
        private bool isEnableDefaultEImage;
        /// <summary>
        /// The image paths are stored as given, and nothing here checks that the files exist.
        /// </summary>
        private string capImagePath;
        private string eImagePath;




        /// <summary>
        /// 原型解剖图绑定模型使用,标识解剖图唯一标识
        /// </summary>
        public string Key { get => key; set => key = value; }

        /// <summary>
        /// 原型解剖图绑定模型使用,设置是否启用E为空折射图
        /// </summary>
        public bool IsEnableDefaultEImage { get => isEnableDefaultEImage; set => isEnableDefaultEImage = value; }

        /// <summary>
        /// 风险指标名称
        /// </summary>
        public string IndicationsName { get => indicationsName; set => indicationsName = value; }

        /// <summary>
        /// CAP指标信息
        /// </summary>
        public ReportCAPInfo ReportCAPInfo { get => reportCAPInfo; set => reportCAPInfo = value; }

        /// <summary>
        /// E指标信息
        /// </summary>
        public ReportEInfo ReportEInfo { get => reportEInfo; set => reportEInfo = value; }

        /// <summary>
        /// CAP指标折射图
        /// </summary>
        public string CAPImagePath { get => capImagePath; set => capImagePath = value; }

        /// <summary>
        /// E指标折射图
        /// </summary>
        public string EImagePath { get => eImagePath; set => eImagePath = value; }
    }

    /// <summary>
    /// Numbers are kept as strings, so callers must parse them and handle empty or malformed text
    /// themselves.
    /// </summary>
    public class ReportCAPInfo
    {
        /// <summary>
        /// This class has three range values and four descriptions, while ReportEInfo has four and
        /// five.
        /// </summary>
        private string unit;
        private string rangeValue1;
        private string rangeValue2;
        private string rangeValue3;
        private string rangeDescription1;
        private string rangeDescription2;
        private string rangeDescription3;
        private string rangeDescription4;

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get => unit; set => unit = value; }

        /// <summary>
        /// 点被评估人距离0点的距离
        /// </summary>
        public string RangeValue1 { get => rangeValue1; set => rangeValue1 = value; }

        /// <summary>
        /// 可点被评估人数比色块多的时候用,正常不管用
        /// </summary>
        public string RangeValue2 { get => rangeValue2; set => rangeValue2 = value; }

        /// <summary>
        /// 可点被评估人数比色块多的时候用,正常不管用
        /// </summary>
        public string RangeValue3 { get => rangeValue3; set => rangeValue3 = value; }

        /// <summary>
        /// 数据块1
        /// </summary>
        public string RangeDescription1 { get => rangeDescription1; set => rangeDescription1 = value; }

        /// <summary>
        /// 数据块2
        /// </summary>
        public string RangeDescription2 { get => rangeDescription2; set => rangeDescription2 = value; }

        /// <summary>
        /// 数据块3
        /// </summary>
        public string RangeDescription3 { get => rangeDescription3; set => rangeDescription3 = value; }

        /// <summary>
        /// 数据块4
        /// </summary>
        public string RangeDescription4 { get => rangeDescription4; set => rangeDescription4 = value; }
    }


    /// <summary>
    /// This has the same layout as ReportCAPInfo plus RangeValue4 and RangeDescription5, which have
    /// no XML comment.
    /// </summary>
    public class ReportEInfo
    {
        private string unit;
        private string rangeValue1;
        private string rangeValue2;
        private string rangeValue3;
        private string rangeValue4;
        private string rangeDescription1;
        private string rangeDescription2;
        private string rangeDescription3;
        private string rangeDescription4;
        private string rangeDescription5;

        /// <summary>
        /// 单位
        /// </summary>
        public string Unit { get => unit; set => unit = value; }

        /// <summary>
        /// 点被评估人距离0点的距离
        /// </summary>
        public string RangeValue1 { get => rangeValue1; set => rangeValue1 = value; }

        /// <summary>
        /// 可点被评估人数比色块多的时候用,正常不管用
        /// </summary>
        public string RangeValue2 { get => rangeValue2; set => rangeValue2 = value; }

        /// <summary>
        /// 可点被评估人数比色块多的时候用,正常不管用
        /// </summary>
        public string RangeValue3 { get => rangeValue3; set => rangeValue3 = value; }
        /// <summary>
        /// RangeValue4 exists only in this class and is read and written like the other range
        /// values.
        /// </summary>
        public string RangeValue4 { get => rangeValue4; set => rangeValue4 = value; }

        /// <summary>
        /// 数据块1
        /// </summary>
        public string RangeDescription1 { get => rangeDescription1; set => rangeDescription1 = value; }

        /// <summary>
        /// 数据块2
        /// </summary>
        public string RangeDescription2 { get => rangeDescription2; set => rangeDescription2 = value; }

        /// <summary>
        /// 数据块3
        /// </summary>
        public string RangeDescription3 { get => rangeDescription3; set => rangeDescription3 = value; }

        /// <summary>
        /// 数据块4
        /// </summary>
        public string RangeDescription4 { get => rangeDescription4; set => rangeDescription4 = value; }
        /// <summary>
        /// RangeDescription5 exists only in this class.
        /// </summary>
        public string RangeDescription5 { get => rangeDescription5; set => rangeDescription5 = value; }
    }

    /// <summary>
    /// This uses public fields rather than properties, so code that reflects over properties alone
    /// will not see any of these members.
    /// </summary>
    public class ReportRenderDataRespone
    {
        public Exam exam;
        public Telvevan.Core.Institution institution;
        /// <summary>
        /// The values are typed as object, so consumers must cast each entry to its actual type.
        /// </summary>
        public IDictionary<string, object> keyValuePairs;
        public string apiToken;
        /// <summary>
        /// This is held as IEnumerable, so whatever sequence is assigned is stored as it is,
        /// without being materialized.
        /// </summary>
        public IEnumerable<DictionaryItem> dictionaryItems;
        public List<NewIndicationBroundary> newIndicationBroundaries;
        public string elasticImage;
        public string institutionimage;
        public string operatingUserImagePath;
        /// <summary>
        /// HasUsImages defaults to false when the response is created.
        /// </summary>
        public bool HasUsImages;
        public DeviceProperty deviceProperty;
    }

    /// <summary>
    /// As a value type, each copy duplicates both string references, and a default instance leaves
    /// both null.
    /// </summary>
    public struct ReportRenderDataRequest
    {
        public string examUid;
        public string stateJson;

        /// <summary>
        /// Both arguments are stored as given, and null is not rejected.
        /// </summary>
        public ReportRenderDataRequest(string examUid, string stateJson)
        {
            this.examUid = examUid;
            this.stateJson = stateJson;
        }
    }
}
