/*
 * Works out the web-granted fee reductions for one vehicle's current stay and then persists the
 * ones actually applied. The constructor loads the plate's relief rows, merges them and splits
 * them into time-window (type 1), hour (type 0) and fixed-money (type 2) lists. GetWebJMAmount
 * applies them in that order, each capped so the running webJMTotalAmount stays within
 * totalAmount, and collects every applied relief in usedcarcodereliefList. SaveWebRelidfResult
 * depends on that list, so it must run after GetWebJMAmount; it writes relief and reduction
 * records and deletes consumed rows. The static UpdateHotelRecordStatusEntry separately purges
 * time-window rows that ended before an entry time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using ACS_Parking.Model;
using ACS_Parking.Commons;
using Newtonsoft.Json;
using Util;

namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// WEB减免
    /// </summary>
    public class WebRelief
    {
        /// <summary>
        /// Billing window; time-window reliefs are clipped to it and all fee lookups use it.
        /// </summary>
        private DateTime chargeStart;
        private DateTime chargeEnd;
        private tc_chargerule model_chargerule;
        /// <summary>
        /// Passed through to Get_ChargeAmount only for hour-based reliefs.
        /// </summary>
        private double jmStopTimeMinutes = 0;
        private AbstractCharge OneDayCharge;
        /// <summary>
        /// Full fee before reductions; upper bound for webJMTotalAmount.
        /// </summary>
        private decimal totalAmount;
        /// <summary>
        /// Running sum of applied reductions, shared by the three GetReductionMoney methods and
        /// starting at 0.
        /// </summary>
        private decimal webJMTotalAmount;
        /// <summary>
        /// Every relief actually applied, with reliefMoney set to the amount used; the input to
        /// SaveWebRelidfResult.
        /// </summary>
        private List<tc_carcoderelief> usedcarcodereliefList = new List<tc_carcoderelief>();
        /// <summary>
        /// These three stay null when no relief rows are found, so every reader checks for null
        /// first.
        /// </summary>
        private List<tc_carcoderelief> list_RefTime;
        private List<tc_carcoderelief> list_Span;
        private List<tc_carcoderelief> list_Money;
        private ACS_Parking.BLL.tc_carcoderelief CarcodereliefBLL = new ACS_Parking.BLL.tc_carcoderelief();
        private ACS_Parking.BLL.tc_carcodereliefrecords CarcodereliefrecordsBLL = new ACS_Parking.BLL.tc_carcodereliefrecords();

        /// <summary>
        /// Leaves OneDayCharge and the lists null; GetWebJMAmount then returns 0 and
        /// SaveWebRelidfResult returns true with nothing written.
        /// </summary>
        public WebRelief()
        {

        }

        public WebRelief(AbstractCharge oneDayCharge, DateTime chargeStart, DateTime chargeEnd, tc_chargerule model_chargerule, decimal totalAmount, double jmStopTimeMinutes = 0)
        {
            this.OneDayCharge = oneDayCharge;
            this.chargeStart = chargeStart;
            this.chargeEnd = chargeEnd;
            this.model_chargerule = model_chargerule;
            this.jmStopTimeMinutes = jmStopTimeMinutes;
            this.totalAmount = totalAmount;
            // Hour and money reliefs must match both the plate and this stay's entry time, while
            // time-window reliefs (next query) match the plate alone. Each result is sorted by
            // StartTime.
            List<tc_carcoderelief> List_CarCodeRelief = CarcodereliefBLL.GetModelList(string.Format("carCode='{0}' and InTime='{1}' and MerchantType in (0, 2)", EscapeSql(OneDayCharge.model_UserCrdtmIn.CarCode), OneDayCharge.model_UserCrdtmIn.Crdtm)).OrderBy(m => m.StartTime).ToList();
            List<tc_carcoderelief> list_2 = CarcodereliefBLL.GetModelList(string.Format("carCode='{0}' and MerchantType = 1", EscapeSql(OneDayCharge.model_UserCrdtmIn.CarCode), OneDayCharge.model_UserCrdtmIn.Crdtm)).OrderBy(m => m.StartTime).ToList();

            if (list_2 != null && list_2.Count > 0)
                List_CarCodeRelief = List_CarCodeRelief.Union(list_2).ToList();
            if (List_CarCodeRelief == null || List_CarCodeRelief.Count == 0)
                return;
            //按减免类型分类
            list_RefTime = List_CarCodeRelief.FindAll(b => b.MerchantType == 0);
            list_Span = List_CarCodeRelief.FindAll(b => b.MerchantType == 1);
            list_Money = List_CarCodeRelief.FindAll(b => b.MerchantType == 2);
        }

        /// <summary>
        /// Doubles single quotes so a plate containing ' cannot end the quoted SQL literal early;
        /// null passes through as null.
        /// </summary>
        private static string EscapeSql(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// web减免
        /// </summary>
        /// <returns></returns>
        public decimal GetWebJMAmount()
        {
            // On any exception the error is logged and the amount accumulated so far is returned.
            try
            {
                //时间段
                if (list_Span != null && list_Span.Count > 0)
                {
                    // Overlapping windows and windows outside the billing period are dropped
                    // before pricing.
                    List<tc_carcoderelief> NewlistByTime = GetNewWebReliefSJ(list_Span);
                    foreach (tc_carcoderelief jmByTime in NewlistByTime)
                    {
                        // Checked before each relief: once reductions cover the whole fee, the
                        // full fee is returned and the remaining reliefs are neither applied nor
                        // recorded.
                        if (webJMTotalAmount >= totalAmount)
                            return totalAmount;
                        else
                            GetReductionMoneyBySD(jmByTime);
                    }
                }
                //小时数
                if (list_RefTime != null && list_RefTime.Count > 0)
                {
                    foreach (tc_carcoderelief jmByTime in list_RefTime)
                    {
                        if (webJMTotalAmount >= totalAmount)
                            return totalAmount;
                        else
                            GetReductionMoneyByRefTime(jmByTime);
                    }
                }
                //金额
                if (list_Money != null && list_Money.Count > 0)
                {
                    foreach (tc_carcoderelief jmByTime in list_Money)
                    {
                        if (webJMTotalAmount >= totalAmount)
                            return totalAmount;
                        else
                            GetReductionMoneyByMoney(jmByTime);
                    }
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("车牌号" + OneDayCharge.model_UserCrdtmIn.CarCode + ",获取web减免金额错误," + ex.Message);
            }
            return webJMTotalAmount;
        }

        /// <summary>
        /// 根据时间段减免
        /// </summary>
        /// <param name="timeSpan"></param>
        private decimal GetReductionMoneyBySD(tc_carcoderelief timeSpan)
        {
            // Works on a copy so clipping does not change the list_Span row, whose original
            // EndTime SaveWebRelidfResult later compares with the current time.
            tc_carcoderelief jmTime = DeepCopyHelper.DeepCopyWithXmlSerializer(timeSpan);
            // Example: window 08:00–12:00 and billing 10:00–14:00 clip to 10:00–12:00, and only
            // that span is priced.
            jmTime.StartTime = jmTime.StartTime < chargeStart ? chargeStart : jmTime.StartTime;
            jmTime.EndTime = jmTime.EndTime > chargeEnd ? chargeEnd : jmTime.EndTime;
            decimal jmMoney = OneDayCharge.Get_ChargeAmount(jmTime.StartTime, jmTime.EndTime, model_chargerule, 1);

            // Caps at what is left of the fee. With total 20, 15 already reduced and 8 computed,
            // only 5 is taken.
            if (totalAmount - webJMTotalAmount < jmMoney)
                jmMoney = totalAmount - webJMTotalAmount;
            jmTime.reliefMoney = jmMoney;
            usedcarcodereliefList.Add(jmTime);
            webJMTotalAmount += jmMoney;
            return jmMoney;
        }

        private List<tc_carcoderelief> GetNewWebReliefSJ(List<tc_carcoderelief> SJlist)
        {
            List<tc_carcoderelief> newlist = new List<tc_carcoderelief>();
            // Input is sorted by StartTime, so of overlapping windows the earliest-starting one is
            // kept.
            foreach (tc_carcoderelief item in SJlist)
            {
                if (IsExist(newlist, item))
                    continue;
                // Bounds are inclusive: a window ending exactly at chargeStart is still kept.
                if (item.EndTime < chargeStart || item.StartTime > chargeEnd)
                    continue;
                else
                    newlist.Add(item);
            }
            return newlist;

        }

        /// <summary>
        /// Reports overlap when the candidate's start or end falls inside a kept window, bounds
        /// included. Example: kept 09:00–11:00 and candidate 10:30–13:00 gives true.
        /// </summary>
        private bool IsExist(List<tc_carcoderelief> newlist, tc_carcoderelief carcoderelief)
        {
            foreach (tc_carcoderelief item in newlist)
            {
                if (carcoderelief.StartTime >= item.StartTime && carcoderelief.StartTime <= item.EndTime)
                    return true;
                if (carcoderelief.EndTime >= item.StartTime && carcoderelief.EndTime <= item.EndTime)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 根据停车小时数减免
        /// </summary>
        /// <param name="carcodereliefTime"></param>
        private decimal GetReductionMoneyByRefTime(tc_carcoderelief carcodereliefTime)
        {
            decimal jmMoney = 0;
            // Two modes. When set, the hours are free from entry on: relief is the full fee minus
            // the fee for the period after shifting the start by reliefHour. Example: total 20,
            // fee from start+2h to end 12, relief 8. Otherwise relief is the fee for the first
            // reliefHour hours.
            if (ConfigInfo.IsRiefInTime)//开始算
            {
                decimal currentrecvmoney = OneDayCharge.Get_ChargeAmount(chargeStart.AddHours(carcodereliefTime.reliefHour), chargeEnd, model_chargerule, jmStopTimeMinutes);
                jmMoney = totalAmount - currentrecvmoney;
            }
            else
            {
                jmMoney = OneDayCharge.Get_ChargeAmount(chargeStart, chargeStart.AddHours(carcodereliefTime.reliefHour), model_chargerule, jmStopTimeMinutes);
            }
            if (totalAmount - webJMTotalAmount < jmMoney)
                jmMoney = totalAmount - webJMTotalAmount;
            // Writes the capped amount onto the loaded row itself (no copy), so the value saved
            // later is the amount really deducted.
            carcodereliefTime.reliefMoney = jmMoney;
            usedcarcodereliefList.Add(carcodereliefTime);
            webJMTotalAmount += jmMoney;
            return jmMoney;
        }

        /// <summary>
        /// 根据金额减免
        /// </summary>
        /// <param name="carcodereliefMoney"></param>
        private decimal GetReductionMoneyByMoney(tc_carcoderelief carcodereliefMoney)
        {
            decimal jmMoney = 0;
            // A fixed amount is cut to the remaining fee. Example: remaining 5, relief 10, so 5 is
            // used and stored back on the row.
            if ((totalAmount - webJMTotalAmount) < carcodereliefMoney.reliefMoney)
                jmMoney = totalAmount - webJMTotalAmount;
            else
                jmMoney = carcodereliefMoney.reliefMoney;
            carcodereliefMoney.reliefMoney = jmMoney;
            usedcarcodereliefList.Add(carcodereliefMoney);
            webJMTotalAmount += jmMoney;
            return jmMoney;
        }

        /// <summary>
        /// Display label for this reduction kind.
        /// </summary>
        public string GetReductionName()
        {
            return "web减免";
        }

        /// <summary>
        /// 保存web减免记录
        /// </summary>
        public bool SaveWebRelidfResult(int ChannelID, int chargeUserID)
        {
            // Stays true unless an exception occurs; rows written before the exception remain.
            bool result = true;
            try
            {
                if (usedcarcodereliefList.Count > 0)
                {
                    tc_carcodereliefrecords Carcodereliefrecords = null;
                    foreach (tc_carcoderelief c in usedcarcodereliefList)
                    {
                        Carcodereliefrecords = new tc_carcodereliefrecords();
                        Carcodereliefrecords.carCode = OneDayCharge.model_UserCrdtmIn.CarCode;
                        Carcodereliefrecords.operatorID = c.operatorID;
                        Carcodereliefrecords.channelID = ChannelID;
                        Carcodereliefrecords.chargeUserID = chargeUserID;
                        Carcodereliefrecords.operationDate = c.operationDate;
                        Carcodereliefrecords.InTime = OneDayCharge.model_UserCrdtmIn.Crdtm;
                        Carcodereliefrecords.MerchantType = c.MerchantType;
                        Carcodereliefrecords.relifeDate = chargeEnd;
                        Carcodereliefrecords.reliefMoney = c.reliefMoney;
                        // Time-window records keep the clipped window from the copy. Hour and
                        // money rows are deleted below because they are consumed by this stay.
                        if (c.MerchantType == 1)
                        {
                            Carcodereliefrecords.StartTime = c.StartTime;
                            Carcodereliefrecords.EndTime = c.EndTime;
                        }
                        else
                        {
                            Carcodereliefrecords.reliefHour = c.reliefHour;
                            Carcodereliefrecords.reliefMoney = c.reliefMoney;
                            CarcodereliefBLL.Delete(c.RecordID);
                        }

                        CarcodereliefrecordsBLL.Add(Carcodereliefrecords);
                        string JMTypeName = String.Empty;
                        // Picks the reduction-type name looked up next; any type other than 0 or 1
                        // maps to the money name.
                        switch (c.MerchantType)
                        {
                            case 0:
                                JMTypeName = "web小时数减免";
                                break;
                            case 1:
                                JMTypeName = "web时间段减免";
                                break;
                            default:
                                JMTypeName = "web金额减免";
                                break;
                        }
                        ACS_Parking.BLL.tc_Charge_JM ChargeJMBLL = new ACS_Parking.BLL.tc_Charge_JM();
                        List<tc_Charge_JM> ChargeJMList = ChargeJMBLL.GetModelList("JMTypeName='" + JMTypeName + "'");
                        // If no reduction type is configured under that name, the JM record is
                        // skipped without error.
                        if (ChargeJMList != null && ChargeJMList.Count > 0)
                        {
                            tc_Charge_JMRecord JMRecord = new tc_Charge_JMRecord();
                            JMRecord.UserName = "";
                            JMRecord.Serial = OneDayCharge.model_UserCrdtmIn.Serial;
                            JMRecord.CarCode = OneDayCharge.model_UserCrdtmIn.CarCode;
                            JMRecord.InTime = OneDayCharge.model_UserCrdtmIn.Crdtm;
                            JMRecord.UserTypeId = Convert.ToInt32(ChargeJMList[0].JMKind);
                            JMRecord.DeviceSysID = ChannelID;
                            JMRecord.JMTypeId = ChargeJMList[0].JMTypeId;
                            JMRecord.JMMoney = c.reliefMoney; //减免金额
                            JMRecord.JMTime = c.reliefHour; //减免时间
                            JMRecord.JMDiscount = 0;  //减免折扣
                            // Attributed to the currently logged-in operator.
                            JMRecord.OperatorId = OperatorInfo.Model_operator.OperatorID.ToString();  //减免操作员ID
                            JMRecord.OperatorDate = chargeEnd;
                            ACS_Parking.BLL.tc_Charge_JMRecord JMRecordBLL = new ACS_Parking.BLL.tc_Charge_JMRecord();
                            // A failed insert is only logged and does not make the method return
                            // false.
                            if (!JMRecordBLL.Add(JMRecord))
                            {
                                LogFile.WriteLogMessage("【出场】" + OneDayCharge.model_UserCrdtmIn.CarCode + " 添加web减免记录失败");
                            }
                        }
                    }

                    // Type-1 rows survive consumption and are deleted only once their original
                    // EndTime has passed at save time, so still-active windows remain for later
                    // stays.
                    if (list_Span != null && list_Span.Count > 0)//删除时间段已结束的减免记录
                    {
                        foreach (tc_carcoderelief item in list_Span)
                        {
                            if (item.EndTime <= DateTime.Now)
                            {
                                CarcodereliefBLL.Delete(item.RecordID);
                            }
                        }
                    }

                }
            }
            catch
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// 处理场内减免时间
        /// </summary>
        /// <param name="inTime">入场时间</param>
        /// <param name="carCode">车牌号</param>
        /// <returns>bool类型,true:处理成功；false:处理失败</returns>
        public static bool UpdateHotelRecordStatusEntry(DateTime inTime, string carCode)
        {
            
            bool result = true;
            try
            {
                if (ConfigInfo.IsWebRelief)
                {
                    List<tc_carcoderelief> CarcodereliefBLLList = new ACS_Parking.BLL.tc_carcoderelief().GetModelList(string.Format("carCode='{0}' and isUse = 0 and MerchantType = 1", EscapeSql(carCode)));
                    if (CarcodereliefBLLList != null && CarcodereliefBLLList.Any())
                    {
                        ACS_Parking.BLL.tc_carcoderelief bll_relief = new ACS_Parking.BLL.tc_carcoderelief();
                        CarcodereliefBLLList.ForEach(item => {
                            if (item.EndTime < inTime) bll_relief.Delete(item.RecordID);
                        });
                        // Clears the local reference after the deletions.
                        bll_relief = null;
                    }
                }
            }
            catch
            {
                result = false;
            }
            return result;
        }
    }
}
