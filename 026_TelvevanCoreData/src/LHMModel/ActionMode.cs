/*
 * Three action kinds numbered 0 to 2 by position, each with a shorter alias of the same value, so
 * Action_ExamReport and ExamReport both equal 1.
 */
using Telvevan.Core.Data.PPEModel;
using Telvevan.FSConnect.Localization;
using MsgPack.Serialization;
using System.ComponentModel.DataAnnotations;
using System.Xml.Serialization;

namespace Telvevan.Core.Data.LHMModel
{
    public enum ActionMode
    {
        Action_DevicePPE,
        Action_ExamReport,
        Action_PDFReportPushSwitch,

        DevicePPE = Action_DevicePPE,
        ExamReport = Action_ExamReport,
        PDFReportPushSwitch = Action_PDFReportPushSwitch,
    }
}
