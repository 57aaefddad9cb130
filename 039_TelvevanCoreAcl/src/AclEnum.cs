/*
 * Feature bits that make up an access level. Each named feature is one bit, so values combine with
 * |, and the tiers are unions of those bits. The alias on each field gives the short form that
 * AclParser also accepts.
 */
using System;

namespace Telvevan.Core.Acl
{
    [Flags]
    public enum AclEnum
    {
        None = 0,
        [AclAlias("CRT")]
        CustomizedReportTemplate = 1,
        [AclAlias("CRS")]
        CustomizedReportSignature = 2,
        [AclAlias("AB")]
        AutoBindPatient = 4,
        [AclAlias("AP")]
        AutoPrint = 8,
        [AclAlias("AE")]
        AutoExport = 16,
        [AclAlias("FTP")]
        Ftp = 32,
        [AclAlias("CON")]
        Connectivity = 64,
        [AclAlias("WL")]
        Worklist = 128,
        [AclAlias("EDC")]
        EDC = 256,

        [AclAlias("BASIC")]
        Basic = CustomizedReportTemplate | CustomizedReportSignature | AutoBindPatient | AutoPrint | AutoExport,
        [AclAlias("PRO")]
        Pro = Basic | Connectivity | Worklist,
        [AclAlias("*")]
        All = Pro | Ftp,

        // Names the plugins and views use for the features above.
        Unknown = None,
        Exam_Print_Score = AutoPrint,
        EditPatient = AutoBindPatient,
        CanConfigure = Ftp,
    }
}
