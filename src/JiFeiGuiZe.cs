/*
 * Loads parking charge rules from the database and hands them to HolidayApiUtil, then works out
 * parking fees through that utility, and separately works out overtime fees for lease holders.
 * JiSCost keeps static state that every caller shares: the week and holiday rule buffers, the ID
 * given to a fallback free rule, and a flag that records whether initialisation has run. Money
 * starts Init itself if the flag is false. Before each fee call it asks GetHolidayIndex to push
 * any cached week or holiday buffer for the rule into HolidayApiUtil. The remaining classes hold
 * data only, and the enum chooses which HolidayApiUtil routine Money calls.
 */
using ACS_Parking.BLL;
using ACS_Parking.Model;
using ACS_Parking.Commons;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Util;
namespace PakingVideo_ParkingCharge
{
    public class JiSCost
    {
        /// <summary>
        /// Rule ID given to the fallback free rule in SetChargeRule, and used by Money whenever a
        /// custom rule's child rule ID is -1. It is static and only ever raised, so later calls to
        /// SetChargeRule keep the highest value seen.
        /// </summary>
        private static int FreeChargeRuleID = 0;
        /// <summary>
        /// Set only by Init and only when the config marks this process as client or server;
        /// otherwise it stays false and every Money call runs Init again.
        /// </summary>
        public static bool IsInit = false;
        /// <summary>
        /// Holiday rule buffers looked up by charge rule ID in GetHolidayIndex.
        /// SetHolidayChargeRule replaces the whole dictionary rather than merging into it.
        /// </summary>
        private static ConcurrentDictionary<int, byte[]> Dic_HolidayBufferData = new ConcurrentDictionary<int, byte[]>();
        /// <summary>
        /// Week rule buffers keyed by charge rule ID. Entries are added or overwritten but never
        /// removed, so rules deleted from the database stay cached until the process restarts.
        /// </summary>
        private static ConcurrentDictionary<int, byte[]> Dic_WeeksBufferData = new ConcurrentDictionary<int, byte[]>();

        /// <summary>
        /// 初始化收费规则
        /// </summary>
        public static void Init()
        {
            // Base rules go in first so FreeChargeRuleID is settled before any fee call. The
            // holiday and week buffers are only cached here and reach HolidayApiUtil later through
            // GetHolidayIndex.
            SetChargeRule();
            SetHolidayChargeRule();
            SetWeekChargeRule();
            // A failure inside any of the three loaders is logged and swallowed, so IsInit can
            // become true even when some rules did not load.
            if (ACS_Parking.Commons.ConfigInfo.IsClient || ACS_Parking.Commons.ConfigInfo.IsServer)
                IsInit = true;
        }
        /// <summary>
        /// 设置默认的计费规则
        /// </summary>
        public static void SetChargeRule() {
            try
            {
                ACS_Parking.BLL.tc_chargerule tc_chargerule = new ACS_Parking.BLL.tc_chargerule();
                // Only rules with UserType 1 are loaded. Sorting them by ID means FreeChargeRuleID
                // climbs in order as the loop runs.
                List<ACS_Parking.Model.tc_chargerule> chargerules = tc_chargerule.GetModelList("UserType='1'");
                List<ACS_Parking.Model.tc_chargerule> listReturn = new List<ACS_Parking.Model.tc_chargerule>();
                listReturn.AddRange(chargerules.OrderBy(b => b.ChargeRuleID));
                // The loop runs one step past the end on purpose: the last pass, where i equals
                // the count, registers the fallback free rule. With no rules loaded, that pass is
                // the only one and uses the current FreeChargeRuleID, which is 0 on a first call.
                for (int i = 0; i <= listReturn.Count; i++)
                {
                    if (i < chargerules.Count)
                    {
                        HolidayApiUtil.SetChargeRule(listReturn[i]);
                        // FreeChargeRuleID ends as the highest loaded ID plus one; with loaded IDs 1,
                        // 3 and 7 it becomes 8, and the fallback rule is registered as 8.
                        if (listReturn[i].ChargeRuleID >= FreeChargeRuleID)
                            FreeChargeRuleID = listReturn[i].ChargeRuleID + 1;
                    }
                    else
                    {
                        // The fallback rule is built in code with a fixed rule string and is
                        // registered under FreeChargeRuleID, so it takes the first ID above every
                        // loaded rule.
                        ACS_Parking.Model.tc_chargerule chargerule_new = new ACS_Parking.Model.tc_chargerule
                        {
                            ChargeRuleID = FreeChargeRuleID,
                            ChargeRuleName = "免费收费",
                            UserType = 1,
                            ChargeNo = 10007,
                            AllFilesName = "Type,TingChetime1,OnedayMoney,ShiDuanMessage,ZuShiShouFei,RemitParkTime|0&15&0&1,0,00:00,23:59,0,1,0,0&0&0&0",
                            PageName = "时间收费"
                        };
                        HolidayApiUtil.SetChargeRule(chargerule_new);
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception part way through leaves the rules already passed registered and
                // skips the fallback rule.
                Util.LogFile.WriteErrorLogMessage("设置临时收费规则失败！" + ex);
            }
        }
        public static void SetHolidayChargeRule()
        {
            try
            {
                ACS_Parking.BLL.pb_holidayinfo holidayinfo = new ACS_Parking.BLL.pb_holidayinfo();
                // Only holiday rows with a non-empty HolidayChargeRuleIds are read. When none come
                // back, the previously cached dictionary is kept.
                List<ACS_Parking.Model.pb_holidayinfo> result = holidayinfo.GetModelList("HolidayChargeRuleIds<>''");
                if (result != null && result.Count > 0)
                {
                    Dic_HolidayBufferData = HolidayApiUtil.GetHolidayChargeRuleData(result);
                }
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("设置节假日收费规则失败！" + ex);
            }
        }

        public static void SetWeekChargeRule()
        {
            try
            {
                ACS_Parking.BLL.pb_holidayinfo holidayinfo = new ACS_Parking.BLL.pb_holidayinfo();
                // Each row with a non-empty WeekChargeRuleIds becomes one week buffer under its
                // ChargeRuleId. If two rows share an ID, the later row wins.
                List<ACS_Parking.Model.pb_holidayinfo> result = holidayinfo.GetModelList("WeekChargeRuleIds<>''");
                if (result != null && result.Count > 0)
                {
                    foreach (var item in result)
                    {
                        // If an ID fails to convert, the exception ends the loop, so the remaining
                        // rows are not cached, and the error is logged below.
                        Dic_WeeksBufferData[Convert.ToInt32(item.ChargeRuleId)] = HolidayApiUtil.GetWeekChargeRuleData(item);
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("设置周计划收费规则失败！" + ex);
            }
        }

        /// <summary>
        /// 计算某泊位某进场时间戳到某离场时间戳的费用
        /// </summary>
        /// <param name="enter">进场时间</param>
        /// <param name="leave">离场时间</param>
        /// <param name="model_chargerule">要使用的收费规则</param>
        /// <param name="jmStopTimeMinutes"></param>
        /// <param name="start">起始时间段，可以为空</param>
        /// <param name="end">截止时间段，可以为空;如有vip属性这个时间可以用于gz规则</param>
        /// <returns></returns>
        public static Decimal Money(DateTime enter, DateTime leave, ACS_Parking.Model.tc_chargerule model_chargerule,
            double jmStopTimeMinutes = 0, DateTime? start = null, DateTime? end = null, HolidayApiUtilReturn holidayApiUtilReturn = HolidayApiUtilReturn.Money)
        {
            // Lazy initialisation, so Money also works when Init was never called. See IsInit for
            // the case where Init runs on every call.
            if (!IsInit)
            {
                Init();
            }
            decimal money = 0;
            try
            {

                // HolidayApiUtil takes only a 0/1 flag, so any positive number of reduced minutes
                // becomes 1 and the minute count itself is not passed on.
                int jmstop = jmStopTimeMinutes > 0 ? 1 : 0;
                int rule_wid = 0, rule_hid = 0;
                int rule_whallid = 0, rule_hhallid = 0;
                int chargemode = 0; int childruleid = 0;
                // IDs above 1000 are treated as custom rules. Their week and holiday flags go into
                // the "hall" pair of arguments, while plain rules use rule_wid and rule_hid.
                if (model_chargerule.ChargeRuleID > 1000)
                {//自定义规则过来的
                    if (model_chargerule != null)
                    {
                        if (model_chargerule.AllFilesName.Contains("TempChargeId"))
                        {
                            // Charge mode is the third comma field after the first '|' in the rule
                            // string; a tail of "x,y,5" gives mode 5. Without TempChargeId in the
                            // string, the mode stays 0.
                            chargemode = int.Parse(model_chargerule.AllFilesName.Split('|')[1].Split(',')[2]);
                        }
                        childruleid = model_chargerule.ChildRuleID;
                    }
                    GetHolidayIndex(TableDataCache.AllHolidayinfoList, model_chargerule.ChargeRuleID, ref rule_whallid, ref rule_hhallid);
                }
                else
                {
                    // Plain rules ignore any start and end window the caller passed. The rule ID
                    // itself is sent as the charge mode.
                    start = null;
                    end = null;
                    chargemode = model_chargerule.ChargeRuleID;
                    GetHolidayIndex(TableDataCache.AllHolidayinfoList, chargemode, ref rule_wid, ref rule_hid);
                }
                // The return-mode argument picks the routine: Money, Rests, or Stepa for any other
                // value. All three receive the same arguments, with child rule -1 replaced by the
                // fallback free rule's ID.
                if (holidayApiUtilReturn == HolidayApiUtilReturn.Money)
                    money = HolidayApiUtil.Money(enter, leave, chargemode, jmstop, start, end, childruleid == -1 ? FreeChargeRuleID : childruleid, rule_wid, rule_hid, rule_whallid, rule_hhallid);
                else if (holidayApiUtilReturn == HolidayApiUtilReturn.Rests)
                    money = HolidayApiUtil.Rests(enter, leave, chargemode, jmstop, start, end, childruleid == -1 ? FreeChargeRuleID : childruleid, rule_wid, rule_hid, rule_whallid, rule_hhallid);
                else
                    money = HolidayApiUtil.Stepa(enter, leave, chargemode, jmstop, start, end, childruleid == -1 ? FreeChargeRuleID : childruleid, rule_wid, rule_hid, rule_whallid, rule_hhallid);
            }
            catch (Exception ex)
            {
                // Any failure, including bad parsing of the rule string, is logged and Money
                // returns 0.
                Util.LogFile.WriteErrorLogMessage("动态库算费失败！" + ex);
            }

            return money;
        }
        /// <summary>
        /// Each flag is set to 1 only when a buffer exists for the rule and is left unchanged
        /// otherwise, so callers must pass variables that start at 0. Because the buffer is pushed
        /// into HolidayApiUtil here, this call must come just before the fee calculation.
        /// </summary>
        public static void GetHolidayIndex(List<ACS_Parking.Model.pb_holidayinfo> lst_holidayinfo, int ruleId, ref int rule_wid, ref int rule_hid)
        {
            byte[] week;
            if (Dic_WeeksBufferData.TryGetValue(ruleId, out week))
            {
                HolidayApiUtil.SetWeekChargeRuleData(week);
                rule_wid = 1;
            }
            byte[] holiday;
            if (Dic_HolidayBufferData.TryGetValue(ruleId, out holiday))
            {
                HolidayApiUtil.SetHolidayChargeRuleData(holiday);
                rule_hid = 1;
            }
        }
        /// <summary>
        /// 计算租户缴费有效停车时长的费用
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <param name="startTime"></param>
        /// <param name="endTime"></param>
        /// <param name="startOfDay"></param>
        /// <param name="endOfDay"></param>
        /// <param name="weekend"></param>
        /// <param name="priceOvT"></param>
        /// <returns></returns>
        public static decimal GetRentPayUserAmount(DateTime enter, DateTime leave, DateTime startTime, DateTime endTime, string startOfDay, string endOfDay, int weekend, decimal priceOvT)
        {
            try
            {
                /*
                 *start_time 租约开始时间 默认 2020-01-01 00:00:00
                 *end_time 租约结束时间 默认 2145-01-01 00:00:00
                 *start_of_day 计费起始时间 例如 08:00：00
                 *end_of_day 计费结束时间 例如 00:00：00
                 *weekend 是否计算周末 0：否 1：是
                 *price_ovt 超出有效时间单价
                 */

                #region 计算不需要续费的时长-免费时长
                try
                {
                    ACS_Parking.BLL.tc_chargerule _tc_chargerule = new ACS_Parking.BLL.tc_chargerule();
                    // First checks the temporary charge rule for a free period. If the whole stay
                    // fits inside it, the tenant pays nothing.
                    var tempmodel = _tc_chargerule.GetTempChargeModel();
                    if (tempmodel != null)
                    {
                        string timepart = tempmodel.AllFilesName.Split('&')[6]; //0 按时间免费，1 免费次数
                        string freeTimeText = tempmodel.AllFilesName.Split('&')[1]; //免费时间
                        // The second '&' field of the rule string is the free time in minutes,
                        // plus a one-minute margin. With 15 free minutes, a 16-minute stay is free
                        // and a 16.5-minute stay goes on to be charged.
                        if ((leave - enter).TotalMinutes <= (Convert.ToDouble(freeTimeText) + 1.0))
                        {
                            //有免费时长，免费时间，入场出场在免费时间内不收费
                            return 0;
                        }
                    }
                }
                catch
                {
                }
                //需要续费的时长
                #endregion

                DateTime start_of_day = DateTime.Parse(startOfDay);
                // Both strings are parsed onto today's date. Only their time-of-day parts are used
                // later, when they are joined to each billing day.
                DateTime end_of_day = DateTime.Parse(endOfDay);
                // A whole-minute end time such as 18:00 is stretched to 18:00:59, so the final
                // minute of the window counts as covered.
                if (end_of_day.Second == 0)
                {
                    end_of_day = end_of_day.AddSeconds(59);
                }
                // The stay and the lease period are wrapped as TimeSlot objects and intersected.
                // The ID values set here are what the filter below uses to pick out the daily
                // windows (ID 3).
                TimeSlot carTime = new TimeSlot(enter, leave, 1, 10);
                TimeSlot vipTime = new TimeSlot(startTime, endTime, 2, 9);
                List<TimeSlot> enter_leave_list = carTime.GetListFrom(vipTime);//取交集
                List<TimeSlot> polling_list = new List<TimeSlot>();
                // Daily windows start at the lease start when the car came in before the lease.
                // Otherwise they start at midnight on the day of entry. One window is built per
                // day up to the leave time.
                if (enter < startTime)
                {
                    for (DateTime i = startTime; i <= leave; i = i.AddDays(1))
                    {
                        // When weekend is 0, Saturdays and Sundays get no window, so time parked
                        // on those days is charged in full.
                        if (weekend == 1 || (weekend == 0 && i.DayOfWeek != System.DayOfWeek.Saturday && i.DayOfWeek != System.DayOfWeek.Sunday))
                        {
                            // The day's window is built by joining that day's date text with the
                            // start and end time-of-day text, and then parsing the result back
                            // into a DateTime.
                            TimeSlot ts = new TimeSlot(DateTime.Parse($"{i.ToString("yyyy-MM-dd ")}{start_of_day.ToString("HH:mm:ss")}"), DateTime.Parse($"{i.ToString("yyyy-MM-dd ")}{end_of_day.ToString("HH:mm:ss")}"), 3, 8);
                            polling_list.Add(ts);
                        }
                    }
                }
                else
                {
                    for (DateTime i = new DateTime(enter.Year, enter.Month, enter.Day, 0, 0, 0); i <= leave; i = i.AddDays(1))
                    {
                        if (weekend == 1 || (weekend == 0 && i.DayOfWeek != System.DayOfWeek.Saturday && i.DayOfWeek != System.DayOfWeek.Sunday))
                        {
                            TimeSlot ts = new TimeSlot(DateTime.Parse($"{i.ToString("yyyy-MM-dd ")}{start_of_day.ToString("HH:mm:ss")}"), DateTime.Parse($"{i.ToString("yyyy-MM-dd ")}{end_of_day.ToString("HH:mm:ss")}"), 3, 8);
                            polling_list.Add(ts);
                        }
                    }
                }
                // After combining the covered part of the stay with the daily windows, only the ID
                // 3 pieces are summed. That sum is the covered time, which is taken off the
                // charge.
                List<TimeSlot> minus = TimeSlot.ListToList(enter_leave_list, polling_list);
                double SecondTotal = 0;
                if (minus != null && minus.Count > 0)
                {
                    for (int i = 0; i < minus.Count; i++)
                    {
                        if (minus[i].ID == 3)
                            SecondTotal += minus[i].GetSeconds();
                    }
                }
                // Uncovered time is rounded up to whole hours. A 5-hour stay with 3 covered hours
                // gives 2 hours; with 2 h 54 min covered, 2.1 hours remain and round up to 3.
                decimal total = Math.Ceiling((decimal)(((leave - enter).TotalSeconds - SecondTotal) / 60.0 / 60.0));
                // If the covered seconds exceed the stay, the result would be negative; it is
                // clamped to 0 so the fee is never negative.
                if (total < 0) total = 0;
                return total * priceOvT;
            }
            catch
            {
                // Any parse or calculation failure returns a fee of 0 rather than throwing.
                return 0;
            }
        }
        /// <summary>
        /// 解析区域规则，返回区域ID到收费规则ID的对应关系
        /// </summary>
        /// <param name="arearules"></param>
        /// <returns></returns>
        private static Dictionary<int, int> AreaRules(string arearules)
        {
            // Turns a string such as "3&12;5&14;" into the map {3:12, 5:14}. Empty pieces, such as
            // one after a trailing ';', are skipped.
            Dictionary<int, int> areaid_2_chargeid = new Dictionary<int, int>();
            try
            {
                /* "areaid&单一收费id;
                 *  areaid&单一收费id;
                 *  areaid&单一收费id;
                 *   ...............  "
                 * */
                var arearule = arearules.Split(';');
                foreach (var item in arearule)
                {
                    if (!string.IsNullOrEmpty(item))
                    {
                        var areaobject = item.Split('&');
                        string areaid = areaobject[0];
                        string chargeid = areaobject[1];
                        // A repeated area ID keeps the last charge ID given. If a piece fails to
                        // parse, parsing stops there, but pairs already read stay in the returned
                        // map.
                        areaid_2_chargeid[Convert.ToInt32(areaid)] = Convert.ToInt32(chargeid);
                    }
                }
            }
            catch
            {
            }
            return areaid_2_chargeid;
        }
    }
    /// <summary>
    /// 功能说明：收费实体扩展类
    /// </summary>
    public class ChargeClassModelEx
    {
        /// <summary>
        /// 上次出场在该设备的时间
        /// </summary>
        public DateTime LastOutTime = default(DateTime);
        /// <summary>
        /// 出场时间
        /// </summary>
        public string OutTime;
        /// <summary>
        /// 是否是内部核算(内部核算不会开单) true是核算  false实时结算
        /// </summary>
        public bool IsInner = false;
        /// <summary>
        /// 1 后台模拟  2  无牌车  3 微信支付 4支付宝   5现金支付
        /// </summary>
        public string ChargeSource = "0";
        /// <summary>
        /// 出场设备ID
        /// </summary>
        public int DeviceId = 0;
        /// <summary>
        /// 支付流水号
        /// </summary>
        public int PayRecordId = 0;
        /// <summary>
        /// 是否上传,上传会耗资源 这里记录上传的金额返回给现场管理
        /// </summary>
        public bool isUpLoad = false;
        /// <summary>
        /// 扫码枪对外开放出来的收费类型
        /// </summary>
        public int ChargeTypeNew = -1;
        /// <summary>
        /// 扫码枪对外开放出来的收费来源
        /// </summary>
        public string ChargeSourceNew = "-1";
        /// <summary>
        /// 自有对接云赋发票标志
        /// </summary>
        public int InvoiceType = 2;
        /// <summary>
        /// 开发票标志
        /// </summary>
        public int InvoiceStatus = 1;
        /// <summary>
        /// 小订单开总订单
        /// </summary>
        public int BusinessId = 0;
        /// <summary>
        /// 是否存在小订单
        /// </summary>
        public bool isExistsRecord = false;
        #region 开票信息
        /// <summary>
        /// Backing fields for the invoice and payment properties below, which store and return
        /// values with no checks.
        /// </summary>
        private string _invoice_trade_no;
        private string _extend_info;
        private string _paytradeNo;
        /// <summary>
        /// 开票交易流水
        /// </summary>
        public string invoice_trade_no { get => _invoice_trade_no; set => _invoice_trade_no = value; }
        /// <summary>
        /// 扩展信息
        /// </summary>
        public string extend_info { get => _extend_info; set => _extend_info = value; }
        /// <summary>
        /// 支付 交易单号
        /// </summary>
        public string paytradeNo { get => _paytradeNo; set => _paytradeNo = value; }
        #endregion
        #region ETC
        /// <summary>
        /// etc停车场通道出场触发订单号
        /// </summary>
        public string etcExitOrderNo = "";
        /// <summary>
        /// etc停车场根据其订单ID判断收费来源
        /// </summary>
        public bool IsNeedReInvoice = true;
        #endregion
    }
    /// <summary>
    /// 功能说明：ACS收费实体扩展类
    /// </summary>
    public class ChargeRuleModel
    {
        /// <summary>
        /// 序号
        /// </summary>
        private int serialNumber;
        /// <summary>
        /// 收费规则ID
        /// </summary>
        private int chargeRuleNo;
        /// <summary>
        /// 收费类型
        /// </summary>
        private int chargeType;
        /// <summary>
        /// 免费时长
        /// </summary>
        private int freeTime;
        /// <summary>
        /// 是否减免免费时长
        /// </summary>
        private bool isFreeTimeCharge;
        /// <summary>
        /// 当天最大收费金额
        /// </summary>
        private decimal allDayMostAmount;
        /// <summary>
        /// 是否满计
        /// </summary>
        private bool isFullCharge;
        /// <summary>
        /// 序号
        /// </summary>
        public int SerialNumber
        {
            // Plain accessor with no range check; any int is stored as given.
            get
            {
                return serialNumber;
            }

            set
            {
                serialNumber = value;
            }
        }
        /// <summary>
        /// 收费规则ID
        /// </summary>
        public int ChargeRuleNo
        {
            get
            {
                return chargeRuleNo;
            }

            set
            {
                chargeRuleNo = value;
            }
        }
        /// <summary>
        /// 收费类型
        /// </summary>
        public int ChargeType
        {
            get
            {
                return chargeType;
            }

            set
            {
                chargeType = value;
            }
        }
        /// <summary>
        /// 免费时长
        /// </summary>
        public int FreeTime
        {
            // The free time is stored as given. Nothing in this class applies it to a fee.
            get
            {
                return freeTime;
            }

            set
            {
                freeTime = value;
            }
        }
        /// <summary>
        /// 是否减免免费时长
        /// </summary>
        public bool IsFreeTimeCharge
        {
            get
            {
                return isFreeTimeCharge;
            }

            set
            {
                isFreeTimeCharge = value;
            }
        }
        /// <summary>
        /// 当天最大收费金额
        /// </summary>
        public decimal AllDayMostAmount
        {
            // The daily maximum is a plain decimal with no check against negative values.
            get
            {
                return allDayMostAmount;
            }

            set
            {
                allDayMostAmount = value;
            }
        }
        /// <summary>
        /// 是否满计
        /// </summary>
        public bool IsFullCharge
        {
            get
            {
                return isFullCharge;
            }

            set
            {
                isFullCharge = value;
            }
        }
    }
    /// <summary>
    /// 功能说明：收费实体扩展类
    /// </summary>
    public class RuleInfo
    {
        /// <summary>
        /// 行号
        /// </summary>
        private int rowIndex;
        /// <summary>
        /// 起始时段
        /// </summary>
        private string startTime;
        /// <summary>
        /// 结束时段
        /// </summary>
        private string endTime;
        /// <summary>
        /// 收费时长
        /// </summary>
        private decimal unitTime;
        /// <summary>
        /// 收费单价
        /// </summary>
        private decimal unitAmount;
        /// <summary>
        /// 封顶金额
        /// </summary>
        private decimal mostAmount;

        /// <summary>
        /// 行号
        /// </summary>
        public int RowIndex
        {
            // RuleInfo only holds values. The time-of-day bounds are strings that are never parsed
            // here.
            get
            {
                return rowIndex;
            }

            set
            {
                rowIndex = value;
            }
        }
        /// <summary>
        /// 起始时段
        /// </summary>
        public string StartTime
        {
            get
            {
                return startTime;
            }

            set
            {
                startTime = value;
            }
        }
        /// <summary>
        /// 结束时段
        /// </summary>
        public string EndTime
        {
            get
            {
                return endTime;
            }

            set
            {
                endTime = value;
            }
        }
        /// <summary>
        /// 收费时长
        /// </summary>
        public decimal UnitTime
        {
            // Unit time and unit amount are stored separately; this class never pairs them into a
            // rate.
            get
            {
                return unitTime;
            }

            set
            {
                unitTime = value;
            }
        }
        /// <summary>
        /// 收费单价
        /// </summary>
        public decimal UnitAmount
        {
            get
            {
                return unitAmount;
            }

            set
            {
                unitAmount = value;
            }
        }
        /// <summary>
        /// 封顶金额
        /// </summary>
        public decimal MostAmount
        {
            get
            {
                return mostAmount;
            }

            set
            {
                mostAmount = value;
            }
        }
    }
    /// <summary>
    /// 专用收费规则
    /// </summary>
    public class AnqiRuleInfo
    {
        /// <summary>
        /// 每日收费金额,单位元
        /// </summary>
        public string MeiqiMoney { get => meiqiMoney; set => meiqiMoney = value; }
        /// <summary>
        /// 有效天数
        /// </summary>
        public string YouXiaoDays { get => youXiaoDays; set => youXiaoDays = value; }
        /// <summary>
        /// 临时规则ID
        /// </summary>
        public string TempChargeId { get => tempChargeId; set => tempChargeId = value; }
        /// <summary>
        /// 收费模式
        /// </summary>
        public decimal ChargeRuleType { get => chargeRuleType; set => chargeRuleType = value; }
        /// <summary>
        /// 收费辅助模式
        /// </summary>
        public decimal AuxiliaryChargeType { get => auxiliaryChargeType; set => auxiliaryChargeType = value; }
        /// <summary>
        /// Backing fields for the AnqiRuleInfo properties above. Money and day counts are held as
        /// unparsed strings, while the two modes are held as decimals.
        /// </summary>
        private string meiqiMoney;
        private string youXiaoDays;
        private string tempChargeId;
        private decimal chargeRuleType;
        private decimal auxiliaryChargeType;
    }

    /// <summary>
    /// 计费规则返回值
    /// </summary>
    public enum HolidayApiUtilReturn
    {
        /// <summary>
        /// Default value. Money then calls HolidayApiUtil.Money, and Money's optional argument uses
        /// this value.
        /// </summary>
        Money,
        /// <summary>
        /// 停车免费时间
        /// </summary>
        Rests,
        /// <summary>
        /// Money calls HolidayApiUtil.Stepa for this value and for any other value that is not
        /// Money or Rests.
        /// </summary>
        Stepa
    }

}
