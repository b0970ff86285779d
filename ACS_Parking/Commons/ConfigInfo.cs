/*
 * Reads each setting once, when ConfigInfo is first touched. The property setters then let the
 * host change values at run time without touching App.config.
 */
using System.Configuration;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// Switches and values of the car-park program, read from the host's App.config appSettings.
    /// </summary>
    public static class ConfigInfo
    {
        /// <summary>
        /// A missing, empty or unparseable value counts as false. bool.TryParse ignores case, so
        /// "TRUE" gives true but "1" gives false.
        /// </summary>
        private static bool Flag(string name)
        {
            bool value;
            return bool.TryParse(ConfigurationManager.AppSettings[name], out value) && value;
        }

        /// <summary>一位多车</summary>
        public static bool IsLongUserToTemp { get; set; } = Flag("IsLongUserToTemp");
        /// <summary>场中场计费</summary>
        public static bool IsFieldCharge { get; set; } = Flag("IsFieldCharge");
        /// <summary>已指定收费规则 (场中场不再按车库取规则)</summary>
        public static bool IsSetChargeRuleID { get; set; } = Flag("IsSetChargeRuleID");
        /// <summary>场内车库也有免费时间</summary>
        public static bool FieldHaveFree { get; set; } = Flag("FieldHaveFree");
        /// <summary>
        /// IsClient and IsServer are read separately, so both may be true, or both false.
        /// </summary>
        public static bool IsClient { get; set; } = Flag("IsClient");
        public static bool IsServer { get; set; } = Flag("IsServer");
        /// <summary>查询手机App缴费</summary>
        public static bool IsUpLoadMobilceService { get; set; } = Flag("IsUpLoadMobilceService");
        /// <summary>缴费后免费离场分钟数</summary>
        public static int LeaveTime { get; set; } = int.TryParse(ConfigurationManager.AppSettings["LeaveTime"], out int leaveTime) ? leaveTime : 15;
        /// <summary>web减免</summary>
        public static bool IsWebRelief { get; set; } = Flag("IsWebRelief");
        /// <summary>减免时间后不再有免费时间</summary>
        public static bool IsNoFreeTime { get; set; } = Flag("IsNoFreeTime");
        /// <summary>减免小时数从入场时间开始算</summary>
        public static bool IsRiefInTime { get; set; } = Flag("IsRiefInTime");
        /// <summary>过期月租车按临时规则计费</summary>
        public static bool IsLongUserChargeByTemp { get; set; } = Flag("IsLongUserChargeByTemp");
        /// <summary>残疾人车辆拍照</summary>
        public static bool IsDef { get; set; } = Flag("IsDef");
        /// <summary>默认开发票</summary>
        public static bool IsDefultInvoice { get; set; } = Flag("IsDefultInvoice");
        /// <summary>
        /// A missing key gives an empty string, so xb_change_qrcode_url is never null at start.
        /// </summary>
        public static PublicParam publicParam { get; set; } = new PublicParam { xb_change_qrcode_url = ConfigurationManager.AppSettings["xb_change_qrcode_url"] ?? "" };
    }

    /// <summary>
    /// Public parameters of the car park.
    /// </summary>
    public class PublicParam
    {
        /// <summary>找零二维码地址, {0} is the change record's GUID</summary>
        public string xb_change_qrcode_url { get; set; }
    }
}
