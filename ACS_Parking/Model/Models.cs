/*
 * Plain row classes, one per table, whose public properties carry the columns and are filled and
 * saved by DbHelper. Query matches each result column to a property by name, ignoring case, and
 * Insert and Update write every readable property whose type is a primitive, string, decimal or
 * DateTime, or a Nullable of one. Property names therefore have to stay spelled as the columns
 * are, odd spellings included, and a new property of such a type joins every insert and update of
 * its model. A NULL column leaves its property at the default, so an unset DateTime reads as
 * DateTime.MinValue, which DbHelper writes back as NULL.
 */
using System;
using Newtonsoft.Json;

namespace ACS_Parking.Model
{
    /// <summary>
    /// 入场记录 (车辆在场)
    /// </summary>
    public class tc_usercrdtm_in
    {
        /// <summary>
        /// OneDayCharge finds the car's already-paid period by a Serial when one is set and
        /// non-empty, and by CarCode otherwise.
        /// </summary>
        public string Serial { get; set; }
        public string CarCode { get; set; }
        public string CarCode2 { get; set; }
        /// <summary>
        /// Program adds three hours to this to get its exit time; DbHelper stores it cut to whole
        /// seconds, so a value read back equals the one saved only at second precision.
        /// </summary>
        public DateTime Crdtm { get; set; }
        public int ParkingLotID { get; set; }
        public int ChargeRuleID { get; set; }
        public int ChannelID { get; set; }
        public string UserName { get; set; }
    }

    /// <summary>
    /// 月租/年租用户
    /// </summary>
    public class tc_userinfo
    {
        /// <summary>
        /// Not nullable: a NULL column reads as DateTime.MinValue, and saving DateTime.MinValue
        /// writes NULL again, so the two round-trip.
        /// </summary>
        public DateTime Bgndt { get; set; }
        public DateTime Enddt { get; set; }
        public int ChargeRuleID { get; set; }
        public string UserNo { get; set; }
        public string UserName { get; set; }
        public int CarStyleid { get; set; }
        public string CarLabel { get; set; }
        public string CarColor { get; set; }
    }

    /// <summary>
    /// 部门车辆
    /// </summary>
    public class view_deptuser
    {
        public DateTime BeginDate { get; set; }
        public DateTime EndDate { get; set; }
        public int ChargeRuleId { get; set; }
        public int DeptId { get; set; }
        public string CarColor { get; set; }
        public string CarLabel { get; set; }
        public int CarStyleId { get; set; }
    }

    /// <summary>
    /// 收费规则
    /// </summary>
    public class tc_chargerule
    {
        /// <summary>
        /// HolidayApiUtil.SetChargeRule registers the parsed rule under this ID, replacing one
        /// already there, and removes the entry when AllFilesName does not parse. OneDayCharge
        /// takes the day limit of the child rule when this ID is above 1000.
        /// </summary>
        public int ChargeRuleID { get; set; }
        public string ChargeRuleName { get; set; }
        public int UserType { get; set; }
        public int ChargeNo { get; set; }
        /// <summary>
        /// Read by HolidayApiUtil.ParseRule as
        /// "names|type&amp;free&amp;dayMax&amp;segments&amp;...&amp;...&amp;flag", at least seven
        /// parts split on '&amp;'. Each segment takes seven comma fields after the count. With 15
        /// free minutes, free time not charged and one segment of 2 per 60 minutes, a 61-minute
        /// stay is charged 46 minutes: 1 unit, fee 2.
        /// </summary>
        public string AllFilesName { get; set; }
        public string PageName { get; set; }
        public int ChildRuleID { get; set; }
        public string AreaRules { get; set; }
    }

    /// <summary>
    /// 收费记录
    /// </summary>
    public class tc_chargerecordinfo
    {
        public int ID { get; set; }
        public string CarCode { get; set; }
        public int ChargeRuleID { get; set; }
        public int ParkingLotID { get; set; }
        public int ChannelID { get; set; }
        /// <summary>
        /// The nullable times read NULL as null and write null as NULL. The non-nullable ChargeDate
        /// instead reads NULL as DateTime.MinValue.
        /// </summary>
        public DateTime? InTime { get; set; }
        public DateTime? OutTime { get; set; }
        public DateTime ChargeDate { get; set; }
        public DateTime? LastOutTime { get; set; }
        public decimal? ChargeMoney { get; set; }
        /// <summary>
        /// The non-nullable amounts read a NULL column as 0.
        /// </summary>
        public decimal ChargeAmount { get; set; }
        public decimal ReductionAmount { get; set; }
        public decimal NotChargeAmount { get; set; }
        public decimal RealChargeAmount { get; set; }
        /// <summary>
        /// Convert.ChangeType turns a numeric column into true for any non-zero value.
        /// </summary>
        public bool IsCharge { get; set; }
        public int ChargeType { get; set; }
        public int ChargeUserID { get; set; }
        public string BarCodeNo { get; set; }
        public int CarType { get; set; }
        public string StopTime { get; set; }
        public string DeformityImage { get; set; }
        public int AmountType { get; set; }
        public string EmplyName { get; set; }
        public string EmplyNo { get; set; }
        public int CarStyleid { get; set; }
        public string CarLabel { get; set; }
        public string CarColor { get; set; }
        public int ReductionType { get; set; }
        public string ReductionsName { get; set; }
        public string ChargeSource { get; set; }
        public int DeviceId { get; set; }
        public int PayRecordId { get; set; }
        public bool IsUpload { get; set; }
        public string Serial { get; set; }
        public string GUID { get; set; }
        public int InvoiceType { get; set; }
        public int InvoiceStatus { get; set; }
    }

    /// <summary>
    /// 进出记录 (InOrOut 0 进场, 1 出场)
    /// </summary>
    public class tc_usercrdtm
    {
        public int ParkingLotID { get; set; }
        public DateTime Crdtm { get; set; }
        public int InOrOut { get; set; }
        public int ChargeRuleID { get; set; }
        public int ChannelID { get; set; }
        public string CarCode { get; set; }
    }

    /// <summary>
    /// 停车场 (ParentId 0 为地面)
    /// </summary>
    public class tc_parkinglotinfo
    {
        public int RecordId { get; set; }
        public int ParentId { get; set; }
        public string ParkingLotDesc { get; set; }
        public string ParkingLotName { get; set; }
    }

    /// <summary>
    /// 场中场费用查询明细
    /// </summary>
    public class tc_chargequerycost
    {
        public int RecordId { get; set; }
        public string CarCode { get; set; }
        public string Serial { get; set; }
        public DateTime QueryTime { get; set; }
        public DateTime InTime { get; set; }
        public string Content { get; set; }
    }

    /// <summary>
    /// 按区域的收费明细
    /// </summary>
    public class tc_chargerecordinfobyparkinglot
    {
        public int ID { get; set; }
        public string CarCode { get; set; }
        public int ChannelID { get; set; }
        public DateTime ChargeDate { get; set; }
        public string ChargeSource { get; set; }
        public int ChargeType { get; set; }
        /// <summary>
        /// A string here, unlike the int of the same name in tc_chargerecordinfo, so
        /// Convert.ChangeType reads a numeric column as its text.
        /// </summary>
        public string ChargeUserID { get; set; }
        public int DeviceId { get; set; }
        public string EmplyName { get; set; }
        public string Serial { get; set; }
        /// <summary>
        /// Kept as the column spells it, since Query matches by name.
        /// </summary>
        public DateTime? InTimeFiels { get; set; }
        public DateTime? InTime { get; set; }
        public int ChargeRuleID { get; set; }
        public DateTime? OutTime { get; set; }
        public int ParkingLotID { get; set; }
        public decimal? ChargeMoney { get; set; }
        public decimal? ReductionAmount { get; set; }
        public decimal? RealChargeAmount { get; set; }
        public string StopTime { get; set; }
    }

    /// <summary>
    /// 一位多车: 月租车离场后按临时车计费
    /// </summary>
    public class tc_longusertocasualuser
    {
        public DateTime LastUserOutTime { get; set; }
    }

    /// <summary>
    /// 节假日与周计划 (规则 ChargeRuleId 的计划)
    /// </summary>
    public class pb_holidayinfo
    {
        public int RecordId { get; set; }
        public int ChargeRuleId { get; set; }
        /// <summary>
        /// Only the first comma-separated ID is used. A row whose first ID is 0 or not a number, or
        /// whose EndDate is before StartDate, is dropped.
        /// </summary>
        public string HolidayChargeRuleIds { get; set; }
        /// <summary>
        /// Seven IDs, Monday first. A missing or unreadable ID becomes 0, which keeps the day's
        /// normal rule.
        /// </summary>
        public string WeekChargeRuleIds { get; set; }
        /// <summary>
        /// Only the date part is kept, as yyyy-MM-dd. The plan covers StartDate to EndDate
        /// inclusive, so the 1st to the 7th of a month is seven days; a span longer than a year
        /// stops after one year.
        /// </summary>
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
    }

    /// <summary>
    /// 字典
    /// </summary>
    public class pb_dictype
    {
        public string ItemTypeName { get; set; }
        public string ItemValue { get; set; }
        public string ItemName { get; set; }
    }

    /// <summary>
    /// 预缴记录
    /// </summary>
    public class tc_chargerecordinfo_pre
    {
        /// <summary>
        /// A long, as DbHelper.Insert returns the new auto-increment ID.
        /// </summary>
        public long RecordID { get; set; }
        public decimal PreMoney { get; set; }
        public int ChargeType { get; set; }
        public string ChargeSource { get; set; }
        public int DeviceID { get; set; }
        public int OperatorID { get; set; }
        public DateTime AddTime { get; set; }
    }

    /// <summary>
    /// 预缴找零记录
    /// </summary>
    public class tc_chargerecordinfo_change
    {
        public DateTime AddTime { get; set; }
        public string CarCode { get; set; }
        public decimal ChangeMoney { get; set; }
        public string GUID { get; set; }
        public DateTime InTime { get; set; }
        public string QRCode { get; set; }
        public string Serial { get; set; }
        public int Status { get; set; }
        public int BusinessId { get; set; }
    }

    /// <summary>
    /// 包天/周期封顶设置
    /// </summary>
    public class tc_onedaychargeruleset
    {
        public int CycleDuration { get; set; }
        /// <summary>
        /// "3" counts started blocks of CycleDuration hours against CycleMaxAmount: a 25-hour stay
        /// in 12-hour blocks with a maximum of 10 is 3 blocks, capped at 30. Any other value counts
        /// started days against the rule's maximum charge.
        /// </summary>
        public string ChargeCycle { get; set; }
        /// <summary>
        /// "1" caps each stay on its own. Any other value also takes away what was already paid in
        /// the car's recorded period, down to 0.
        /// </summary>
        public string ChargeType { get; set; }
        /// <summary>
        /// 0 or less means no cap.
        /// </summary>
        public decimal CycleMaxAmount { get; set; }
    }

    /// <summary>
    /// 包天/周期已收记录
    /// </summary>
    public class tc_onedaychargeinfo
    {
        public int ID { get; set; }
        public string CarCode { get; set; }
        public string Serial { get; set; }
        public int ChannelId { get; set; }
        /// <summary>
        /// Start of the recorded period. A new entry earns the deduction only from this time up to
        /// the period end PeriodEnd derives.
        /// </summary>
        public DateTime FistInTime { get; set; }
        /// <summary>
        /// Subtracted from the cap for an entry inside the period. Only the row with the lowest ID
        /// for the car is consulted.
        /// </summary>
        public decimal TotalChargeAmount { get; set; }
        public DateTime PayTime { get; set; }
        /// <summary>
        /// With ChargeCycle "1" the period ends StopDays midnights after FistInTime's date: an
        /// entry at 20:00 with 1 day ends at the next midnight. With "2" it ends StopDays whole
        /// days later, so the next 20:00.
        /// </summary>
        public int StopDays { get; set; }
        /// <summary>
        /// Used only when ChargeCycle is neither "1" nor "2": the period spans StopCycles times
        /// CycleDuration hours from FistInTime.
        /// </summary>
        public int StopCycles { get; set; }
        public DateTime CreateTime { get; set; }
    }

    /// <summary>
    /// 非现金缴费记录
    /// </summary>
    public class tc_notcashpayinfo
    {
        public int ID { get; set; }
        public string CarCode { get; set; }
        public DateTime InTm { get; set; }
        public string NotCashPayCode { get; set; }
        public decimal NotCashPayAmount { get; set; }
        public int PayType { get; set; }
        public int InRecordId { get; set; }
        public int OperatorId { get; set; }
        public DateTime AddTime { get; set; }
        public string Note { get; set; }
        public bool Flag { get; set; }
    }

    /// <summary>
    /// 系统报警
    /// </summary>
    public class tc_systemalarm
    {
        public int ChannleID { get; set; }
        public int AlarmType { get; set; }
        public string AlarmDesc { get; set; }
        public DateTime AlarmDate { get; set; }
    }

    /// <summary>
    /// 收费记录扩展
    /// </summary>
    public class tc_chargerecordinfo_ex
    {
        public int ChargeRecordId { get; set; }
        public string ChargeSourceNew { get; set; }
        public int ChargeTypeNew { get; set; }
        public string invoice_trade_no { get; set; }
        public string extend_info { get; set; }
        public string paytradeNo { get; set; }
    }

    /// <summary>
    /// 减免类型
    /// </summary>
    public class tc_Charge_JM
    {
        public int JMTypeId { get; set; }
        public int JMKind { get; set; }
    }

    /// <summary>
    /// 减免记录
    /// </summary>
    public class tc_Charge_JMRecord
    {
        public string Remark { get; set; }
        public string UserName { get; set; }
        public string Serial { get; set; }
        public string CarCode { get; set; }
        public DateTime InTime { get; set; }
        public int UserTypeId { get; set; }
        public int DeviceSysID { get; set; }
        public int DeviceId { get; set; }
        public int JMTypeId { get; set; }
        public decimal JMMoney { get; set; }
        /// <summary>
        /// A double here, while MallConsumerReliefModel.JMTime is a decimal, so copying one to the
        /// other needs a cast.
        /// </summary>
        public double JMTime { get; set; }
        public decimal JMDiscount { get; set; }
        public decimal JMMoneyLY { get; set; }
        public string JMNumber { get; set; }
        public string OperatorId { get; set; }
        public DateTime OperatorDate { get; set; }
    }

    /// <summary>
    /// web减免 (MerchantType 0 小时数, 1 时间段, 2 金额)
    /// </summary>
    public class tc_carcoderelief
    {
        public int RecordID { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public int MerchantType { get; set; }
        public decimal reliefMoney { get; set; }
        public double reliefHour { get; set; }
        public int operatorID { get; set; }
        public DateTime operationDate { get; set; }
    }

    /// <summary>
    /// web减免使用记录
    /// </summary>
    public class tc_carcodereliefrecords
    {
        /// <summary>
        /// Query matches columns to properties ignoring case, so these lower-case names read the
        /// table's columns whatever their case.
        /// </summary>
        public string carCode { get; set; }
        public int operatorID { get; set; }
        public int channelID { get; set; }
        public int chargeUserID { get; set; }
        public DateTime operationDate { get; set; }
        public DateTime InTime { get; set; }
        public int MerchantType { get; set; }
        public DateTime relifeDate { get; set; }
        public decimal reliefMoney { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime EndTime { get; set; }
        public double reliefHour { get; set; }
    }

    /// <summary>
    /// 停车券使用记录
    /// </summary>
    public class tc_discountcouponrecords
    {
        public string username { get; set; }
        public string serial { get; set; }
        public int deptid { get; set; }
        public string carcode { get; set; }
        public DateTime intime { get; set; }
        public int chargeruleid { get; set; }
        public int devicesysid { get; set; }
        public int discountroleid { get; set; }
        public string discountcode { get; set; }
        public decimal amounts { get; set; }
        public string createuserid { get; set; }
        public string createusername { get; set; }
        public DateTime createdate { get; set; }
        public string ReductionName { get; set; }
    }

    /// <summary>
    /// 部门
    /// </summary>
    public class pb_department
    {
        public string name { get; set; }
    }

    /// <summary>
    /// 操作员
    /// </summary>
    public class pb_operator
    {
        public int OperatorID { get; set; }
    }

    /// <summary>
    /// 一张减免券 (不是表)
    /// </summary>
    public class MallConsumerReliefModel
    {
        public bool isAllFree { get; set; }
        public decimal JMMoney { get; set; }
        public decimal JMMoneyLY { get; set; }
        public decimal JMDiscountRate { get; set; }
        public decimal JMTime { get; set; }
        public int CardTypeID { get; set; }
        public string JMNumber { get; set; }
        public string JMTypeName { get; set; }
        public int JMTypeID { get; set; }
        public int JMKind { get; set; }
        public int DeviceSysID { get; set; }
        public int JMOperatorID { get; set; }
        public int DeptID { get; set; }
        public int DiscountRoleID { get; set; }
        public string DiscountRoleName { get; set; }
    }

    /// <summary>
    /// 通道 (ChannelType 1 为出口)
    /// </summary>
    public class tc_channel
    {
        public int ChannelID { get; set; }
        public int ChargeRuleID { get; set; }
        public int ChannelType { get; set; }
        public int ParkingLotID { get; set; }
        public string Remark { get; set; }

        /// <summary>
        /// The Remark column read as JSON.
        /// </summary>
        public ChannelRemark RemarkJesonClass
        {
            // Each read parses Remark anew. A null or empty Remark gives a new ChannelRemark, and
            // text that is not JSON of this shape makes the getter throw. There is no setter and
            // the type is not a plain one, so DbHelper never sets it or writes it.
            get { return JsonConvert.DeserializeObject<ChannelRemark>(Remark ?? "") ?? new ChannelRemark(); }
        }
    }

    /// <summary>
    /// 通道备注 JSON
    /// </summary>
    public class ChannelRemark
    {
        /// <summary>
        /// Reads 0 when the remark is empty or does not contain this field.
        /// </summary>
        public int MainChannelId { get; set; }
    }
}
