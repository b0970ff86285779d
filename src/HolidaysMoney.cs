/*
 * Works out the parking fee still owed when a vehicle leaves, starting from its entry record and
 * an exit time. GetReceivableAmount is the main path. It returns 0 early when a recent mobile
 * payment covers the exit. Otherwise Get_ReceivableHolidayAmount prices the stay through
 * AbstractCharge, takes off optional web relief, and then subtracts what earlier payment and
 * prepaid records cover, which Get_ReceivedCharegeByCarCode totals from the database. Other
 * members report a rule's free-time settings, the time left before leaving, the next billing step,
 * and how a list of mall relief coupons is applied to a charge. WebReliefInfo is replaced on every
 * relief calculation, so it reflects only the latest one made by this instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ACS_Parking.Model;
using ACS_Parking.Commons;
using Util;


namespace PakingVideo_ParkingCharge
{
    public class HolidaysMoney
    {
        /// <summary>
        /// Set by Get_ReceivableHolidayAmount whenever ConfigInfo.IsWebRelief is on. It is first
        /// set for the span up to the last payment and then for the whole stay, so after a normal
        /// calculation it holds the whole-stay relief. After the early free-exit return it still
        /// holds the relief for the span up to the last payment.
        /// </summary>
        private WebRelief webReliefInfo;

        /// <summary>
        ///  属性
        /// </summary>
        public WebRelief WebReliefInfo
        {
            get { return this.webReliefInfo; }
            set { this.webReliefInfo = value; }
        }


        public ACS_Parking.BLL.tc_chargerecordinfo bll_chargerecordinfo = new ACS_Parking.BLL.tc_chargerecordinfo();
        public ACS_Parking.BLL.tc_chargerecordinfo_pre blltc_chargerecordinfo_pre = new ACS_Parking.BLL.tc_chargerecordinfo_pre();
        public ACS_Parking.BLL.tc_chargerecordinfo_change blltc_chargerecordinfo_change = new ACS_Parking.BLL.tc_chargerecordinfo_change();
        private ACS_Parking.BLL.tc_chargerule bll_chargerule = new ACS_Parking.BLL.tc_chargerule();
        private ACS_Parking.BLL.tc_onedayuserinfo bll_onedayuserinfo = new ACS_Parking.BLL.tc_onedayuserinfo();
        private ACS_Parking.BLL.tc_userinfo bll_user = new ACS_Parking.BLL.tc_userinfo();
        private ACS_Parking.BLL.view_deptuser bll_viewdeptuser = new ACS_Parking.BLL.view_deptuser();
        private ACS_Parking.BLL.tc_onedaychargeruleset bll_odcr = new ACS_Parking.BLL.tc_onedaychargeruleset();
        private ACS_Parking.BLL.tc_onedaychargeinfo bll_onedaycharge = new ACS_Parking.BLL.tc_onedaychargeinfo();

        /// <summary>
        /// 根据进场记录，出场时间计算收费金额(不需要out参数时调用，如需获取总金额请调用带out参数的方法)
        /// </summary>
        /// <param name="model_UserCrdtmIn">进场记录</param>
        /// <param name="outTime">出场时间</param>
        /// <returns></returns>
        public decimal GetReceivableAmount(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, DateTime outTime, double jmStopTimeMinutes = 0)
        {
            // Convenience overload: it declares throwaway locals for every out value of the full
            // overload and returns only the amount due, passing jmStopTimeMinutes on unchanged.
            decimal receivableAmount = 0m;
            decimal totalAmount = 0;
            decimal receivedAmount = 0;
            decimal reductionCost = 0;
            decimal noChargePrice = 0;
            int chargeNo = -1;
            string outAlertMessage = "";
            List<DateTime> ListChargeTime = new List<DateTime>();
            decimal webJMAmount = 0;
            decimal currentReceivedAmount = 0;
            decimal currentUsedReceivedAmount = 0;
            receivableAmount = this.GetReceivableAmount(model_UserCrdtmIn, outTime, out totalAmount, out receivedAmount, out reductionCost, out noChargePrice, out chargeNo, out outAlertMessage,out ListChargeTime, out webJMAmount, out currentReceivedAmount, out currentUsedReceivedAmount, jmStopTimeMinutes);

            return receivableAmount;
        }
        /// <summary>
        /// 根据进场记录，出场时间计算收费金额(总的算费方法，所有算费都走这里，带out参数)
        /// </summary>
        /// <param name="model_UserCrdtmIn"></param>
        /// <param name="outTime"></param>
        /// <param name="TotalAmount">总的应收金额</param>
        /// <param name="ReceivedAmount">已收费用</param>
        /// <param name="ReductionCost">减免费用</param>
        /// <param name="NotCharge">未交清费用</param>
        /// <param name="outAlertType">用户收费状态，有免费时间</param>
        /// <param name="outAlertMessage"></param>
        /// <returns></returns>
        public decimal GetReceivableAmount(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, DateTime outTime, out decimal TotalAmount, out decimal ReceivedAmount, out decimal ReductionCost, out decimal NotCharge, out int outAlertType, out string outAlertMessage, out List<DateTime> ListChargeTime, out decimal webJMAmount,out decimal currentReceivedAmount,out decimal currentUsedReceivedAmount, double jmStopTimeMinutes = 0)
        {
            // Every out value gets a defined start here (zeros, empty text, an empty list, alert
            // type -1). Callers receive exactly these when the special-rule check below returns 0
            // before anything else is read.
            decimal receivableAmount = 0;
            NotCharge = 0;
            ReceivedAmount = 0;
            TotalAmount =0;
            bool searchFlag = false;
            outAlertType = -1;
            outAlertMessage = "";
            ListChargeTime = new List<DateTime>();
            webJMAmount = 0;
            currentReceivedAmount = 0;
            currentUsedReceivedAmount = 0;
            ReductionCost = 0;

            List<tc_chargerecordinfo> listchargerecord;

            try
            {
                LogFile.WriteLogMessage(model_UserCrdtmIn.CarCode + "开始计费,进场时间：" + model_UserCrdtmIn.Crdtm + ",出场时间："+ outTime);

                //查询手机app缴费
                if (ConfigInfo.IsUpLoadMobilceService)
                {
                    LogFile.WriteLogMessage(model_UserCrdtmIn.CarCode + "计费，查询手机是否收费开始");

                    // Finds payment records for this plate, this entry time and this lot with
                    // charge type '4' whose ChargeDate is no older than 30 days before the machine
                    // clock. Single quotes in the plate are doubled because the plate is placed
                    // inside a quoted literal in the filter text.
                    listchargerecord = bll_chargerecordinfo.GetModelList("CarCode='" + (model_UserCrdtmIn.CarCode ?? "").Replace("'", "''") + "' and InTime='" + model_UserCrdtmIn.Crdtm + "' and ParkingLotID='" + model_UserCrdtmIn.ParkingLotID + "'" + " and ChargeType='4' and  '" + DateTime.Now.AddDays(-30) + "' <= ChargeDate       order by ChargeDate desc");

                    LogFile.WriteLogMessage(model_UserCrdtmIn.CarCode + "计费，查询手机是否收费结束");

                    if (listchargerecord != null && listchargerecord.Count > 0)//表示已缴费，且是手机缴费
                    {
                        // Sorted again in memory by ChargeDate, so element 0 is the newest payment
                        // whatever order the data layer returns.
                        listchargerecord = listchargerecord.OrderByDescending(b => b.ChargeDate).ToList();

                        // The newest mobile payment carries LastOutTime, the deadline it covers;
                        // leaving at or before that moment means nothing more is owed. Example:
                        // with LastOutTime 10:15, an exit at 10:10 returns 0, while an exit at
                        // 10:16 falls through to the regular calculation.
                        if (listchargerecord[0].LastOutTime != null && outTime <= listchargerecord[0].LastOutTime) //在缴费时间的 15分钟内出场，执行 已缴费的情况
                        {
                            // Received totals are still loaded so the out values report what was
                            // paid, even though the amount due is fixed at zero. This call
                            // overwrites outAlertType and outAlertMessage, which is why both are
                            // set again right after it.
                            ReceivedAmount = Get_ReceivedCharegeByCarCode(model_UserCrdtmIn.Serial,model_UserCrdtmIn.CarCode, model_UserCrdtmIn.ParkingLotID, model_UserCrdtmIn.Crdtm, out ReductionCost, out NotCharge, out ListChargeTime, out outAlertType, out outAlertMessage,out currentReceivedAmount,model_UserCrdtmIn.CarCode2);

                            receivableAmount = 0;

                            searchFlag = true;

                            outAlertType = 4;

                            // Net value of that single payment: ChargeMoney minus ChargeAmount
                            // minus the record's ReductionAmount. Example: 20 - 5 - 3 gives 12,
                            // shown in the message rounded to 2 places.
                            decimal chargeMoney = Convert.ToDecimal(listchargerecord[0].ChargeMoney) - Convert.ToDecimal(listchargerecord[0].ChargeAmount) - listchargerecord[0].ReductionAmount;

                            outAlertMessage = "手机App缴费："+ Math.Round(chargeMoney, 2) + "元";
                        }
                    }
                }

                // searchFlag is still false when the mobile check is off, when no record is found,
                // or when the exit is past LastOutTime; in each of these cases the regular
                // calculation runs.
                if (!searchFlag)
                {
                    //用户规则
                    int UserruleNo = 0;
                    // The rule comes from the in-memory TableDataCache list, not the database. If
                    // nothing matches, model_userrule is null, UserruleNo stays 0 and the null
                    // rule is handed on to the calculator.
                    tc_chargerule model_userrule = TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == model_UserCrdtmIn.ChargeRuleID);

                    if (model_userrule != null)
                    {
                        UserruleNo = model_userrule.ChargeNo;
                    }

                    // Rule IDs above 1000 combined with ChargeNo 10005 owe nothing. The method
                    // returns 0 before any received amounts are read, so every out value keeps its
                    // initial value. GetTotalAmount applies the same test.
                    if (model_UserCrdtmIn.ChargeRuleID > 1000)
                    {
                        if (UserruleNo == 10005)
                        {
                            return 0;
                        }
                    }

                    //计算应收
                    receivableAmount = Get_ReceivableHolidayAmount(model_UserCrdtmIn, model_UserCrdtmIn.Crdtm, outTime, model_userrule, ref TotalAmount, ref ReceivedAmount, ref ReductionCost, ref NotCharge, ref outAlertType, ref outAlertMessage, ref ListChargeTime, ref  webJMAmount, ref currentReceivedAmount, ref currentUsedReceivedAmount, jmStopTimeMinutes);
                }

                LogFile.WriteLogMessage(model_UserCrdtmIn.CarCode + "计费完成,费用：" + receivableAmount + "元");
            }
            catch (Exception ex)
            {
                // Errors are logged and passed on, so a failed calculation is not taken for a
                // free stay.
                LogFile.WriteErrorLogMessage(@"根据进场记录，出场时间计算收费金额(对外总的算费方法，所有设备算费都走这里，带out参数)," +ex.Message);
                throw;
            }
            return receivableAmount;
        }
       
        /// <summary>
        /// 用于有减免券时的应收费用计算，其它计算方法与GetReceivableAmount一致
        /// 根据进场记录，出场时间计算收费金额（是否有手机预付）
        /// </summary>
        /// <param name="model_UserCrdtmIn"></param>
        /// <param name="outTime"></param>
        /// <param name="JMMony">减免优惠券金额</param>
        /// <param name="DiscountTimes">出场限制次数可用次数</param>
        /// <param name="OutNo">出场限制次数可用全场次数</param>
        /// <param name="JMTime">已减免时间（单位小时）</param>
        /// <param name="ReMainJMTime">剩余减免时间（单位小时）</param>
        /// <param name="FreeOutTime">超时免费时间</param>
        /// <returns></returns>
        public decimal GetReceivableAmountByPM15(tc_usercrdtm_in model_UserCrdtmIn, DateTime outTime, out decimal JMMony, out decimal DiscountTimes, out int OutNo, out decimal JMTime, out decimal ReMainJMTime, out decimal FreeOutTime,out List<DateTime> ListChargeTime, out decimal ReceivedAmount, out decimal ReductionCost, out decimal currentReceivedAmount,out decimal currentUsedReceivedAmount, double jmStopTimeMinutes = 0)
        {
            // Only ListChargeTime, ReceivedAmount, ReductionCost, currentReceivedAmount and
            // currentUsedReceivedAmount come from the calculation. JMMony, DiscountTimes, OutNo,
            // JMTime and ReMainJMTime are returned as 0, and FreeOutTime is returned as
            // ConfigInfo.LeaveTime.
            decimal receivableAmount = 0;
            decimal totalAmount = 0;
            ReceivedAmount = 0;
            ReductionCost = 0;
            decimal notChargePrice = 0;
            JMMony = 0;
            DiscountTimes = 0;
            OutNo = 0;
            JMTime = 0;
            ReMainJMTime = 0;
            FreeOutTime = ConfigInfo.LeaveTime;
            int chargeNo = -1;
            string outAlertMessage = "";
            ListChargeTime = null;
            decimal webJMAmount = 0;
            receivableAmount = this.GetReceivableAmount(model_UserCrdtmIn, outTime, out totalAmount, out ReceivedAmount, out ReductionCost, out  notChargePrice, out chargeNo, out outAlertMessage,out ListChargeTime, out webJMAmount, out currentReceivedAmount, out currentUsedReceivedAmount, jmStopTimeMinutes);
            return receivableAmount;

        }

        /// <summary>
        /// 获取计费总费用（应收+已收+减免）
        /// </summary>
        /// <returns></returns>
        public decimal GetTotalAmount(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, DateTime inTime, DateTime outTime, ACS_Parking.Model.tc_chargerule model_chargerule, double jmStopTimeMinutes)
        {
            // Gross charge for a span, with no deduction for payments or relief, floored at 0.
            // GetJMMoney uses it to price the hours a time coupon covers from entry.
            // model_chargerule must not be null, because its fields are read directly.
            decimal totalAmount = 0;

            //特殊月租判断
            if (model_chargerule.ChargeRuleID > 1000)
            {
                if (model_chargerule.ChargeNo == 10005)
                {
                    return 0;
                }
            }

            // The calculator is obtained from the entry record itself, so the same span and rule
            // can price differently for different entries.
            AbstractCharge charge = AbstractCharge.GetInstance(model_UserCrdtmIn);
            totalAmount = charge.Get_ChargeAmount(inTime, outTime, model_chargerule, jmStopTimeMinutes);

            // A negative calculator result is clamped to 0.
            totalAmount = totalAmount < 0 ? 0 : totalAmount;

            return totalAmount;
        }


        /// <summary>
        /// 20150310 修改
        /// 跨节假日计算停车费用,并获得总的应收金额
        /// </summary>
        /// <param name="chargeStart"></param>
        /// <param name="chargeEnd"></param>
        /// <returns></returns>
        private decimal Get_ReceivableHolidayAmount(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, DateTime chargeStart, DateTime chargeEnd, ACS_Parking.Model.tc_chargerule model_chargerule, double jmStopTimeMinutes = 0)
        {

            // Overload for callers that need only the amount due, such as GetJMMoney pricing the
            // time after a coupon's hours. All totals, messages and payment times go into locals
            // and are dropped. Because the full overload still deducts earlier payments, the
            // figure returned is net of them.
            decimal TotalAmount = 0;
            decimal ReceivedAmount = 0;
            decimal ReductionCost = 0;
            decimal NotCharge = 0;
            int OutAlertType = -1;
            string OutAlertMessage = "";
            List<DateTime> dtList = new List<DateTime>();
            decimal webJMAmount = 0;
            decimal currentReceivedAmount = 0;
            decimal currentUsedReceivedAmount = 0;
            return Get_ReceivableHolidayAmount(model_UserCrdtmIn, chargeStart, chargeEnd, model_chargerule, ref TotalAmount, ref ReceivedAmount, ref ReductionCost, ref NotCharge, ref OutAlertType, ref OutAlertMessage, ref dtList, ref  webJMAmount, ref currentReceivedAmount, ref currentUsedReceivedAmount, jmStopTimeMinutes);


        }
        /// <summary>
        /// 20150310 添加
        /// 跨节假日计算停车费用,并获得总的应收金额
        /// </summary>
        /// <param name="chargeStart"></param>
        /// <param name="chargeEnd"></param>
        /// <returns></returns>
        private decimal Get_ReceivableHolidayAmount(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, DateTime chargeStart, DateTime chargeEnd, ACS_Parking.Model.tc_chargerule model_chargerule, ref decimal TotalAmount, ref decimal ReceivedAmount, ref decimal ReductionCost, ref decimal NotCharge, ref int outAlertType, ref string outAlertMessage, ref List<DateTime> ListChargeTime, ref decimal webJMAmount, ref decimal currentReceivedAmount, ref decimal currentUsedReceivedAmount, double jmStopTimeMinutes = 0)
        {

            decimal receivableAmount = 0;
            try
            {
                // One calculator instance serves both pricing passes. IsSaveChargeQuery is turned
                // off for the pass up to the last payment and turned back on for the whole-stay
                // pass, so only the whole-stay pass runs with the flag set.
                AbstractCharge charge = AbstractCharge.GetInstance(model_UserCrdtmIn);
                // Loads earlier payments for this entry. The result is net received money
                // including the prepaid total. ListChargeTime gets one ChargeDate per payment
                // record in query order, and currentReceivedAmount gets the prepaid total.
                ReceivedAmount = Get_ReceivedCharegeByCarCode(model_UserCrdtmIn.Serial,model_UserCrdtmIn.CarCode, model_UserCrdtmIn.ParkingLotID, model_UserCrdtmIn.Crdtm, out ReductionCost, out NotCharge, out ListChargeTime , out outAlertType, out outAlertMessage,out currentReceivedAmount,model_UserCrdtmIn.CarCode2);
                // localEnd starts at the exit time; when payments exist it moves back to the last
                // listed payment date.
                DateTime localEnd = chargeEnd;
                decimal thisAmount;

                if (ListChargeTime.Count > 0)
                {
                    // The last element of ListChargeTime is the last record the query returned,
                    // and it is used as the time the previous payment covered up to.
                    localEnd = ListChargeTime[ListChargeTime.Count - 1];
                    charge.IsSaveChargeQuery = false;
                    // Price of the stay from entry to that payment. It is used only to test
                    // whether the earlier payments still cover this exit.
                    thisAmount = charge.Get_ChargeAmount(chargeStart, localEnd, model_chargerule, jmStopTimeMinutes);

                    // With web relief on, the relief for the same span is deducted first, so the
                    // test below compares payments with the net price.
                    if (ConfigInfo.IsWebRelief)
                    {
                        WebReliefInfo = new WebRelief(charge, chargeStart, localEnd, model_chargerule, thisAmount,jmStopTimeMinutes);
                        webJMAmount = WebReliefInfo.GetWebJMAmount();
                        thisAmount = thisAmount - webJMAmount;
                    }

                    //计算是否有支付宝缴费或其它渠道且未使用完的金额
                    if (ReceivedAmount + ReductionCost - currentReceivedAmount >= thisAmount && (chargeEnd - localEnd).TotalMinutes <= ConfigInfo.LeaveTime)
                    {
                        // Free exit needs both conditions. First, ReceivedAmount with
                        // ReductionCost added back and the prepaid total removed must reach the
                        // price up to the last payment. Second, the exit must be no more than
                        // ConfigInfo.LeaveTime minutes after that payment. Example: 10 paid at
                        // 10:00 for a span priced at 10, with LeaveTime 15: an exit at 10:12
                        // returns 0, while an exit at 10:20 goes on to price the whole stay.
                        LogFile.WriteLogMessage(model_UserCrdtmIn.CarCode + "上次缴费已交清，且距离缴费时间小于等于15分钟内，免费出场");
                        return 0;
                    }

                }

                charge.IsSaveChargeQuery = true;
                // Second pass: prices the whole stay from entry to the requested exit. The result
                // is the TotalAmount reported to callers.
                TotalAmount = charge.Get_ChargeAmount(chargeStart, chargeEnd, model_chargerule, jmStopTimeMinutes);

                if (ConfigInfo.IsWebRelief)
                {
                    // Whole-stay web relief replaces the earlier WebReliefInfo and is deducted
                    // from TotalAmount before anything already paid is subtracted.
                    WebReliefInfo = new WebRelief(charge, chargeStart, chargeEnd, model_chargerule, TotalAmount, jmStopTimeMinutes);
                    webJMAmount = WebReliefInfo.GetWebJMAmount();
                    TotalAmount = TotalAmount - webJMAmount;
                }

                // The prepaid total is added back so it can be applied separately below. Example:
                // records with money 10 and relief 2, plus 5 prepaid, give ReceivedAmount 13 and
                // ReductionCost 2. A total of 30 then leaves 30 - 13 - 2 + 5 = 20 before the
                // prepaid step.
                receivableAmount = TotalAmount - ReceivedAmount - ReductionCost + currentReceivedAmount;

                //计算当前缴费金额是因提前车主缴费
                if (receivableAmount < 0 )
                {
                    // Payments exceed the total: nothing is due and no prepaid money is marked as
                    // used.
                    receivableAmount = 0;
                }
                else if ( receivableAmount < currentReceivedAmount)//如果用于扣除的金额大于可以抵扣的金额，则以可以抵扣的为准
                {
                    // The prepaid balance covers everything still due, so only the needed part is
                    // marked used. Example: 4 due and 5 prepaid give currentUsedReceivedAmount 4
                    // and 0 due.
                    currentUsedReceivedAmount = receivableAmount;
                    receivableAmount = 0;
                }
                else
                {
                    // The prepaid balance is used in full and the rest stays due. Example: 20 due
                    // and 5 prepaid give 15 due and 5 used.
                    currentUsedReceivedAmount = currentReceivedAmount;
                    receivableAmount -= currentReceivedAmount;
                }

                // The logged received figure subtracts the prepaid total, so it shows only money
                // from payment records.
                string strLog = string.Format("车牌号{4},计算应收费用，已收费用{0},未找零费用{1},应收费用{2},总金额{3},web减免金额{5},预缴金额{6},预缴使用金额{7}", ReceivedAmount- currentReceivedAmount, NotCharge, receivableAmount, TotalAmount, model_UserCrdtmIn.CarCode,webJMAmount, currentReceivedAmount, currentUsedReceivedAmount);
                LogFile.WriteLogMessage(strLog);
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("车牌号" + model_UserCrdtmIn.CarCode + ",计算金额错误," + ex.Message);
                throw;
            }

            return receivableAmount;
        }

        /// <summary>
        /// 功能描述：查询车辆的已收费用
        /// </summary>
        /// <param name="CarCode"></param>
        /// <param name="parkinglotID"></param>
        /// <param name="InTime"></param>
        /// <returns></returns>
        public decimal Get_ReceivedCharegeByCarCode(string CarCode, int parkinglotID, DateTime InTime, out decimal currentReceivedAmount, string carCode2 = "")
        {
      
            // Overload for callers that need only the net received amount and the prepaid total.
            // Serial is passed as empty text, isSaveOneDayCharge stays false, and the other out
            // values are discarded.
            decimal ReductionCost = 0;
            decimal NotChargeAmount = 0;
            List<DateTime> TimeList = new List<DateTime>();
            DateTime ChargeDateInfo = DateTime.Now;
            int OutAlertType = -1;
            string OutAlertMessage = string.Empty;

            return Get_ReceivedCharegeByCarCode("",CarCode, parkinglotID, InTime, out ReductionCost, out NotChargeAmount, out TimeList, out OutAlertType, out OutAlertMessage, out currentReceivedAmount, carCode2);
        }
        public decimal Get_ReceivedCharegeByCarCode(string Serial,string CarCode, int parkinglotID, DateTime InTime, out decimal ReductionCost, out decimal NotChargeAmount, out List<DateTime> ListChargeTime, out int outAlertType, out string outAlertMessage, out decimal currentReceivedAmount,string carCode2="", bool isSaveOneDayCharge = false)
        {
            // Returns the net received money for one entry, rounded to 2 places: payment money
            // minus ChargeAmount, minus NotChargeAmount of settled records, minus relief, plus the
            // prepaid total. The out values report total relief, unsettled NotChargeAmount,
            // payment times, the last record's channel code and a per-channel summary text.
            string strWhere;
            decimal receivedMoney = 0;
            decimal userAmount = 0;
            ReductionCost = 0;
            NotChargeAmount = 0;
            ListChargeTime = new List<DateTime>();
            outAlertType = -1;
            // Per-charge-type running totals, used only to build the summary message.
            Dictionary<int, decimal> dicChargeTypeShowIndex = new Dictionary<int, decimal>();
            outAlertMessage = "";
            currentReceivedAmount = 0;

            try
            {
                //查询已缴费列表
                //增加收费类型字典配置显示
                List<pb_dictype> chargeList = TableDataCache.AllDictypeList.FindAll(b => b.ItemTypeName == "收费类型");
                // Each dictionary charge type starts at 0 in the summary, and duplicate ItemValues
                // are added once. With no dictionary entries, five built-in types are seeded
                // instead, but the summary lines are then skipped because building them also needs
                // chargeList.
                if (chargeList != null && chargeList.Count > 0)
                {
                    foreach (pb_dictype m in chargeList)
                    {
                        // ItemValue must parse as an integer. Non-numeric text throws, the catch
                        // logs it, and the method returns 0 because nothing has been summed yet.
                        int index = int.Parse(m.ItemValue);
                        if (!dicChargeTypeShowIndex.ContainsKey(index))
                        {
                            dicChargeTypeShowIndex.Add(index, 0);
                        }
                    }
                }
                else
                {
                    //如果收费类型为空则初始化一下
                    dicChargeTypeShowIndex.Add((int)ChargeType.Cash, 0);
                    dicChargeTypeShowIndex.Add((int)ChargeType.BankCard, 0);
                    dicChargeTypeShowIndex.Add((int)ChargeType.WX, 0);
                    dicChargeTypeShowIndex.Add((int)ChargeType.AliPay, 0);
                    dicChargeTypeShowIndex.Add((int)ChargeType.MobilePayment, 0);

                }

                StringBuilder strHistoryChargeMsg = new StringBuilder();
                // Collects NotChargeAmount of settled records only. That amount reduces received
                // money, while unsettled amounts go to the NotChargeAmount out value.
                decimal hisNotChargeAmount = 0;

                LogFile.WriteLogMessage(CarCode + "计费，开始查询【收费表】已收记录");
                // Payment records for this entry, searched by serial, plate, entry time, lot and
                // the second plate, with 90 as the day span. strWhere returns the filter that was
                // used, for the log.
                List<tc_chargerecordinfo> list = bll_chargerecordinfo.GetModelListByDays(Serial, CarCode, InTime, parkinglotID, out strWhere, 90, carCode2);
                LogFile.WriteLogMessage(CarCode + "计费，结束查询【收费表】已收记录,strWhere:" + strWhere + ";" + (list!=null?list.Count:0) + "条记录");

                LogFile.WriteLogMessage(CarCode + "计费，开始查询【预缴表】已收记录");
                // Prepaid records still usable for this entry; their PreMoney sum becomes
                // currentReceivedAmount.
                List<tc_chargerecordinfo_pre> predictlist = blltc_chargerecordinfo_pre.GetUsableModelList(Serial, CarCode, InTime, carCode2);
                LogFile.WriteLogMessage(CarCode + "计费，结束查询【预缴表】已收记录" + (predictlist != null ? predictlist.Count : 0) + "条记录");

                //缴费
                if (list != null && list.Count > 0)
                {
                    foreach (tc_chargerecordinfo m in list)
                    {
                        // Maps each record's charge type to alert code 0 to 4, or 88 for any other
                        // type. The loop overwrites the code on every record, so the last record
                        // in list order decides it.
                        if (m.ChargeType == (int)ChargeType.Cash)
                        {
                            // A cash record with ChargeUserID 0 makes the whole method return 0 at
                            // once, unless isSaveOneDayCharge is set. The out values keep what was
                            // gathered up to that record, and the prepaid total and summary
                            // message are not filled.
                            if (m.ChargeUserID == 0 && !isSaveOneDayCharge)
                            {
                                return 0;
                            }
                            outAlertType = 0;
                        }
                        else if (m.ChargeType == (int)ChargeType.BankCard)
                            outAlertType = 1;
                        else if (m.ChargeType == (int)ChargeType.WX)
                            outAlertType = 2;
                        else if (m.ChargeType == (int)ChargeType.AliPay)
                            outAlertType = 3;
                        else if (m.ChargeType == (int)ChargeType.MobilePayment)
                            outAlertType = 4;
                        else
                            outAlertType = 88; //未知种类
                        // Every record adds its money, ChargeAmount and relief to the running sums
                        // whatever its charge type.
                        receivedMoney += (decimal)m.ChargeMoney;
                        userAmount += (decimal)m.ChargeAmount;
                        ReductionCost += m.ReductionAmount;

                        // Example: a settled record with NotChargeAmount 2 lowers received money
                        // by 2. An unsettled one leaves received money unchanged and adds 2 to the
                        // NotChargeAmount out value instead.
                        if (m.IsCharge) //若已经交清，则已收金额增加notchargeamount，查看到的费用金额才是对的
                        {
                            hisNotChargeAmount += (decimal)m.NotChargeAmount;
                        }
                        else //未交清，已收加回退费用，未交清
                        {
                            NotChargeAmount += (decimal)m.NotChargeAmount;//如果没交清，以交清时的记录再计算一次
                        }

                        // One entry per record in query order; Get_ReceivableHolidayAmount treats
                        // the last entry as the latest payment time.
                        ListChargeTime.Add(m.ChargeDate);

                        //dicChargeTypeShowIndex存在此收费类型，存储收费类型的总计费用
                        if (dicChargeTypeShowIndex.ContainsKey(m.ChargeType))
                        {
                            // The per-type figure is the record's net value. Example: money 20,
                            // ChargeAmount 0, relief 5 and a settled NotChargeAmount of 3 add 12.
                            // Types missing from the dictionary are left out of the summary but
                            // still count in the totals.
                            dicChargeTypeShowIndex[m.ChargeType] += Convert.ToDecimal(m.ChargeMoney) - Convert.ToDecimal(m.ChargeAmount) - m.ReductionAmount - Convert.ToDecimal(m.IsCharge ? m.NotChargeAmount : 0);
                        }
                        
                    }
                }

                //拼接提示信息
                if (chargeList!=null && chargeList.Count > 0)
                {
                    // Only types with a positive net appear. Each gets one line, named by the
                    // dictionary ItemName and rounded to 2 places.
                    foreach (int item in dicChargeTypeShowIndex.Keys)
                    {
                        if (dicChargeTypeShowIndex[item] > 0)
                        {
                            pb_dictype tempType = chargeList.Find(b => b.ItemValue == item.ToString());

                            if (tempType != null)
                            {
                                strHistoryChargeMsg.AppendLine(string.Format("{0}缴费:{1}元", tempType.ItemName, Math.Round(dicChargeTypeShowIndex[item],2)));
                            }
                        }
                    }
                }

                if (predictlist != null && predictlist.Count > 0)
                {
                    // The prepaid total is added to the message whether or not any payment records
                    // exist.
                    currentReceivedAmount = predictlist.Sum(m => m.PreMoney);
                    strHistoryChargeMsg.AppendLine(string.Format("预缴费:{0}元", Math.Round(currentReceivedAmount, 2)));
                }

                // Example of the net computed next: money 30, ChargeAmount 2, settled
                // NotChargeAmount 3, relief 5 and prepaid 4 give 30 - 2 - 3 - 5 + 4 = 24.
                outAlertMessage = strHistoryChargeMsg.ToString();

                //20140528修改应收计算公式，计算费用应该包含各渠道的已收金额,减去减免的金额,所有金额计算都走这个方法
                receivedMoney = Math.Round(receivedMoney - userAmount - hisNotChargeAmount - ReductionCost + currentReceivedAmount, 2);
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown. The value returned is whatever
                // receivedMoney held at that moment: 0 before the loop, the raw money sum after
                // it.
                LogFile.WriteErrorLogMessage(CarCode + "获取已收金额失败," + ex.Message);
            }

            return receivedMoney;
        }

        /// <summary>
        /// 计算减免金额
        /// </summary>
        /// <param name="chargeMoney"></param>
        /// <param name="hisChargeMoney"></param>
        /// <returns></returns>
        public decimal GetJMMoney(tc_usercrdtm_in modelusercrdtm_in, decimal chargeMoney, decimal hisChargeMoney, decimal jmTime, decimal jmMoney, DateTime outTime)
        {
            // Turns a time coupon of jmTime hours and a money coupon of jmMoney into one relief
            // amount. A null entry record gives 0.
            decimal totaljmMoney = 0;

            double jmStopTimeMinutes = 0;
            try
            {
                if (modelusercrdtm_in != null)
                {
                    if (jmTime > 0)
                    {
                        jmStopTimeMinutes = 0;
                        // With ConfigInfo.IsNoFreeTime on, the full stay length in minutes is
                        // passed as jmStopTimeMinutes to the pricing calls; otherwise 0 is passed.
                        if (ConfigInfo.IsNoFreeTime)
                            jmStopTimeMinutes = (outTime - modelusercrdtm_in.Crdtm).TotalMinutes;
                        tc_chargerule modelRule = TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == modelusercrdtm_in.ChargeRuleID);

                        // In the IsRiefInTime mode, relief is the part of chargeMoney that is not
                        // owed for the time after the coupon hours. Example: chargeMoney 30, entry
                        // at 08:00, 2 coupon hours and exit at 12:00; if 10:00 to 12:00 prices at
                        // 12, the relief is 18. Otherwise the coupon hours counted from entry are
                        // priced on their own with GetTotalAmount.
                        if (ConfigInfo.IsRiefInTime)
                        {
                            decimal txMoney = 0;
                            //截至当前时间的减免金额
                            DateTime crdtm = modelusercrdtm_in.Crdtm.AddHours(Convert.ToDouble(jmTime));

                            // If the coupon hours reach the exit time, nothing remains to be
                            // priced, so the whole chargeMoney becomes relief.
                            if (crdtm >= outTime)
                            {
                                txMoney = 0;
                            }
                            else
                            {
                                // The remainder goes through Get_ReceivableHolidayAmount, so
                                // payments already made for this entry are also deducted from it,
                                // and the early free-exit check there can make it 0.
                                txMoney = Get_ReceivableHolidayAmount(modelusercrdtm_in, crdtm, outTime, modelRule, jmStopTimeMinutes);
                            }

                            // Math.Max keeps the relief from going negative when the remainder
                            // prices above chargeMoney.
                            totaljmMoney += Math.Max(chargeMoney - txMoney,0);
                        }
                        else
                        { 
                            //减免时间内的时间金额
                            totaljmMoney += GetTotalAmount(modelusercrdtm_in, modelusercrdtm_in.Crdtm, modelusercrdtm_in.Crdtm.AddHours(Convert.ToDouble(jmTime)), modelRule, jmStopTimeMinutes);
                        }
                    }
                    // Money relief is added on top of any time relief, with no cap against the
                    // charge in this method.
                    if (jmMoney > 0)
                    {
                        totaljmMoney += jmMoney;
                    }

                }
            }
            catch (Exception ex)
            {
                // On error the relief gathered so far is returned, which may be 0.
                LogFile.WriteErrorLogMessage("计算减免列表异常！" + ex.ToString());
            }
            return totaljmMoney;
        }

        /// <summary>
        /// 获取临时免费停车时间，小于此时间内不收费
        /// </summary>
        /// <returns></returns>
        public int GetFreeTime(int chargeRuleId, string carCode, DateTime inTime, out bool ischargeAfterFreeTime)
        {
            // Reads settings from the '&'-separated AllFilesName of a rule: field 1 is parsed as
            // the free time, and field 6 equal to '1' sets ischargeAfterFreeTime. Example: fields
            // "a&30&b&c&d&e&0" give free time 30 and the flag false.
            int freeTime = 0;

            ischargeAfterFreeTime = true;

            try
            {
                // Both lookups go to the data layer on every call. modelrule must be found,
                // because its ChargeNo is read directly.
                ACS_Parking.Model.tc_userinfo users = bll_user.GetModelByCarCode(carCode);
                ACS_Parking.Model.tc_chargerule modelrule = bll_chargerule.GetModel(chargeRuleId);
                ACS_Parking.Model.tc_chargerule modelruleTemp
                    = new ACS_Parking.Model.tc_chargerule();
                string strTempUserFreeTime = string.Empty;
                string strRuleFreeTime = string.Empty;

                // For ChargeNo 10007 the fields come from the rule itself, whatever the user
                // record says.
                if (modelrule.ChargeNo == 10007)
                {
                    strTempUserFreeTime = modelrule.AllFilesName.Split('&')[6];
                    strRuleFreeTime = modelrule.AllFilesName.Split('&')[1];
                }
                else if (users != null)
                {

                    // When inTime falls outside the user's Bgndt to Enddt range and
                    // IsLongUserChargeByTemp is on, the rule ID after the last comma of
                    // AllFilesName names the rule whose fields are used, and -1 there means none.
                    // Example: an ending of ",57" loads rule 57, and ",-1" gives the defaults.
                    if (inTime > users.Enddt || inTime < users.Bgndt)
                    {
                        if (ConfigInfo.IsLongUserChargeByTemp)
                        {
                            if (int.Parse(modelrule.AllFilesName.Substring(modelrule.AllFilesName.LastIndexOf(',') + 1, modelrule.AllFilesName.Length - (modelrule.AllFilesName.LastIndexOf(',') + 1))) != -1)
                            {
                                modelruleTemp = bll_chargerule.GetModel(int.Parse(modelrule.AllFilesName.Substring(modelrule.AllFilesName.LastIndexOf(',') + 1, modelrule.AllFilesName.Length - (modelrule.AllFilesName.LastIndexOf(',') + 1))));
                                strTempUserFreeTime = modelruleTemp.AllFilesName.Split('&')[6];
                                strRuleFreeTime = modelruleTemp.AllFilesName.Split('&')[1];
                            }
                            else
                            {
                                // Defaults used in each fallback: flag text "1", so charging after
                                // the free time applies, and free time 0.
                                strTempUserFreeTime = "1";
                                strRuleFreeTime = "0";
                            }
                        }
                        else
                        {
                            strTempUserFreeTime = "1";
                            strRuleFreeTime = "0";
                        }
                    }
                    else
                    {
                        // Inside the user's validity range, the child rule's fields are used when
                        // ChildRuleID is set; -1 means there is no child rule.
                        if (modelrule.ChildRuleID != -1)
                        {
                            modelruleTemp = bll_chargerule.GetModel(modelrule.ChildRuleID);
                            strTempUserFreeTime = modelruleTemp.AllFilesName.Split('&')[6];
                            strRuleFreeTime = modelruleTemp.AllFilesName.Split('&')[1];
                        }
                        else
                        {
                            strTempUserFreeTime = "1";
                            strRuleFreeTime = "0";
                        }
                    }

                }

                // With no user and a ChargeNo other than 10007, both strings stay empty, so the
                // method returns 0 with the flag left true.
                if (!string.IsNullOrEmpty(strTempUserFreeTime))
                {
                    if (strTempUserFreeTime == "1")
                    {
                        ischargeAfterFreeTime = true;
                    }
                    else
                    {
                        ischargeAfterFreeTime = false;
                    }
                }
                if (!string.IsNullOrEmpty(strRuleFreeTime))
                {
                    // int.Parse throws on non-numeric text. The catch logs it and 0 is returned,
                    // while the flag keeps the value set just above.
                    freeTime = int.Parse(strRuleFreeTime);
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("取临时收费规则的免费时间异常！" + ex.ToString());
            }
            return freeTime;

        }

        /// <summary>
        /// 获取临时免费停车时间，小于此时间内不收费
        /// </summary>
        /// <returns></returns>
        public int GetFreeTime(int chargeRuleId, out bool ischargeAfterFreeTime)
        {
            // Rule-only variant: only a ChargeNo 10007 rule yields values. A rule ID of -1, or any
            // other rule, returns 0 with the flag true.
            int freeTime = 0;
            ischargeAfterFreeTime = true;
            try
            {
                if (chargeRuleId != -1)
                {
                    ACS_Parking.Model.tc_chargerule modelrule
                   = bll_chargerule.GetModel(chargeRuleId);


                    if (modelrule.ChargeNo == 10007)
                    {
                        string strTempUserFreeTime = modelrule.AllFilesName.Split('&')[6];
                        string strRuleFreeTime = modelrule.AllFilesName.Split('&')[1];

                        if (!string.IsNullOrEmpty(strTempUserFreeTime))
                        {
                            ischargeAfterFreeTime = strTempUserFreeTime == "1";
                        }
                        if (!string.IsNullOrEmpty(strRuleFreeTime))
                        {
                            freeTime = int.Parse(strRuleFreeTime);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("取临时收费规则的免费时间异常！" + ex.ToString());
            }
            return freeTime;
        }


        /// <summary>
        /// 功能描述：获取余留出场时间
        /// 与getRests方法相比，加入缴费金额参数，如果没有缴费则时间自动从进场时间开始算
        /// </summary>
        /// <param name="model_UserCrdtmIn"></param>
        /// <param name="compareTime"></param>
        /// <param name="lastChargeTime"></param>
        /// <param name="money"></param>
        /// <returns></returns>
        public int GetRemainLeaveTime(tc_usercrdtm_in model_UserCrdtmIn, DateTime compareTime, DateTime lastChargeTime, decimal money)
        {
            // Same as the full overload, with the due leaving time discarded.
            DateTime dtl;
            return this.GetRemainLeaveTime(model_UserCrdtmIn, compareTime, lastChargeTime, money, out dtl);
        }
        /// <summary>
        /// 功能描述：获取余留出场时间
        /// 与getRests方法相比，加入缴费金额参数，如果没有缴费则时间自动从进场时间开始算
        /// 返回的时间参数为出场截止时间
        /// </summary>
        /// <param name="model_UserCrdtmIn"></param>
        /// <param name="compareTime"></param>
        /// <param name="lastChargeTime"></param>
        /// <param name="money"></param>
        /// <param name="dueLeavingTime"></param>
        /// <returns></returns>
        public int GetRemainLeaveTime(tc_usercrdtm_in model_UserCrdtmIn, DateTime compareTime, DateTime lastChargeTime, decimal money, out DateTime dueLeavingTime)
        {
            // On a null entry record or an error, returns 0 and leaves dueLeavingTime equal to
            // compareTime.
            int remainLeaveTime = 0;
            dueLeavingTime = compareTime;
            try
            {
                if (model_UserCrdtmIn != null)
                {
                    // Counting starts at compareTime when money was paid, otherwise at
                    // lastChargeTime.
                    DateTime dt = money > 0 ? compareTime : lastChargeTime;
                    // The GetRests result is treated as seconds and never allowed below
                    // ConfigInfo.LeaveTime minutes. Example: GetRests 300 and LeaveTime 15 give
                    // max(300, 900) = 900 seconds, so dueLeavingTime is 15 minutes after the
                    // start.
                    int remainSeconds = Math.Max(GetRests(model_UserCrdtmIn, dt), ConfigInfo.LeaveTime * 60);
                    dueLeavingTime = dt.AddSeconds(remainSeconds);

                    // Example of the returned figure: 900 seconds give round(900 × 0.1 / 60) =
                    // round(1.5) = 2, with midpoints rounded away from zero.
                    remainLeaveTime = (int)Math.Round(remainSeconds * 0.1M / 60, 0, MidpointRounding.AwayFromZero);
                    if (remainLeaveTime < 0) remainLeaveTime = 0;
                }
                else
                {
                    LogFile.WriteLogMessage("获取离time最近的下个计费时间周期:传入实体不可为空！");
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("获取离time最近的下个计费时间周期:异常！" + ex.ToString());
            }
            return remainLeaveTime;
        }
        /// <summary>
        /// 根据进场时间和当前时间获取此次可离开时间
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>
        public int GetRests(tc_usercrdtm_in model_UserCrdtmIn, DateTime outTime)
        {
            // Returns JiSCost.Money in Rests mode, multiplied by 100 and truncated to an int.
            // Example: 3.5 gives 350. Errors are logged and 0 is returned.
            int Rest = 0;
            try
            {
                DateTime? bgnDT = null,endDT  = null;


                // Rule IDs above 1000 fetch the user's Bgndt and Enddt, by Serial when present and
                // otherwise by plate, and pass them to the calculator. Other rules, or a user that
                // is not found, pass both as null.
                if (model_UserCrdtmIn.ChargeRuleID > 1000)
                {
                    tc_userinfo modelUserInfo = null;
                    if (!string.IsNullOrEmpty(model_UserCrdtmIn.Serial))
                        modelUserInfo = bll_user.GetModelBySerial(model_UserCrdtmIn.Serial);
                    else
                        modelUserInfo = bll_user.GetModelByCarCode(model_UserCrdtmIn.CarCode);

                    if(modelUserInfo!=null)
                    {
                        bgnDT = modelUserInfo.Bgndt;
                        endDT = modelUserInfo.Enddt;
                    }
                }

                // The rule comes from the in-memory cache; when none matches, null is passed to
                // JiSCost.Money.
                ACS_Parking.Model.tc_chargerule modelRule = TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == model_UserCrdtmIn.ChargeRuleID);

                Rest = (int)(100 * JiSCost.Money(model_UserCrdtmIn.Crdtm, outTime, modelRule, 0, bgnDT, endDT, HolidayApiUtilReturn.Rests));
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("获取剩余免费时间出错！！" + ex.Message);
            }

            return Rest;

        }

        /// <summary>
        /// 获取下一个计费节点
        /// </summary>
        /// <param name="time"></param>
        /// <returns></returns>

        public decimal GetStepa(tc_usercrdtm_in model_UserCrdtmIn, DateTime outTime)
        {
            // Uses the same lookups as GetRests but asks JiSCost.Money for Stepa mode. The result
            // is multiplied by 100 and cast to int before it is stored in a decimal, so anything
            // below 0.01 is dropped. Example: 1.237 gives 123.
            decimal Stepa = 0;
            try
            {
                DateTime? bgnDT = null, endDT = null;


                if (model_UserCrdtmIn.ChargeRuleID > 1000)
                {
                    tc_userinfo modelUserInfo = null;
                    if (!string.IsNullOrEmpty(model_UserCrdtmIn.Serial))
                        modelUserInfo = bll_user.GetModelBySerial(model_UserCrdtmIn.Serial);
                    else
                        modelUserInfo = bll_user.GetModelByCarCode(model_UserCrdtmIn.CarCode);

                    if (modelUserInfo != null)
                    {
                        bgnDT = modelUserInfo.Bgndt;
                        endDT = modelUserInfo.Enddt;
                    }
                }

                ACS_Parking.Model.tc_chargerule modelRule = TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == model_UserCrdtmIn.ChargeRuleID);



                Stepa = (int)(100 * JiSCost.Money(model_UserCrdtmIn.Crdtm, outTime, modelRule, 0, bgnDT, endDT, HolidayApiUtilReturn.Stepa));
  

            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("获取下一个计费节点出错！！" + ex.Message);
            }

          

            return Stepa;

        }

        /// <summary>
        /// 功能描述：计算减免列表中已使用减免金额
        /// (将PM15代码中处理减免逻辑的代码抽取出来，单独计算减免总额，方便各个协议使用)
        /// 优先级顺序：时间>金额>折扣
        ///  
        /// </summary>
        /// <param name="chargeMoney"></param>
        /// <param name="hisChargeMoney"></param>
        /// <returns></returns>
        public decimal GetJMMoneyByMallConsumerReliefModelList(tc_usercrdtm_in model_crdtmIn, decimal chargeMoney, decimal hisChargeMoney, DateTime payTime, ref List<MallConsumerReliefModel> MallConsumerReliefModelList)
        {
            // Same as the full overload, with the total coupon hours discarded.
            decimal totaljmTime = 0;


            return GetJMMoneyByMallConsumerReliefModelList(model_crdtmIn, chargeMoney, hisChargeMoney, payTime, ref MallConsumerReliefModelList, out totaljmTime);
        }

        /// <summary>
        /// 功能描述：计算减免列表中已使用减免金额
        /// (将PM15代码中处理减免逻辑的代码抽取出来，单独计算减免总额，方便各个协议使用)
        /// 优先级顺序：时间>金额>折扣
        ///  
        /// </summary>
        /// <param name="chargeMoney"></param>
        /// <param name="hisChargeMoney"></param>
        /// <returns></returns>
        public decimal GetJMMoneyByMallConsumerReliefModelList(tc_usercrdtm_in model_crdtmIn, decimal chargeMoney, decimal hisChargeMoney, DateTime payTime, ref List<MallConsumerReliefModel> MallConsumerReliefModelList,out decimal totalJMTime)
        {
            // Applies coupons to chargeMoney in this order: all-free, then discount, then time and
            // money coupons. Each applied coupon gets JMMoney, the amount credited, and JMMoneyLY,
            // its raw value. Coupons reached after the charge is covered are removed from the
            // caller's list. The method returns min(total relief, chargeMoney), and totalJMTime
            // gets the summed hours of the time coupons applied.
            decimal jmMoney = 0;
            totalJMTime = 0;

            decimal totaljmTime = 0;
            decimal totaljmMoney = 0;
            decimal totaljmMoneyLY = 0;
            decimal thisJMMoney = 0;
            decimal thisJMMoneyLY = 0;

            try
            {
                if (MallConsumerReliefModelList != null && MallConsumerReliefModelList.Count > 0)
                {
                    //抵全免
                    List<MallConsumerReliefModel> AllFreeList = MallConsumerReliefModelList.FindAll(m => m.isAllFree);
                    // The foreach loops over the copy made by FindAll, so removing items from
                    // MallConsumerReliefModelList inside the loop does not disturb it.
                    if (AllFreeList != null)
                    {
                        foreach (MallConsumerReliefModel modelMCRM in AllFreeList)
                        {
                            // The first all-free coupon sets relief to the whole chargeMoney, and
                            // each later all-free coupon finds the charge covered and is removed.
                            // With chargeMoney 0, even the first one is removed.
                            if (totaljmMoney < chargeMoney)
                            {
                                totaljmMoney = chargeMoney;
                                modelMCRM.JMMoney = totaljmMoney;
                                modelMCRM.JMMoneyLY = totaljmMoney;
                            }
                            else
                            {
                                //干掉后面剩余的全部减免优惠券
                                MallConsumerReliefModelList.Remove(modelMCRM);
                            }
                        }
                    }

                    //折扣
                    List<MallConsumerReliefModel> DiscountList = MallConsumerReliefModelList.FindAll(m => !m.isAllFree && m.JMDiscountRate > 0 && m.JMDiscountRate < 10);
                    if (DiscountList != null)
                    {
                        foreach (MallConsumerReliefModel modelMCRM in DiscountList)
                        {
                            if (totaljmMoney < chargeMoney)
                            {
                                // Only rates strictly between 0 and 10 count as discounts.
                                // qt_zlMoney is rate tenths of what is still uncovered, rounded to
                                // cents, and the coupon credits the difference. Example: 30
                                // uncovered at rate 8 gives 24.00, so the coupon credits 6; a
                                // second rate-8 coupon then credits 24 - 19.20 = 4.80.
                                decimal qyMoney = chargeMoney - totaljmMoney;

                                decimal qt_zlMoney = Math.Round(qyMoney* 0.1M * modelMCRM.JMDiscountRate, 2, MidpointRounding.AwayFromZero);

                                modelMCRM.JMMoney = qyMoney - qt_zlMoney;
                                modelMCRM.JMMoneyLY = qyMoney - qt_zlMoney;

                                totaljmMoney += modelMCRM.JMMoney;
                            }
                            else
                            {
                                //干掉后面剩余的折扣减免优惠券
                                MallConsumerReliefModelList.Remove(modelMCRM);
                            }
                        }
                    }

                    //时间
                    List<MallConsumerReliefModel> TimeList = MallConsumerReliefModelList.FindAll(m => !m.isAllFree && m.JMDiscountRate == 10);
                    if (TimeList != null)
                    {

                        // Time and money coupons are those with rate exactly 10. totaljmMoneyLY
                        // starts at the relief so far and grows by the raw value of each money
                        // coupon. It is passed to GetJMMoney as jmMoney, so each time-coupon
                        // result already includes the earlier relief.
                        totaljmMoneyLY = totaljmMoney;

                        foreach (MallConsumerReliefModel modelMCRM in TimeList)
                        {
                            string msg = "";
                            try
                            {
                                if (totaljmMoney < chargeMoney)
                                {
                                    thisJMMoney = 0;
                                    //减免时间
                                    if (modelMCRM.JMTime > 0)
                                    {
                                        // Hours accumulate, so each time coupon prices the
                                        // cumulative hours from entry, and its share is the growth
                                        // over the previous total. Example: with no earlier
                                        // relief, if 1 hour prices 5 and 2 hours price 9, the
                                        // first coupon credits 5 and the second 4.
                                        totaljmTime += modelMCRM.JMTime;
                                        if (model_crdtmIn != null)
                                            thisJMMoney = GetJMMoney(model_crdtmIn, chargeMoney, hisChargeMoney, totaljmTime, totaljmMoneyLY, payTime);
                                    }
                                    else if (modelMCRM.JMMoneyLY > 0)//减免金额
                                    {
                                        // A money coupon adds its raw value to both running
                                        // figures. Example: relief of 10 so far and a coupon of 5
                                        // give thisJMMoney 15.
                                        totaljmMoneyLY += modelMCRM.JMMoneyLY;
                                        thisJMMoney = totaljmMoney + modelMCRM.JMMoneyLY;
                                    }
                                    else
                                    {
                                        // Coupons with neither hours nor money are logged and
                                        // skipped, and their fields are left unchanged.
                                        if (model_crdtmIn != null)
                                        {
                                            LogFile.WriteLogMessage(model_crdtmIn.CarCode + "检测到异常减免券（非时间，非金额）,减免类型id：" + modelMCRM.CardTypeID + "码号：" + modelMCRM.JMNumber);
                                        }
                                        continue;
                                    }

                                    // JMMoneyLY records the uncapped growth, while JMMoney is
                                    // capped at what was still uncovered. Example: chargeMoney 30,
                                    // a total so far of 25 and thisJMMoney 33 give JMMoneyLY 8 and
                                    // JMMoney 5. The running total becomes 33, and the final
                                    // Math.Min brings the result back to 30.
                                    thisJMMoneyLY = thisJMMoney - totaljmMoney;
                                    decimal trueThisJmOFMoney = thisJMMoney <= chargeMoney ? thisJMMoney - totaljmMoney : chargeMoney - totaljmMoney;
                                    totaljmMoney = thisJMMoney;

                                    modelMCRM.JMMoney = trueThisJmOFMoney;
                                    modelMCRM.JMMoneyLY = thisJMMoneyLY;
                                }
                                else
                                {
                                    //干掉后面剩余的减免时间优惠券
                                    msg = modelMCRM.JMTypeName + ";" + modelMCRM.JMNumber + ";" + modelMCRM.JMTime;
                                    // The removal is made on the caller's list, which is passed by
                                    // ref, so the caller sees which coupons were dropped.
                                    MallConsumerReliefModelList.Remove(modelMCRM);

                                    LogFile.WriteLogMessage("减免总金额大于等于应收金额无需再减免，移除多余减免项：" + msg);
                                }
                            }
                            catch (Exception ex1)
                            {
                                // A failure on one coupon is logged and the loop moves on to the
                                // next coupon.
                                if (model_crdtmIn != null)
                                {
                                    LogFile.WriteErrorLogMessage(model_crdtmIn.CarCode + "遍历减免列表异常！" + ex1.ToString());
                                }
                            }
                        }
                    }

                }

                //最终返回结果
                jmMoney = Math.Min(totaljmMoney, chargeMoney);
                // Counts the hours of each time coupon processed before the charge was covered.
                totalJMTime = totaljmTime;
            }
            catch (Exception ex)
            {
                // Any outer failure reports no relief and no hours, though coupon fields already
                // written keep their new values.
                jmMoney = 0;
                totalJMTime = 0;

                LogFile.WriteErrorLogMessage("处理减免券异常！" + ex.ToString());
            }

            return jmMoney;
        }
    }
}
