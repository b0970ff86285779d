/*
 * Records parking fee payments, with Save_BusinessByCarCode as the one writer of charge records
 * that every saving path here passes through. It skips or merges duplicate and zero-amount
 * payments and works out the car type, owner name and charge rule. It then adds the charge record
 * with its extension row, optional area detail rows and exit-order link. AddCarChargeDataRecord
 * and AddBillDataRecord split a bill into cash and non-cash records and attach relief records,
 * Save_PreBusiness turns usable prepayments into records, and SaveOneDayChargeAmount keeps one
 * running cap-tracking row per card or plate. Results such as the new record ID and whether an
 * equal record already existed go back to callers through ChargeClassModelEx.
 */
using System;
using ACS_Parking.Commons;
using ACS_Parking.Commons.CommonBusiness;
using ACS_Parking.Model;
using Util;
using Newtonsoft.Json;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Linq;
namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 内部业务类
    /// </summary>
    public class ParkingChargeClass : HolidaysMoney
    {
        #region 全局变量
        /// <summary>
        /// The business-layer helpers are created once per ParkingChargeClass instance and shared
        /// by the methods below; a few methods create extra helpers as locals instead.
        /// </summary>
        private ACS_Parking.BLL.tc_chargerecordinfo bll_chargerecordinfo = new ACS_Parking.BLL.tc_chargerecordinfo();

        private ACS_Parking.BLL.tc_chargerule bll_chargerule = new ACS_Parking.BLL.tc_chargerule();

        ACS_Parking.BLL.tc_onedayuserinfo bll_onedayuserinfo = new ACS_Parking.BLL.tc_onedayuserinfo();

        private ACS_Parking.BLL.tc_usercrdtm_in blltc_usercrdtm_in = new ACS_Parking.BLL.tc_usercrdtm_in();
        private ACS_Parking.BLL.tc_usercrdtm blltc_usercrdtm = new ACS_Parking.BLL.tc_usercrdtm();
        private ACS_Parking.BLL.tc_Charge_JM blltc_Charge_JM = new ACS_Parking.BLL.tc_Charge_JM();
        private ACS_Parking.BLL.tc_Charge_JMRecord blltc_Charge_JMRecord = new ACS_Parking.BLL.tc_Charge_JMRecord();
        ACS_Parking.BLL.tc_userinfo bll_user = new ACS_Parking.BLL.tc_userinfo();
        ACS_Parking.BLL.view_deptuser bllview_deptuser = new ACS_Parking.BLL.view_deptuser();
        ACS_Parking.BLL.pb_department bllpb_department = new ACS_Parking.BLL.pb_department();
        ACS_Parking.BLL.tc_systemalarm bll_systemalarm = new ACS_Parking.BLL.tc_systemalarm();
        ACS_Parking.BLL.tc_chargerecordinfo_ex blltc_chargerecordinfo_ex = new ACS_Parking.BLL.tc_chargerecordinfo_ex();
        ACS_Parking.BLL.tc_notcashpayinfo blltc_notcashpayinfo = new ACS_Parking.BLL.tc_notcashpayinfo();
        /// <summary>
        /// 按天计算的业务类
        /// </summary>
        private ACS_Parking.BLL.tc_onedaychargeinfo bll_onedaycharge = new ACS_Parking.BLL.tc_onedaychargeinfo();

        /// <summary>
        /// Loads the cap rule set for a charge rule in SaveOneDayChargeAmount; its ChargeCycle,
        /// CycleDuration, CycleMaxAmount and ChargeType decide how the running cap row is updated.
        /// </summary>
        private ACS_Parking.BLL.tc_onedaychargeruleset bll_odcr = new ACS_Parking.BLL.tc_onedaychargeruleset();
        /// <summary>
        /// Used after a charge record is added, to attach the new record ID to the exit order named
        /// in etcExitOrderNo.
        /// </summary>
        private ACS_Parking.BLL.tc_etcpay blltc_etcpay = new ACS_Parking.BLL.tc_etcpay();
        #endregion

        /// <summary>
        /// Doubles single quotes so a value can sit inside the quoted literals of the hand-built
        /// where strings, so a'b becomes a''b; a null value comes back as null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 保存缴费记录【根据卡号和车牌】
        /// </summary>
        /// <param name="AmountType">挂帐类型</param>
        /// <param name="RealChargeAmount">实际收费金额</param>
        /// <param name="ReductionMoney">减免金额</param>
        /// <param name="ReductionName">减免名称</param>
        /// <param name="ChargeTime">缴费时间</param>
        /// <param name="CarCode">车牌号码</param>
        /// <param name="OperatorID">收费员ID</param>
        /// <param name="ChargeType">收费方式（1进口2离场）</param>
        /// <param name="ChannelID">通道ID</param>
        /// <param name="parkingLotID">停车场ID</param>
        /// <param name="InTime">进场时间</param>
        /// <param name="ChargeRuleId">规则ID</param>
        /// <param name="StopTime">停车时长</param>
        /// <param name="BarCodeNo">一卡通售卡记录</param>
        /// <param name="ChargeMoney">计费金额</param>
        /// <param name="ChargeAmount">实收金额</param>
        /// <param name="NotChargeAmount">未找零金额</param>
        /// <returns></returns>
        public bool Save_BusinessByCarCode(int AmountType, decimal RealChargeAmount, decimal ReductionMoney, string ReductionName, DateTime ChargeTime, string CarCode, int OperatorID, int ChargeType, int ChannelID, int parkingLotID, DateTime InTime, int ChargeRuleId, string StopTime, string BarCodeNo, decimal ChargeMoney, decimal ChargeAmount, decimal NotChargeAmount, ChargeClassModelEx chargeClassModelEx = null, string Serial = "")
        {
            // Returns true when a record is added, when an equal record already exists, or when
            // the call is absorbed by the merge or zero-amount rules below. It returns false when
            // the add yields an ID of zero or less, or when an exception is thrown before bRet is
            // set. Callers read chargeClassModelEx.BusinessId and isExistsRecord afterwards, so a
            // caller passing null cannot see them.
            bool bRet = false;

            try
            {
                // Stays ShortTime when a card serial is given, because GetCarType is only
                // consulted on the plate path below.
                int CarType = (int)DriveType.ShortTime;
                ValidationGateClass gateClass = new ValidationGateClass();
                //约车人里的车牌是唯一的
                tc_userinfo model_predetermine = null;
                // A fresh instance supplies default ChargeSource, OutTime and other extras, so the
                // later reads of its members do not hit null.
                if (chargeClassModelEx == null) chargeClassModelEx = new ChargeClassModelEx();

                tc_chargerecordinfo model_Business = null;
                // A non-empty serial takes precedence: the owner and any existing record are
                // looked up by card serial, and CarCode is not used for matching. The
                // existing-record lookup is also passed the lot, ChargeTime, ChargeType and
                // ChargeSource, so payments differing in any of these are looked up separately.
                if (!string.IsNullOrEmpty(Serial))
                {
                    model_predetermine = bll_user.GetModelBySerial(Serial);
                    model_Business = bll_chargerecordinfo.GetModelBySerial(Serial, parkingLotID, ChargeTime, ChargeType, chargeClassModelEx.ChargeSource);
                }
                else
                {
                    model_predetermine = bll_user.GetModelByCarCode(CarCode);
                    CarType = gateClass.GetCarType(CarCode);
                    model_Business = bll_chargerecordinfo.GetModelByCarCode(CarCode, parkingLotID, ChargeTime, ChargeType, chargeClassModelEx.ChargeSource);
                }

                // An equal record already exists, so nothing is inserted. Its BarCodeNo and
                // CarType are refreshed only when a different non-empty bar code arrives.
                // isExistsRecord tells callers such as AddBillDataRecord not to add relief records
                // a second time.
                if (model_Business != null)
                {
                    if (!string.IsNullOrEmpty(BarCodeNo) && model_Business.BarCodeNo != BarCodeNo)
                    {
                        model_Business.CarType = CarType;
                        model_Business.BarCodeNo = BarCodeNo;
                        bll_chargerecordinfo.Update(model_Business);
                    }
                    chargeClassModelEx.isExistsRecord = true;
                    Util.LogFile.WriteLogMessage("已经存在相同的缴费记录。车牌号：" + CarCode + ",进场时间：" + InTime + ",停车场：" + parkingLotID);
                    return true;
                }
                //获取之前是否有无感支付未对账订单，进行合并支付
                if(!chargeClassModelEx.IsInner && !string.IsNullOrEmpty(CarCode))
                {
                    // The merge path applies only to callers not marked IsInner that pass a plate
                    // with zero paid and zero reduction. Earlier records of the same plate, lot
                    // and entry time get this exit time and stay length, and nothing new is
                    // inserted. If no such records exist, control falls through to the normal
                    // checks below.
                    if(RealChargeAmount==0&& ReductionMoney == 0)
                    {
                        var model_chargerecord_list = bll_chargerecordinfo.GetModelList("CarCode='" + EscapeSqlValue(CarCode) + "' and ParkingLotID='" + parkingLotID + "' and InTime='" + InTime + "'");
                        if(model_chargerecord_list!=null&&model_chargerecord_list.Count>0)
                        {
                            for (int i = 0; i < model_chargerecord_list.Count; i++)
                            {
                                model_chargerecord_list[i].OutTime = ChargeTime;
                                model_chargerecord_list[i].StopTime = StopTime; 
                                bool isupdate = bll_chargerecordinfo.Update(model_chargerecord_list[i]);
                                //统计未取回的找零金额
                                try
                                {
                                    // An earlier record with IsCharge false and a positive
                                    // NotChargeAmount raises a system alarm carrying the amount,
                                    // plate and entry time, so the unreturned change stays visible
                                    // after the merge. An error here is logged and the loop goes
                                    // on with the next record.
                                    if (!model_chargerecord_list[i].IsCharge&&(model_chargerecord_list[i].NotChargeAmount>0&&model_chargerecord_list[i].NotChargeAmount!=null))
                                    {
                                        tc_systemalarm model_alarm = new tc_systemalarm();
                                        model_alarm.ChannleID = model_chargerecord_list[i].ChannelID;
                                        model_alarm.AlarmType = 10000;
                                        model_alarm.AlarmDesc = "未找零金额:" + model_chargerecord_list[i].NotChargeAmount + "元,车牌号码:" + model_chargerecord_list[i].CarCode + ",进场时间:" + Convert.ToDateTime(model_chargerecord_list[i].InTime).ToString("yyyy-MM-dd HH:mm:ss");
                                        model_alarm.AlarmDate = DateTime.Now;
                                        int AddID = bll_systemalarm.Add(model_alarm);
                                        if (AddID <= 0)
                                        {
                                            LogFileCode.Write_SystemErrorLogs("未找零金额大于0作为异常保存成功,异常内容:" + model_alarm.AlarmDesc, EnumErrorType.App);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    LogFileCode.Write_SystemErrorLogs("未找零金额大于0作为异常保存成功,异常内容:" + "未找零金额:" + model_chargerecord_list[i].NotChargeAmount + ",车牌号码:" + model_chargerecord_list[i].CarCode + ",进场时间:" + Convert.ToDateTime(model_chargerecord_list[i].InTime).ToString("yyyy-MM-dd HH:mm:ss") + "异常原因：" + ex.Message, EnumErrorType.App);
                                }
                            }
                            // Returning here means the zero-amount exit call produces no charge
                            // record of its own.
                            return true;
                        }
                    }
                }
                // 已经存在缴费记录的时候，应收，减免，实收均为0元的收费记录不保存
                if (ChargeMoney == 0 && RealChargeAmount == 0 && ReductionMoney == 0 && bll_chargerecordinfo.IsExistsByCSAndInTime(Serial, CarCode, InTime))
                {
                    Util.LogFile.WriteLogMessage("已经存在缴费记录的时候，应收，减免，实收均为0元的收费记录不保存。车牌号：" + CarCode + ",进场时间：" + InTime + ",停车场：" + parkingLotID);
                    return true;
                }

                // ReductionName arrives as name@type, the form
                // GetReductionNameByMallConsumerReliefModelList builds. For 'Coupon@3',
                // ReductionType becomes 3 and ReductionName 'Coupon'. Without an '@', index [1]
                // throws before anything is reassigned, so the catch leaves ReductionType 0 and
                // the name unchanged; a non-numeric type likewise keeps the full text.
                var ReductionType = 0;
                if (!string.IsNullOrEmpty(ReductionName))
                {
                    try
                    {
                        ReductionType = int.Parse(ReductionName.Split('@')[1]);
                        ReductionName = ReductionName.Split('@')[0];
                    }
                    catch
                    { }
                }
                // The car type starts as ShortTime and takes any other type GetCarType returned
                // for the plate; the branches below may still replace it.
                tc_chargerecordinfo model = new tc_chargerecordinfo();
                model.CarType = (int)DriveType.ShortTime;
                if (CarType != (int)DriveType.ShortTime)
                {
                    model.CarType = CarType;
                }
                // For ReductionType 5 with ConfigInfo.IsDef, GetPicturePathName gathers the
                // plate's photos from the last five minutes into DeformityImage. In every other
                // case DeformityImage is an empty string rather than null.
                if (ReductionType == 5 && ConfigInfo.IsDef)
                {
                    model.DeformityImage = GetPicturePathName(CarCode);
                    model.CarType = (int)DriveType.DefKingdee_Dealed;
                }
                else
                {
                    model.DeformityImage = "";
                }
                model.ChargeUserID = OperatorID;
                model.AmountType = AmountType;
                model.ChargeRuleID = ChargeRuleId;
                model.ParkingLotID = parkingLotID;
                model.InTime = InTime;
                model.CarCode = CarCode;
                model.EmplyName = "临时用户";
                // The type set above for ReductionType 5, and Rent, are both stored as ShortTime
                // while DeformityImage keeps the photo list. The later branches only set
                // TempPreDertermine or ShortTime, so neither of these two types reaches the saved
                // row.
                if (model.CarType == (int)DriveType.DefKingdee_Dealed || model.CarType == (int)DriveType.Rent)
                {
                    model.CarType = (int)DriveType.ShortTime;
                }
                //车牌是约车人里面的看约车人里面的规则
                if (model_predetermine != null)
                {
                    model.EmplyNo = model_predetermine.UserNo;
                    model.EmplyName = model_predetermine.UserName;
                    if (ChargeRuleId == 0)
                    {
                        model.ChargeRuleID = model_predetermine.ChargeRuleID;
                    }
                    model.CarStyleid = model_predetermine.CarStyleid;
                    model.CarLabel = model_predetermine.CarLabel;
                    model.CarColor = model_predetermine.CarColor;
                    model.CarType = (int)DriveType.TempPreDertermine;
                }
                else if (!string.IsNullOrEmpty(CarCode))
                {
                    //获取车牌对应的部门名
                    var model_car_dept = bllview_deptuser.GetModelByCarCode(CarCode);
                    if (model_car_dept != null)
                    {
                        var modelDept = bllpb_department.GetModel(model_car_dept.DeptId);
                        if (modelDept != null)
                        {
                            model.EmplyName = modelDept.name;
                            if (ChargeRuleId == 0)
                                model.ChargeRuleID = model_car_dept.ChargeRuleId;

                            // Department cars count as TempPreDertermine while EndDate is at or
                            // after the current time and as ShortTime once it has passed, whatever
                            // type was resolved earlier.
                            if (model_car_dept.EndDate>=DateTime.Now)
                                model.CarType = (int)DriveType.TempPreDertermine;
                            else
                                model.CarType = (int)DriveType.ShortTime;

                            model.CarColor = model_car_dept.CarColor;
                            model.CarLabel = model_car_dept.CarLabel;
                            // A CarStyleId that Convert.ToInt32 cannot convert throws here, ending
                            // in the outer catch with a false result.
                            model.CarStyleid = Convert.ToInt32(model_car_dept.CarStyleId);
                        }
                    }
                }
                // An OutTime string in the extras overrides ChargeTime. It goes through
                // DateTime.Parse, so an unparsable value throws into the outer catch and nothing
                // is saved.
                model.OutTime = string.IsNullOrEmpty(chargeClassModelEx.OutTime) ? ChargeTime : DateTime.Parse(chargeClassModelEx.OutTime);
                model.StopTime = StopTime;
                model.RealChargeAmount = RealChargeAmount;
                model.ChargeDate = ChargeTime;
                model.ReductionAmount = ReductionMoney;
                model.ReductionType = ReductionType;
                model.ReductionsName = ReductionName;
                model.ChargeType =ChargeType;
                model.ChannelID = ChannelID;
                model.BarCodeNo = BarCodeNo;
                model.ChargeMoney = ChargeMoney;
                model.ChargeAmount = ChargeAmount;
                model.NotChargeAmount = NotChargeAmount;
                model.ChargeSource = chargeClassModelEx.ChargeSource;
                model.DeviceId = chargeClassModelEx.DeviceId;
                model.PayRecordId = chargeClassModelEx.PayRecordId;
                // Only a LastOutTime after the year 2000 is copied. The value AddBillDataRecord
                // uses when a bill has no last exit time falls before that, so such records get no
                // LastOutTime from here.
                if (chargeClassModelEx.LastOutTime.Year > 2000)
                {
                    model.LastOutTime = chargeClassModelEx.LastOutTime;
                }
                model.IsUpload = chargeClassModelEx.isUpLoad;
                model.Serial = Serial;
                // The GUID is taken from the matching entry record found by serial, plate and
                // entry time, which ties the payment to that entry.
                model.GUID = blltc_usercrdtm.Get_InGUID(Serial, CarCode, InTime);
                model.InvoiceType = chargeClassModelEx.InvoiceType;
                model.InvoiceStatus = chargeClassModelEx.InvoiceStatus;
                // ChargeSource "200" sends the record to the separate bill table through
                // tc_chargerecordinfo_bill. None of the follow-up writes in the other branch (area
                // detail, extension row, exit-order link) happen for it.
                if (chargeClassModelEx.ChargeSource == "200")
                {
                    chargeClassModelEx.BusinessId = new ACS_Parking.BLL.tc_chargerecordinfo_bill().Add(model);
                    bRet = chargeClassModelEx.BusinessId > 0;
                }
                else
                {
                    chargeClassModelEx.BusinessId = bll_chargerecordinfo.Add(model);
                    Util.LogFile.WriteLogMessage("保存收费记录成功,id=" + chargeClassModelEx.BusinessId);
                    // bRet is set before the follow-up writes. If one of them throws, the outer
                    // catch logs it and the method still returns true with BusinessId set.
                    if (chargeClassModelEx.BusinessId > 0)
                    {
                        bRet = true;
                        //保存场区明细信息
                        if (ConfigInfo.IsFieldCharge)
                            SaveChargeRecordInfoByParkingLot(model);
                        // The extension row, keyed by the new charge record ID, stores the newer
                        // source and type codes, the invoice and payment trade numbers and the
                        // extra info; the result of its Add is not checked.
                        tc_chargerecordinfo_ex chargerecordEx = new tc_chargerecordinfo_ex();
                        chargerecordEx.ChargeRecordId = chargeClassModelEx.BusinessId;
                        chargerecordEx.ChargeSourceNew = chargeClassModelEx.ChargeSourceNew;
                        chargerecordEx.ChargeTypeNew = chargeClassModelEx.ChargeTypeNew;
                        chargerecordEx.invoice_trade_no = chargeClassModelEx.invoice_trade_no;
                        chargerecordEx.extend_info = chargeClassModelEx.extend_info;
                        chargerecordEx.paytradeNo = chargeClassModelEx.paytradeNo;
                        blltc_chargerecordinfo_ex.Add(chargerecordEx);
                        // When an exit order number came with the payment, that order is updated
                        // to point at the new record ID.
                        if(!string.IsNullOrEmpty(chargeClassModelEx.etcExitOrderNo))
                        {
                            blltc_etcpay.UpdateChargeRecordIdByKey(chargeClassModelEx.etcExitOrderNo, chargeClassModelEx.BusinessId);
                        }
                    }
                    else
                    {
                        bRet = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged with their stack trace and not rethrown, so callers only
                // see the boolean.
                Util.LogFile.WriteLogMessage("保存收费记录失败，" + ex.ToString());
            }

            return bRet;
        }

        /// <summary>
        /// 保存停车场（区域）收费记录信息
        /// </summary>
        /// <param name="model_Business"></param>
        private void SaveChargeRecordInfoByParkingLot(tc_chargerecordinfo model_Business)
        {
            // Writes the per-area copy of a saved charge record; Save_BusinessByCarCode calls it
            // when ConfigInfo.IsFieldCharge is on. A lot with ParentId 0 and child lots is treated
            // as an outer lot. If a fee-query row saved for this stay exists, its JSON Content is
            // split into one row per segment; otherwise, and for any other lot, one row mirroring
            // the charge record is added. Every failure, including a lot that is not found, ends
            // in the catch and is only logged.
            try
            {
                //插入收费记录
                tc_chargerecordinfobyparkinglot model_chargerecordinfobyparkinglot = new tc_chargerecordinfobyparkinglot();
                ACS_Parking.BLL.tc_chargerecordinfobyparkinglot bll_chargeRecordByPL = new ACS_Parking.BLL.tc_chargerecordinfobyparkinglot();
                //判定是否扫描电子屏二维码，方便查询统计计算
                ACS_Parking.BLL.tc_chargequerycost bll_chargequerycost = new ACS_Parking.BLL.tc_chargequerycost();
                //获取停车场配置信息
                ACS_Parking.BLL.tc_parkinglotinfo tc_ParkDAL = new ACS_Parking.BLL.tc_parkinglotinfo();
                var tc_ParkModel = tc_ParkDAL.GetModel(model_Business.ParkingLotID);
                //获取场内停车场子场
                string strWhere_parkinginfo = " ParentId = " + model_Business.ParkingLotID;
                List<ACS_Parking.Model.tc_parkinglotinfo> list_parkinginfo = tc_ParkDAL.GetModelList(strWhere_parkinginfo);
                // The copy starts as a mirror of the charge record; the segment loops later
                // overwrite entry and exit time, rule, lot and amounts for each segment.
                model_chargerecordinfobyparkinglot.CarCode = model_Business.CarCode;
                model_chargerecordinfobyparkinglot.ChannelID = model_Business.ChannelID;
                model_chargerecordinfobyparkinglot.ChargeDate = model_Business.ChargeDate;
                model_chargerecordinfobyparkinglot.ChargeSource = model_Business.ChargeSource;
                model_chargerecordinfobyparkinglot.ChargeType = model_Business.ChargeType;
                model_chargerecordinfobyparkinglot.ChargeUserID = model_Business.ChargeUserID.ToString();
                model_chargerecordinfobyparkinglot.DeviceId = model_Business.DeviceId;
                model_chargerecordinfobyparkinglot.EmplyName = model_Business.EmplyName;
                model_chargerecordinfobyparkinglot.Serial = model_Business.Serial;
                model_chargerecordinfobyparkinglot.InTimeFiels = model_Business.InTime;
                //外场入场时间、规则继承业务表中收费出场时间、计费规则ID
                model_chargerecordinfobyparkinglot.InTime = model_Business.InTime;
                model_chargerecordinfobyparkinglot.ChargeRuleID = model_Business.ChargeRuleID;
                model_chargerecordinfobyparkinglot.OutTime = model_Business.OutTime;
                model_chargerecordinfobyparkinglot.ParkingLotID = model_Business.ParkingLotID;
                model_chargerecordinfobyparkinglot.ChargeMoney = model_Business.ChargeMoney;
                model_chargerecordinfobyparkinglot.ReductionAmount = model_Business.ReductionAmount;
                model_chargerecordinfobyparkinglot.RealChargeAmount = model_Business.RealChargeAmount;
                model_chargerecordinfobyparkinglot.StopTime = model_Business.StopTime;
                //记录中包含场内停车场，解析json，保存场内停车场收费记录
                if (tc_ParkModel.ParentId == 0 && list_parkinginfo != null && list_parkinginfo.Count > 0)
                {
                    // Fee-query rows are matched by serial when there is one, else by plate, plus
                    // entry time, the same preference Save_BusinessByCarCode uses.
                    string Strwhere_Query = "";
                    if (!string.IsNullOrEmpty(model_Business.Serial))
                    {
                        Strwhere_Query = "Serial='" + EscapeSqlValue(model_Business.Serial) + "' and InTime='" + model_Business.InTime + "'";
                    }
                    else
                    {
                        Strwhere_Query = "CarCode='" + EscapeSqlValue(model_Business.CarCode) + "' and InTime='" + model_Business.InTime + "'";
                    }
                    var model_chargeQueryCost_list = bll_chargequerycost.GetModelList(Strwhere_Query);
                    if (model_chargeQueryCost_list != null && model_chargeQueryCost_list.Count > 0)
                    {
                        bool isSave = false;
                        // Only the first matching query row's Content is split into segments, each
                        // with its own entry and exit time, rule, lot and AmountMoney.
                        List<Content> Content_list = JsonConvert.DeserializeObject<List<Content>>(model_chargeQueryCost_list[0].Content);
                        if (Content_list != null && Content_list.Count > 0)
                        {
                            //非直连计费插入
                            if (model_Business.RealChargeAmount == 0)
                            {
                                // With nothing paid, every segment is written as fully reduced:
                                // ChargeMoney and ReductionAmount both equal its AmountMoney, and
                                // RealChargeAmount is 0.
                                foreach (var item in Content_list)
                                {
                                    model_chargerecordinfobyparkinglot.InTime = item.InTime;
                                    model_chargerecordinfobyparkinglot.ChargeRuleID = item.ChargeRuleID;
                                    model_chargerecordinfobyparkinglot.OutTime = item.OutTime;
                                    model_chargerecordinfobyparkinglot.ParkingLotID = item.ParkingLotID;
                                    model_chargerecordinfobyparkinglot.ChargeMoney = item.AmountMoney;
                                    model_chargerecordinfobyparkinglot.ReductionAmount = item.AmountMoney;
                                    model_chargerecordinfobyparkinglot.RealChargeAmount = 0;
                                    model_chargerecordinfobyparkinglot.StopTime = TimeClass.Get_StopTime(DateTime.Parse(model_chargerecordinfobyparkinglot.OutTime.ToString()), DateTime.Parse(model_chargerecordinfobyparkinglot.InTime.ToString()));
                                    bll_chargeRecordByPL.Add(model_chargerecordinfobyparkinglot);
                                    isSave = true;
                                }
                            }
                            else
                            {
                                // In the paid case the total reduction is shared out in proportion
                                // to each segment's AmountMoney and rounded to cents, and the last
                                // segment takes the remainder so the parts add up exactly.
                                // Example: ChargeMoney 30, reduction 10, segments of 10 and 20.
                                // The first gets round(10/30*10, 2) = 3.33 and pays 6.67; the last
                                // gets 10 - 3.33 = 6.67 and pays 13.33.
                                decimal lastloopcountMoney = 0;
                                for (int i = 0; i < Content_list.Count; i++)
                                {
                                    model_chargerecordinfobyparkinglot.InTime = Content_list[i].InTime;
                                    model_chargerecordinfobyparkinglot.ChargeRuleID = Content_list[i].ChargeRuleID;
                                    model_chargerecordinfobyparkinglot.OutTime = Content_list[i].OutTime;
                                    model_chargerecordinfobyparkinglot.ParkingLotID = Content_list[i].ParkingLotID;
                                    model_chargerecordinfobyparkinglot.ChargeMoney = Content_list[i].AmountMoney;
                                    if (i == Content_list.Count - 1)
                                        model_chargerecordinfobyparkinglot.ReductionAmount = model_Business.ReductionAmount - lastloopcountMoney;
                                    else
                                    {
                                        //按比例分摊减免金额
                                        model_chargerecordinfobyparkinglot.ReductionAmount = Math.Round(((Content_list[i].AmountMoney / model_Business.ChargeMoney) * model_Business.ReductionAmount) ?? 0, 2);
                                        lastloopcountMoney += model_chargerecordinfobyparkinglot.ReductionAmount ?? 0;
                                    }
                                    // A segment whose reduction share is larger than its own
                                    // amount would go negative; the next lines clamp that to 0
                                    // while its share stays counted in lastloopcountMoney.
                                    model_chargerecordinfobyparkinglot.RealChargeAmount = model_chargerecordinfobyparkinglot.ChargeMoney - model_chargerecordinfobyparkinglot.ReductionAmount;
                                    //负数归0
                                    if (model_chargerecordinfobyparkinglot.RealChargeAmount < 0 && model_chargerecordinfobyparkinglot.RealChargeAmount != null)
                                        model_chargerecordinfobyparkinglot.RealChargeAmount = 0;

                                    // Stay length is recomputed for each segment from its own exit
                                    // and entry time, not copied from the charge record.
                                    model_chargerecordinfobyparkinglot.StopTime = TimeClass.Get_StopTime(DateTime.Parse(model_chargerecordinfobyparkinglot.OutTime.ToString()), DateTime.Parse(model_chargerecordinfobyparkinglot.InTime.ToString()));
                                    bll_chargeRecordByPL.Add(model_chargerecordinfobyparkinglot);
                                    isSave = true;
                                }
                            }
                            if (isSave)
                            {
                                Util.LogFile.WriteLogMessage("【场中场区域明细】保存成功，查询表存在，Content=" + model_chargeQueryCost_list[0].Content);
                            }
                        }
                        // Every query row matched for this stay is deleted, even when its Content
                        // held no segments, and rows whose QueryTime is more than 30 days old are
                        // purged in the same pass.
                        foreach (var item in model_chargeQueryCost_list)
                        {
                            bll_chargequerycost.Delete(item.RecordId);
                        }
                        var WhereDate = " QueryTime <'" + DateTime.Now.AddDays(-30) + "'";
                        var model_chargeQueryCost_list_expire = bll_chargequerycost.GetModelList(WhereDate);
                        if (model_chargeQueryCost_list_expire != null && model_chargeQueryCost_list_expire.Count > 0)
                        {
                            foreach (var item in model_chargeQueryCost_list_expire)
                            {
                                bll_chargequerycost.Delete(item.RecordId);
                            }
                        }
                    }
                    else
                    {
                        // An outer lot with no fee-query row for this stay gets one row covering
                        // the whole stay.
                        bll_chargeRecordByPL.Add(model_chargerecordinfobyparkinglot);
                        Util.LogFile.WriteLogMessage("【场中场区域明细】保存成功，查询表不存在，区域ID=" + model_chargerecordinfobyparkinglot.ParkingLotID);
                    }

                }
                else
                {
                    // A lot with a parent, or one without child lots, gets the single mirrored
                    // row.
                    bll_chargeRecordByPL.Add(model_chargerecordinfobyparkinglot);
                    Util.LogFile.WriteLogMessage("【外场区域明细】保存成功，区域ID:" + model_chargerecordinfobyparkinglot.ParkingLotID + ";区域名称:" + tc_ParkModel.ParkingLotName);
                }
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteLogMessage("保存区域收费记录异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// Collects photos for the plate from StartupPath\Deformity\&lt;today as
        /// yyyyMMdd&gt;\&lt;plate&gt;\, where the folder name must equal the plate exactly. A file
        /// is taken when the text after the first 'n' in its name starts with a yyyyMMddHHmmss
        /// stamp from the last five minutes; a file whose stamp cannot be read is taken anyway. The
        /// result lists paths relative to the startup folder, separated by ';'. It is empty when
        /// nothing matches or the day folder is missing, because GetDirectories then throws and the
        /// catch clears it.
        /// </summary>
        private string GetPicturePathName(string carcode)
        {
            string PicturePathName = "";
            try
            {
                string rootPath = Application.StartupPath;
                DateTime opDateTime = System.DateTime.Now;
                string path = "\\Deformity\\" + opDateTime.ToString("yyyyMMdd") + "\\";
                DirectoryInfo p = new DirectoryInfo(rootPath + path);
                DirectoryInfo[] dt = p.GetDirectories();
                foreach (var item in dt)
                {
                    if (item.Name == carcode)
                    {
                        var fileInfos = item.GetFiles();
                        foreach (var fi in fileInfos)
                        {
                            if (fi.Name.Contains("n"))
                            {
                                // Example: for a name made of 'pn', fourteen digits and '.jpg',
                                // the piece after 'n' starts with the digits, which are read as
                                // year, month, day, hour, minute and second. A piece shorter than
                                // fourteen characters makes Substring throw, so the catch below
                                // keeps that file.
                                string _fileTime = fi.Name.Split('n')[1];
                                try
                                {
                                    DateTime _jpgTime = Convert.ToDateTime(_fileTime.Substring(0, 4) + "-" + _fileTime.Substring(4, 2) + "-" + _fileTime.Substring(6, 2) + " " + _fileTime.Substring(8, 2) + ":" + _fileTime.Substring(10, 2) + ":" + _fileTime.Substring(12, 2));
                                    //图片时间在五分钟内
                                    if (_jpgTime > DateTime.Now.AddMinutes(-5))
                                    {
                                        PicturePathName = PicturePathName + path + carcode + "\\" + fi.Name + ";";
                                    }
                                }
                                catch
                                {
                                    PicturePathName = PicturePathName + path + carcode + "\\" + fi.Name + ";";
                                    continue;
                                }

                            }
                        }

                    }
                }
                if (PicturePathName != "")
                {
                    // Drops the trailing ';' left by the last appended path.
                    PicturePathName = PicturePathName.Substring(0, PicturePathName.Length - 1);
                }
            }
            catch (Exception ex)
            {
                PicturePathName = "";
                Util.LogFile.WriteLogMessage("获取图片路径失败，" + ex.ToString());
            }
            return PicturePathName;
        }

        #region 缴费牵涉到的规则和功能

        /// <summary>
        /// 保存包天分段计费记录
        /// </summary>
        /// <param name="CarCode">车牌</param>
        /// <param name="ChannelID">通道ID</param>
        /// <param name="InTime">进场时间</param>
        /// <param name="PayTime">缴费时间</param>
        /// <param name="ChargeRule" >计费规则</param>
        public void SaveOneDayChargeAmount(string Serial, string CarCode, int ChannelID, DateTime InTime, DateTime PayTime, int parkingLotId, int ChargeRule)
        {
            // Maintains the per-vehicle cap-tracking row for maximum fees per day or per period.
            // It sums what was paid and waived for this stay. For a vehicle with no row it adds
            // one. Otherwise it works out where the row's current window ends and calls
            // UpdateOneDayChargeInfoByMaxAmount, which either adds to the window total or starts a
            // new window. Errors are logged and swallowed.
            try
            {
                decimal ReductionCost = 0;//减免金额
                decimal NotChargeAmount = 0;//未找零金额
                List<DateTime> ListChargeTime = new List<DateTime>();//缴费时间的集合
                int OutAlertType = -1;
                string OutAlertMessage = string.Empty;
                decimal TempPreMoneyCharge = 0;//临时车预缴费
                // Only receivedcash, ReductionCost and TempPreMoneyCharge are used below; the
                // other out values are discarded.
                decimal receivedcash = Get_ReceivedCharegeByCarCode("", CarCode, parkingLotId, InTime, out ReductionCost, out NotChargeAmount, out ListChargeTime, out OutAlertType, out OutAlertMessage, out TempPreMoneyCharge, "", true);//已经收费的金额
                // This is the amount paid and waived for the stay. Prepaid money is subtracted
                // because it is already counted elsewhere. When the result is zero, no cap record
                // is written.
                decimal ChargeMoney = receivedcash + ReductionCost - TempPreMoneyCharge;
                Util.LogFile.WriteLogMessage("保存包天计费，查询已收金额：" + ChargeMoney);
                if (ChargeMoney == 0) return;
                // A stay recorded under the plate text 无车牌 keeps no cap row.
                if (CarCode == "无车牌") return;
                ACS_Parking.Model.tc_onedaychargeruleset model = bll_odcr.GetModelByChargeRule(ChargeRule);
                // When no cap rule set exists for the charge rule, or prepaid money exceeds the
                // rest so the net amount is negative, nothing is recorded.
                if (model != null && ChargeMoney > 0)
                {
                    //计算计费周期内使用的总天数，该计费周期内的天数和时段数
                    int stopday = 1; int stopcycle = 0;
                    TimeSpan ts = PayTime - InTime;
                    // Both counts round up. A 26-hour stay gives stopday 2, and with CycleDuration
                    // 12 it gives stopcycle ceil(26/12) = 3.
                    stopday = (int)Math.Ceiling(ts.TotalDays);//停车1.x天则为2天
                    stopcycle = (int)Math.Ceiling(ts.TotalHours / model.CycleDuration);
                    //判断该记录是否存在,读入标记,预防开多通道时，出场重复上传
                    string WhereStr = "";

                    if (!string.IsNullOrEmpty(Serial))
                        WhereStr = "Serial='" + EscapeSqlValue(Serial) + "'";
                    else
                        WhereStr = "CarCode='" + EscapeSqlValue(CarCode) + "'";

                    // There is one cap row per serial or plate with no entry-time filter, so the
                    // row carries totals across stays; only its first element is used.
                    List<tc_onedaychargeinfo> model_onedayinfo = bll_onedaycharge.GetModelList(WhereStr);
                    // A first payment creates the row with this stay's entry time as the window
                    // start and returns, with no cap comparison.
                    if (model_onedayinfo == null || model_onedayinfo.Count == 0)
                    {
                        //不存在则添加
                        bool isUpdateOneDayInfo = AddOneDayChargeInfo(Serial, CarCode, ChannelID, InTime, PayTime, ChargeMoney, stopday, stopcycle);
                        if (isUpdateOneDayInfo)
                            Util.LogFile.WriteLogMessage("添加一天最大收费金额信息成功：" + "车牌号：" + CarCode + " 进场时间：" + InTime + " 缴费金额：" + ChargeMoney);
                        else
                            Util.LogFile.WriteLogMessage("添加一天最大收费金额信息失败：" + "车牌号：" + CarCode + " 进场时间：" + InTime + " 缴费金额：" + ChargeMoney);
                        return;
                    }
                    var model_onedaychargeinfoNew = model_onedayinfo[0];
                    //获取规则中的金额上限
                    decimal ChargeMoneyMax = bll_chargerule.GetMaxChargeMoneyByChargeRule(ChargeRule > 1000 ? bll_chargerule.Get_ChildRuleByRule(ChargeRule) : ChargeRule);
                    //标记重新开始计费的时间
                    DateTime NewDayStartTime = DateTime.Now;
                    //标记
                    decimal LastChargeMoney = 0;
                    //按天分组计费规则和金额
                    if (model.ChargeCycle == "1")
                    {
                        try
                        {
                            // Cycle 1 ends the window at midnight after the row's last counted
                            // day. FistInTime at 10:00 on day D with StopDays 2 gives 23:59:59 on
                            // D+1 plus one second, which is 00:00 on D+2. The allowed total is the
                            // daily maximum times StopDays.
                            NewDayStartTime = DateTime.Parse(model_onedaychargeinfoNew.FistInTime.AddDays(model_onedaychargeinfoNew.StopDays - 1).ToShortDateString() + " 23:59:59").AddSeconds(1);
                        }
                        catch
                        {
                            // If that date-string round trip fails to parse, the window end falls
                            // back to FistInTime plus StopDays - 1 days at the same clock time.
                            NewDayStartTime = model_onedaychargeinfoNew.FistInTime.AddDays(model_onedaychargeinfoNew.StopDays - 1);
                        }
                        LastChargeMoney = ChargeMoneyMax * model_onedaychargeinfoNew.StopDays;
                    }
                    else if (model.ChargeCycle == "2")
                    {
                        // Cycle 2 counts rolling 24-hour days from FistInTime, so FistInTime 10:00
                        // with StopDays 2 ends the window at 10:00 two days later.
                        NewDayStartTime = model_onedaychargeinfoNew.FistInTime.AddDays(model_onedaychargeinfoNew.StopDays);
                        LastChargeMoney = ChargeMoneyMax * model_onedaychargeinfoNew.StopDays;
                    }
                    //按时分段计费
                    else if (model.ChargeCycle == "3")
                    {
                        //计算时段的总时间
                        int TotalCycleduration = model_onedaychargeinfoNew.StopCycles * model.CycleDuration;
                        //获取时段开始的时间
                        NewDayStartTime = model_onedaychargeinfoNew.FistInTime.AddHours(TotalCycleduration);
                        // Cycle 3 counts periods of CycleDuration hours. StopCycles 3 with
                        // CycleDuration 8 ends the window 24 hours after FistInTime, and the
                        // allowed total is CycleMaxAmount times 3.
                        LastChargeMoney = model.CycleMaxAmount * model_onedaychargeinfoNew.StopCycles;
                    }
                    Util.LogFile.WriteLogMessage("开始更新" + (model.ChargeCycle == "1" ? "0-24点计费算法" : "时段计费") + "；缴费方式：" + (model.ChargeType == "1" ? "单次封顶免费" : "累计封顶免费") + ";上次收费的最大金额：" + model_onedaychargeinfoNew.TotalChargeAmount);
                    // With ChargeType "1" and a running total below the allowed amount, InTime
                    // itself is passed as NewDayStartTime. Since InTime < InTime is false, the
                    // update takes its last branch and restarts the row from this stay. Otherwise
                    // the computed window end decides whether this payment adds to the total or
                    // opens a new window.
                    if (model.ChargeType == "1" && model_onedaychargeinfoNew.TotalChargeAmount < LastChargeMoney)//开启单次封顶且添加到最大值
                    {
                        //修改
                        UpdateOneDayChargeInfoByMaxAmount(Serial, CarCode, model_onedaychargeinfoNew, InTime, InTime, PayTime, ChargeMoney, stopday, stopcycle, model.CycleDuration);
                        return;
                    }
                    else
                    {
                        //修改
                        UpdateOneDayChargeInfoByMaxAmount(Serial, CarCode, model_onedaychargeinfoNew, InTime, NewDayStartTime, PayTime, ChargeMoney, stopday, stopcycle, model.CycleDuration);
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("保存一天收费记录的最大值异常：" + ex.ToString());
            }
        }

        /// <summary>
        /// 更新包天的已经收费的金额的信息
        /// </summary>
        /// <param name="CarCode">车牌</param>
        /// <param name="model_onedaychargeinfo">按天计算的实体类</param>
        /// <param name="InTime">进场时间</param>
        /// <param name="NewDayStartTime">更新的开始时间</param>
        /// <param name="PayTime">出场时间</param>
        /// <param name="ChargeAmount">本次已经收费的总计</param>
        /// <param name="StopDay">计算过的周期</param>
        /// <param name="StopCycle">停车时间</param>
        /// <param name="CycleDuration">时段长度</param>
        public bool UpdateOneDayChargeInfoByMaxAmount(string Serial, string CarCode, tc_onedaychargeinfo model_onedaychargeinfo, DateTime InTime, DateTime NewDayStartTime, DateTime PayTime, decimal ChargeAmount, int StopDay, int StopCycle = 0, int CycleDuration = 24, int? ChargeRuleId = null)
        {
            // Applies one payment to an existing cap row, saves it and returns the Update result.
            // There are three cases. If the stay began after FistInTime and both entry and payment
            // fall before NewDayStartTime, the amount is added. If it began inside the window but
            // was paid after its end, a new window opens at NewDayStartTime. Anything else,
            // including entry at or before FistInTime or a payment exactly at NewDayStartTime,
            // restarts the row from this stay with the given StopDay and StopCycle.
            var blret = false;
            try
            {
                if (InTime > model_onedaychargeinfo.FistInTime && InTime < NewDayStartTime && PayTime < NewDayStartTime)
                {
                    model_onedaychargeinfo.TotalChargeAmount = model_onedaychargeinfo.TotalChargeAmount + ChargeAmount;
                    model_onedaychargeinfo.PayTime = PayTime;
                }
                else if (InTime > model_onedaychargeinfo.FistInTime && InTime < NewDayStartTime && PayTime > NewDayStartTime)
                {
                    // The new window's counts cover only the part after its start. A payment 6
                    // hours after NewDayStartTime gives ceil(0.25) = 1 day and, with CycleDuration
                    // 24, 1 cycle; the total restarts at this payment's amount.
                    int newStopDays = (int)Math.Ceiling((PayTime - NewDayStartTime).TotalDays);
                    int newStopCycles = (int)Math.Ceiling((PayTime - NewDayStartTime).TotalHours / CycleDuration);
                    model_onedaychargeinfo.FistInTime = NewDayStartTime;
                    model_onedaychargeinfo.TotalChargeAmount = ChargeAmount;
                    model_onedaychargeinfo.PayTime = PayTime;
                    model_onedaychargeinfo.StopDays = newStopDays;
                    model_onedaychargeinfo.StopCycles = newStopCycles;
                }
                else
                {
                    model_onedaychargeinfo.FistInTime = InTime;
                    model_onedaychargeinfo.TotalChargeAmount = ChargeAmount;
                    model_onedaychargeinfo.PayTime = PayTime;
                    model_onedaychargeinfo.StopDays = StopDay;
                    model_onedaychargeinfo.StopCycles = StopCycle;
                }
                // An exception before or during Update leaves blret false.
                blret = bll_onedaycharge.Update(model_onedaychargeinfo);
                if (blret)
                    Util.LogFile.WriteLogMessage("更新包天最大收费金额信息成功：" + "车牌号：" + CarCode + " 进场时间：" + model_onedaychargeinfo.FistInTime + " 缴费金额：" + ChargeAmount);
                else
                    Util.LogFile.WriteLogMessage("更新包天最大收费金额信息失败：" + "车牌号：" + CarCode + " 进场时间：" + model_onedaychargeinfo.FistInTime + " 缴费金额：" + ChargeAmount);
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("修改包天记录表中的车辆信息异常：" + ex.ToString());
            }
            return blret;
        }


        /// <summary>
        /// 添加一条包天收费记录
        /// </summary>
        /// <param name="CarCode">车牌</param>
        /// <param name="ChannelID">通道id</param>
        /// <param name="InTime">进场时间</param>
        /// <param name="PayTime">缴费时间</param>
        /// <param name="ChargeAmount">缴费金额</param>
        /// <param name="StopDay">计费周期的数量</param>
        /// <param name="StopCycle">时段的数量</param>
        public bool AddOneDayChargeInfo(string Serial, string CarCode, int ChannelID, DateTime InTime, DateTime PayTime, decimal ChargeAmount, int StopDay, int StopCycle = 0)
        {
            // Creates the first cap row for a serial or plate, with the stay's entry time as
            // FistInTime and the window counts from the caller. Returns false if Add fails or
            // throws.
            var blret = false;
            try
            {
                tc_onedaychargeinfo model_oneday = new tc_onedaychargeinfo();
                model_oneday.CarCode = CarCode;
                model_oneday.Serial = Serial;
                model_oneday.ChannelId = ChannelID;
                model_oneday.FistInTime = InTime;
                model_oneday.TotalChargeAmount = ChargeAmount;
                model_oneday.PayTime = PayTime;
                model_oneday.StopDays = StopDay;
                model_oneday.StopCycles = StopCycle;
                model_oneday.CreateTime = DateTime.Now;
                blret = bll_onedaycharge.Add(model_oneday);
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("添加包天用户信息异常：" + ex.ToString());
            }
            return blret;
        }

        /// <summary>
        /// Saves a non-cash payment once per NotCashPayCode and returns the new row ID, or 0 when
        /// that code already exists. There is no catch here, so database errors reach the caller;
        /// AddBillDataRecord wraps its call in its own try.
        /// </summary>
        public int Save_NotCashPayInfo(string CarCode, DateTime InTm, string NotCashPayCode, decimal NotCashPayAmount, int PayType, int InRecordId, int OperatorId, DateTime AddTime, string Note, bool Flag)
        {
            var ret = 0;
            ACS_Parking.BLL.tc_notcashpayinfo bll = new ACS_Parking.BLL.tc_notcashpayinfo();
            if (!bll.IsExistsByNotCashPayCode(NotCashPayCode))
            {
                ACS_Parking.Model.tc_notcashpayinfo model = new ACS_Parking.Model.tc_notcashpayinfo();
                model.CarCode = CarCode;
                model.InTm = InTm;
                model.NotCashPayCode = NotCashPayCode;
                model.NotCashPayAmount = NotCashPayAmount;
                model.PayType = PayType;
                model.InRecordId = InRecordId;
                model.OperatorId = OperatorId;
                model.AddTime = AddTime;
                model.Note = Note;
                model.Flag = Flag;
                ret = bll.Add(model);
            }
            else
            {
                Util.LogFile.WriteLogMessage(NotCashPayCode + "保存非现金缴费记录失败，存在该单号");
            }
            return ret;
        }
        #endregion
        #region 小额支付
        public string GetReductionNameByMallConsumerReliefModelList(string oldReductionName, List<MallConsumerReliefModel> MallConsumerReliefModelList)
        {
            string reductionName = oldReductionName;
            try
            {
                if (MallConsumerReliefModelList != null && MallConsumerReliefModelList.Count > 0)
                {
                    tc_Charge_JM model = new tc_Charge_JM();
                    if (!string.IsNullOrEmpty(reductionName))
                    {
                        // An old name without '@' throws on [1] before reductionName is changed,
                        // so the catch returns the old name as it was.
                        string oldJMkind = reductionName.Split('@')[1];
                        reductionName = reductionName.Split('@')[0];
                        if (!string.IsNullOrEmpty(reductionName))
                        {
                            reductionName += ",";
                            for (int i = 0; i < MallConsumerReliefModelList.Count; i++)
                            {
                                if ((i + 1) != MallConsumerReliefModelList.Count) reductionName += MallConsumerReliefModelList[i].JMTypeName + ","; else reductionName += MallConsumerReliefModelList[i].JMTypeName;
                            }
                            reductionName = reductionName + "@" + oldJMkind;
                        }
                        else
                        {
                            for (int i = 0; i < MallConsumerReliefModelList.Count; i++)
                            {
                                if ((i + 1) != MallConsumerReliefModelList.Count) reductionName += MallConsumerReliefModelList[i].JMTypeName + ","; else reductionName += MallConsumerReliefModelList[i].JMTypeName;
                            }
                            model = blltc_Charge_JM.GetModel(MallConsumerReliefModelList[MallConsumerReliefModelList.Count - 1].JMTypeID);
                            if (model != null)
                            {
                                reductionName = reductionName + "@" + model.JMKind;
                            }
                            else
                            {
                                reductionName += "@2";
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < MallConsumerReliefModelList.Count; i++)
                        {
                            if ((i + 1) != MallConsumerReliefModelList.Count) reductionName += MallConsumerReliefModelList[i].JMTypeName + ","; else reductionName += MallConsumerReliefModelList[i].JMTypeName;
                        }
                        model = blltc_Charge_JM.GetModel(MallConsumerReliefModelList[MallConsumerReliefModelList.Count - 1].JMTypeID);
                        if (model != null)
                        {
                            reductionName = reductionName + "@" + model.JMKind;
                        }
                        else
                        {
                            reductionName += "@2";
                        }
                    }
                }
            }
            catch (Exception er)
            {
                Util.LogFile.WriteErrorLogMessage("处理减免名称异常！" + er.ToString());
            }
            return reductionName;
        }

        /// <summary>
        /// Overload that takes the identity fields from an entry record; a null entry record writes
        /// nothing.
        /// </summary>
        public void AddJMRecordsByMallConsumerReliefModelList(tc_usercrdtm_in model_crdtmIn, List<MallConsumerReliefModel> MallConsumerReliefModelList, DateTime OperatorDate, int chargeRecordID, decimal chargeMoney, int DeviceId)
        {
            if (model_crdtmIn != null)
            {
                AddJMRecordsByMallConsumerReliefModelList(model_crdtmIn.UserName, model_crdtmIn.Serial, model_crdtmIn.CarCode, model_crdtmIn.Crdtm, model_crdtmIn.ChargeRuleID, MallConsumerReliefModelList, OperatorDate, chargeRecordID, chargeMoney, DeviceId);
            }
        }

        /// <summary>
        /// Saves the detail behind each relief used on a payment. Every item gets a JM record, kind
        /// 203 also gets a coupon record, and kinds accepted by blltc_Charge_JM.IsXBJM get a
        /// write-off record linked through chargeRecordID.
        /// </summary>
        public void AddJMRecordsByMallConsumerReliefModelList(string userName, string serial, string carCode, System.DateTime inTime, int chargeRuleID, List<MallConsumerReliefModel> MallConsumerReliefModelList, DateTime OperatorDate, int chargeRecordID, decimal chargeMoney, int DeviceId)
        {
            try
            {
                if (MallConsumerReliefModelList != null && MallConsumerReliefModelList.Count > 0)
                {
                    // Discount rates of 10 or more are stored as 0. An exception for one item ends
                    // in the outer catch, so the remaining items in the list are not written.
                    foreach (var item in MallConsumerReliefModelList)
                    {
                        bool blRet = false;
                        //保存减免记录
                        blRet = blltc_Charge_JMRecord.AddModel("",userName, serial, carCode, inTime, item.JMKind,item.DeviceSysID,DeviceId, item.JMTypeID, item.JMMoney,
                        item.JMTime, item.JMDiscountRate >= 10 ? 0 : item.JMDiscountRate, item.JMMoneyLY, item.JMNumber, item.JMOperatorID.ToString(), OperatorDate);
                        Util.LogFile.WriteLogMessage("保存减免记录：" + item.JMTypeName + (blRet ? "成功" :"失败"));
                        //停车券
                        if (item.JMKind == 203)
                        {
                            blRet = AddCouponReliefRecordByMallConsumerReliefModel(userName, serial, carCode, inTime, chargeRuleID, item, OperatorDate);
                            Util.LogFile.WriteLogMessage("保存停车券：" + item.JMNumber + (blRet ? "成功" : "失败"));
                        }
                        if (blltc_Charge_JM.IsXBJM(item.JMKind))
                        {
                            // The charge is passed in whole cents: 12.34 becomes 1234, and any
                            // fraction below a cent is cut off by the int cast.
                            blRet = OperateDiscountClass.SaveXBDiscountWriteOffRecord(chargeRecordID, OperatorDate, (int)(chargeMoney * 100), item, carCode);
                            Util.LogFile.WriteLogMessage("行呗优惠券保存核销记录：" + item.JMNumber + (blRet ? "成功" : "失败"));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("保存各类优惠券记录,异常" + ex.ToString());
            }
        }

        /// <summary>
        ///  添加停车券券减免记录
        /// </summary>
        /// <param name="userName">用户名</param>
        /// <param name="serial">卡号</param>
        /// <param name="carCode">车牌</param>
        /// <param name="inTime">入场时间</param>
        /// <param name="mallConsumerReliefModel">一个折扣信息实体</param>
        /// <param name="OperatorDate">操作时间</param>
        private bool AddCouponReliefRecordByMallConsumerReliefModel(string userName, string serial, string carCode, DateTime inTime, int chargeRuleID, MallConsumerReliefModel mallConsumerReliefModel, DateTime OperatorDate)
        {
            // Maps one relief to a coupon usage row: JMNumber becomes the coupon code, JMTime the
            // amounts field, and the operator name is looked up from JMOperatorID. Returns false
            // on null input or any exception.
            bool blRet = false;
            try
            {
                if (mallConsumerReliefModel != null)
                {
                    ACS_Parking.BLL.pb_operator blloperator = new ACS_Parking.BLL.pb_operator();
                    ACS_Parking.BLL.tc_discountcouponrecords blltc_discountcouponrecords = new ACS_Parking.BLL.tc_discountcouponrecords();
                    ACS_Parking.Model.tc_discountcouponrecords tc_Discountcouponrecords = new ACS_Parking.Model.tc_discountcouponrecords();
                    tc_Discountcouponrecords.username = userName;
                    tc_Discountcouponrecords.serial = serial;
                    tc_Discountcouponrecords.deptid = mallConsumerReliefModel.DeptID;
                    tc_Discountcouponrecords.carcode = carCode;
                    tc_Discountcouponrecords.intime = inTime;
                    tc_Discountcouponrecords.chargeruleid = chargeRuleID;
                    tc_Discountcouponrecords.devicesysid = mallConsumerReliefModel.DeviceSysID;
                    tc_Discountcouponrecords.discountroleid = mallConsumerReliefModel.DiscountRoleID;
                    tc_Discountcouponrecords.discountcode = mallConsumerReliefModel.JMNumber;
                    tc_Discountcouponrecords.amounts = mallConsumerReliefModel.JMTime;
                    tc_Discountcouponrecords.createuserid = mallConsumerReliefModel.JMOperatorID.ToString();
                    tc_Discountcouponrecords.createusername = blloperator.Get_OperatorName(mallConsumerReliefModel.JMOperatorID.ToString());
                    tc_Discountcouponrecords.createdate = OperatorDate;
                    tc_Discountcouponrecords.ReductionName = mallConsumerReliefModel.DiscountRoleName;
                    blRet = blltc_discountcouponrecords.Add(tc_Discountcouponrecords);
                }
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage("添加停车券券减免记录,异常" + ex.ToString());
            }
            return blRet;
        }
        #endregion

        #region 【最大颗粒度业务】
        /// <summary>
        /// 【重构方法】根据封装的缴费信息和减免集合计算费用
        /// </summary>
        /// <param name="carChargeData"></param>
        /// <param name="modeltc_usercrdtm_in"></param>
        public void CalcCarChargeData(ref CommonData.CarChargeData carChargeData, out tc_usercrdtm_in modeltc_usercrdtm_in)
        {
            // Fills in the receivable amount, relief amount and amount to pay for a stay and
            // writes them back into carChargeData. It needs a plate and an entry time and finds
            // the entry record by them. When none is found, carChargeData is left as it was and
            // modeltc_usercrdtm_in is null. Unlike the savers below, it rethrows after logging.
            modeltc_usercrdtm_in = null;
            try
            {
                if (carChargeData != null && !string.IsNullOrEmpty(carChargeData.carCodeIn) && carChargeData.inTime != null)
                {
                    string carCode = carChargeData.carCodeIn;
                    DateTime? inTime = carChargeData.inTime;
                    DateTime outTime = carChargeData.outTime;
                    int rolecode = carChargeData.chargeRuleID;
                    DateTime payTime = carChargeData.payTime;
                    decimal chargeMoney = carChargeData.chargeMoney;
                    decimal paidMoney = carChargeData.paidMoney;
                    decimal jmMoney = carChargeData.JMMoney;

                    decimal receivedAmount = carChargeData.ReceivedAmount;
                    decimal reductionCost = carChargeData.ReductionCost;
                    decimal notCharge = carChargeData.NotCharge;

                    List<DateTime> listTime = carChargeData.ListChargeTime;
                    List<MallConsumerReliefModel> mallConsumerReliefModelList = carChargeData.MallConsumerReliefModelList;

                    modeltc_usercrdtm_in = blltc_usercrdtm_in.GetModelByCarCodeAndTime(carCode, inTime.Value);
                    if (modeltc_usercrdtm_in != null)
                    {
                        // The caller's rule replaces the entry record's rule on this loaded object
                        // before the stay is priced.
                        modeltc_usercrdtm_in.ChargeRuleID = rolecode;
                        // A charge of zero or less is treated as not yet priced, so the receivable
                        // amount is computed for payTime.
                        if (chargeMoney <= 0)
                        {
                            chargeMoney = GetReceivableAmount(modeltc_usercrdtm_in, payTime, 0);
                        }
                        if (mallConsumerReliefModelList != null && mallConsumerReliefModelList.Count > 0)
                        {
                            // Relief is computed against what the stay has already settled
                            // (received plus earlier reductions), and the call may change the
                            // relief list. The amount to pay never drops below zero: a charge of
                            // 20 with relief of 25 gives 0. Without reliefs, jmMoney and paidMoney
                            // keep the caller's values.
                            jmMoney = GetJMMoneyByMallConsumerReliefModelList(modeltc_usercrdtm_in, chargeMoney, receivedAmount + reductionCost, payTime, ref mallConsumerReliefModelList);
                            paidMoney = CalculateClass.Max(chargeMoney - jmMoney, 0);
                        }
                        carChargeData.chargeMoney = chargeMoney;
                        carChargeData.paidMoney = paidMoney;
                        carChargeData.JMMoney = jmMoney;
                        carChargeData.MallConsumerReliefModelList = mallConsumerReliefModelList;
                    }
                }
            }
            catch (Exception e)
            {
                Util.LogFile.WriteErrorLogMessage("根据封装的缴费信息和减免集合计算费用异常" + e.ToString());
                throw;
            }
        }

        /// <summary>
        /// 【重构主题方法】根据封装的账单信息(CarChargeData)保存收费记录
        /// </summary>
        /// <param name="carChargeData">账单数据</param>
        /// <param name="sureChargeData">缴费数据</param>
        public bool AddCarChargeDataRecord(CommonData.CarChargeData carChargeData, ref CommonData.SureChargeData sureChargeData)
        {
            // Bridges CarChargeData to AddBillDataRecord. Identity and the charge rule come from
            // the entry record found by plate and entry time, and the amounts come from
            // carChargeData. On success the cash and non-cash record IDs are copied back into
            // carChargeData. A null inTime throws in the cast and is logged, giving false.
            bool iRet = false;
            try
            {
                if (carChargeData != null && sureChargeData != null)
                {
                    string carCodeIn = carChargeData.carCodeIn;
                    DateTime inTime = (DateTime)carChargeData.inTime;
                    tc_usercrdtm_in modeltc_usercrdtm_in = blltc_usercrdtm_in.GetModelByCarCodeAndTime(carCodeIn, inTime);
                    if (modeltc_usercrdtm_in != null)
                    {
                        var userName = modeltc_usercrdtm_in.UserName;
                        var serial = modeltc_usercrdtm_in.Serial;
                        var carCode = modeltc_usercrdtm_in.CarCode;
                        var crdtm = modeltc_usercrdtm_in.Crdtm;
                        var chargeRuleID = modeltc_usercrdtm_in.ChargeRuleID;
                        var payTime = carChargeData.payTime;
                        // With no last exit time, AddBillDataRecord uses a date before 2000, which
                        // Save_BusinessByCarCode does not copy into the record.
                        DateTime? lastOutTime = null;
                        var chargeMoney = carChargeData.chargeMoney;
                        var paidMoney = carChargeData.paidMoney;
                        var JMMoney = carChargeData.JMMoney;
                        var mallConsumerReliefModelList = carChargeData.MallConsumerReliefModelList;
                        CommonData.BillData billData = new CommonData.BillData(userName, serial, carCode, crdtm, chargeRuleID, payTime, lastOutTime, chargeMoney, paidMoney, JMMoney, mallConsumerReliefModelList);
                        if (iRet = AddBillDataRecord(billData, ref sureChargeData))
                        {
                            carChargeData.cashChargeRecordID = billData.cashChargeRecordID;
                            carChargeData.notCashChargeRecordID = billData.notCashChargeRecordID;
                        }
                    }
                    else
                    {
                        Util.LogFile.WriteLogMessage("根据封装的缴费信息(CarChargeData)保存收费记录：" + carCodeIn + ";" + inTime + "；未找到对应的场内记录实体");
                    }
                }
                else
                {
                    Util.LogFile.WriteLogMessage("根据封装的缴费信息(CarChargeData)保存收费记录：错误的入参");
                }
            }
            catch (Exception e)
            {
                Util.LogFile.WriteErrorLogMessage("根据封装的缴费信息(CarChargeData)保存收费记录：异常" + e.ToString());
            }
            return iRet;
        }

        /// <summary>
        /// 【重构主题方法】根据封装的账单信息(账单)保存收费记录
        /// </summary>
        /// <param name="billData">账单数据</param>
        /// <param name="sureChargeData">缴费数据</param>
        /// <returns></returns>
        public bool AddBillDataRecord(CommonData.BillData billData, ref CommonData.SureChargeData sureChargeData)
        {
            // Turns one bill into charge records. A zero bill writes one reduction-only record.
            // Otherwise a cash part and a non-cash part are saved as separate records, and the
            // reduction goes on the non-cash record whenever there is one, else on the cash
            // record. Relief detail records are added next to the record holding the reduction,
            // and only when that record was newly inserted. The resulting IDs are written to
            // sureChargeData and billData only on success.
            bool iRet = false;
            try
            {
                // The bill must balance exactly: paidMoney must equal cashAmount plus
                // notCashAmount, as in 15 = 5 + 10. A mismatch or null input is logged as wrong
                // input and returns false without saving.
                if (billData != null && sureChargeData != null && billData.paidMoney == sureChargeData.cashAmount + sureChargeData.notCashAmount)
                {
                    string userName = billData.userName;
                    string serial = billData.serial;
                    string carCode = billData.carCode;
                    DateTime inTime = billData.inTime;
                    DateTime payTime = billData.payTime;
                    DateTime lastOutTime = billData.lastOutTime != null ? (DateTime)billData.lastOutTime : DateTime.Parse("1999-01-01");
                    int chargeRuleID = billData.chargeRuleID;
                    decimal chargeMoney = billData.chargeMoney;
                    decimal paidMoney = billData.paidMoney;
                    decimal jmMoney = billData.JMMoney;
                    List<MallConsumerReliefModel> mallConsumerReliefModelList = billData.MallConsumerReliefModelList;
                    int operatorID = sureChargeData.operatorID;
                    int chargeType = (int)sureChargeData.chargeType;
                    int channelID = sureChargeData.channelID;
                    int parkingLotID = sureChargeData.parkingLotID;
                    int deviceID = sureChargeData.deviceID;
                    decimal cashAmount = sureChargeData.cashAmount;
                    decimal notCashAmount = sureChargeData.notCashAmount;
                    string notCashTradeNo = sureChargeData.notCashTradeNo;
                    int notCashChargeSourse = sureChargeData.notCashChargeSourse;
                    int chargeTypeNew = sureChargeData.chargeTypeNew;
                    int notCashChargeSourseNew = sureChargeData.notCashChargeSourseNew;
                    string invoice_trade_no = sureChargeData.invoice_trade_no;
                    string extend_info = sureChargeData.extend_info;
                    string paytradeNo = sureChargeData.paytradeNo;
                    string reductionName = string.Empty;
                    int cashChargeRecordID = 0;
                    int notCashChargeRecordID = 0;
                    int notCashPayInfoRecordID = 0;
                    // The reduction name is built from the relief list alone, as name1,name2@kind.
                    if (mallConsumerReliefModelList != null && mallConsumerReliefModelList.Count > 0)
                    {
                        reductionName = GetReductionNameByMallConsumerReliefModelList(string.Empty, mallConsumerReliefModelList);
                    }
                    // Nothing to pay gives a single record with zero paid, the relief amount as
                    // both ChargeMoney and ReductionAmount, and the non-cash source code as its
                    // source.
                    if (paidMoney == 0)
                    {
                        ChargeClassModelEx chargeClassModelEx = new ChargeClassModelEx();
                        chargeClassModelEx.DeviceId = deviceID;  //设备ID
                        chargeClassModelEx.LastOutTime = lastOutTime;//上次出场时间

                        chargeClassModelEx.IsInner = true;
                        chargeClassModelEx.ChargeSource = notCashChargeSourse.ToString();
                        chargeClassModelEx.ChargeTypeNew = chargeTypeNew;
                        chargeClassModelEx.ChargeSourceNew = notCashChargeSourseNew.ToString();
                        chargeClassModelEx.InvoiceStatus = ConfigInfo.IsDefultInvoice ? 1 : 0;
                        chargeClassModelEx.InvoiceType = 2;
                        chargeClassModelEx.invoice_trade_no = invoice_trade_no;
                        chargeClassModelEx.extend_info = extend_info;
                        chargeClassModelEx.paytradeNo = paytradeNo;
                        iRet = Save_BusinessByCarCode(0, 0, jmMoney, reductionName, payTime, carCode, operatorID, chargeType, channelID, parkingLotID, inTime
                            , chargeRuleID, TimeClass.Get_StopTime(payTime, inTime), "", jmMoney, 0, 0, chargeClassModelEx, serial);
                        cashChargeRecordID = chargeClassModelEx.BusinessId;
                        if (!chargeClassModelEx.isExistsRecord)
                        {
                            AddJMRecordsByMallConsumerReliefModelList(userName, serial, carCode, inTime, chargeRuleID, mallConsumerReliefModelList, payTime, chargeClassModelEx.BusinessId, chargeMoney, deviceID);
                        }
                    }
                    else
                    {
                        bool isRightBill = true;
                        int cashChargeRecordID4OnBillFail = 0;
                        if (cashAmount != 0)
                        {
                            DateTime cashPayTime = payTime;
                            if (notCashAmount != 0)
                            {
                                // When both parts exist, the cash record is dated one second
                                // before payTime, so the two records never share a ChargeTime, one
                                // of the values Save_BusinessByCarCode's existing-record lookup is
                                // passed.
                                cashPayTime = cashPayTime.AddSeconds(-1);
                            }
                            ChargeClassModelEx chargeClassModelEx = new ChargeClassModelEx();
                            chargeClassModelEx.DeviceId = deviceID;  //设备ID
                            chargeClassModelEx.LastOutTime = lastOutTime;//上次出场时间

                            chargeClassModelEx.IsInner = true;
                            chargeClassModelEx.InvoiceStatus = ConfigInfo.IsDefultInvoice ? 1 : 0;
                            chargeClassModelEx.InvoiceType = 2;
                            // With a non-cash part to follow, the cash record carries only the
                            // cash amount; the reduction and the relief records go on the non-cash
                            // record.
                            if (notCashAmount != 0)
                            {
                                chargeClassModelEx.paytradeNo = paytradeNo;
                                isRightBill = Save_BusinessByCarCode(0, cashAmount, 0, "", cashPayTime, carCode, operatorID, chargeType, channelID, parkingLotID, inTime
                                , chargeRuleID, TimeClass.Get_StopTime(cashPayTime, inTime), "", cashAmount, 0, 0, chargeClassModelEx, serial);
                            }
                            else
                            {
                                chargeClassModelEx.paytradeNo = string.Empty;
                                isRightBill = Save_BusinessByCarCode(0, cashAmount, jmMoney, reductionName, cashPayTime, carCode, operatorID, chargeType, channelID, parkingLotID, inTime
                                , chargeRuleID, TimeClass.Get_StopTime(cashPayTime, inTime), "", cashAmount + jmMoney, 0, 0, chargeClassModelEx, serial);
                                if (!chargeClassModelEx.isExistsRecord)
                                {
                                    AddJMRecordsByMallConsumerReliefModelList(userName, serial, carCode, inTime, chargeRuleID, mallConsumerReliefModelList, payTime, chargeClassModelEx.BusinessId, chargeMoney, deviceID);
                                }
                            }
                            // The cash ID is kept separately so it can be deleted if the non-cash
                            // record then fails.
                            cashChargeRecordID4OnBillFail = cashChargeRecordID = chargeClassModelEx.BusinessId;
                        }
                        if (isRightBill)
                        {
                            if (notCashAmount != 0)
                            {
                                try
                                {
                                    // The non-cash payment row links to the entry record's ID. If
                                    // saving it throws, the error is logged and the charge record
                                    // is still written with PayRecordId 0.
                                    int recordID = blltc_usercrdtm.Get_InIDByCarCodeAndTime(carCode, inTime);
                                    notCashPayInfoRecordID = Save_NotCashPayInfo(carCode, inTime, notCashTradeNo, notCashAmount, notCashChargeSourse, recordID, operatorID, payTime, string.Empty, true);
                                }
                                catch (Exception e)
                                {
                                    Util.LogFile.WriteErrorLogMessage("根据封装的账单信息(账单)保存收费记录：保存非现金缴费记录异常" + e.ToString());
                                }
                                // The non-cash record takes its source codes, trade numbers and
                                // invoice data from sureChargeData, and PayRecordId from the
                                // payment row saved just above.
                                ChargeClassModelEx chargeClassModelEx = new ChargeClassModelEx();
                                chargeClassModelEx.DeviceId = deviceID;  //设备ID
                                chargeClassModelEx.LastOutTime = lastOutTime;//上次出场时间
                                chargeClassModelEx.ChargeSource = notCashChargeSourse.ToString();
                                chargeClassModelEx.PayRecordId = notCashPayInfoRecordID;
                                chargeClassModelEx.ChargeTypeNew = chargeTypeNew;
                                chargeClassModelEx.ChargeSourceNew = notCashChargeSourseNew.ToString();

                                chargeClassModelEx.IsInner = true;
                                chargeClassModelEx.InvoiceStatus = ConfigInfo.IsDefultInvoice ? 1 : 0;
                                chargeClassModelEx.InvoiceType = 2;
                                chargeClassModelEx.invoice_trade_no = invoice_trade_no;
                                chargeClassModelEx.extend_info = extend_info;
                                chargeClassModelEx.paytradeNo = paytradeNo;
                                // Example: paying 15 as 5 cash and 10 non-cash with 3 relief gives
                                // a cash record of 5 at payTime minus one second, and a non-cash
                                // record paying 10 with reduction 3 and ChargeMoney 13.
                                if (Save_BusinessByCarCode(0, notCashAmount, jmMoney, reductionName, payTime, carCode, operatorID, chargeType, channelID, parkingLotID, inTime
                                    , chargeRuleID, TimeClass.Get_StopTime(payTime, inTime), "", notCashAmount + jmMoney, 0, 0, chargeClassModelEx, serial))
                                {
                                    notCashChargeRecordID = chargeClassModelEx.BusinessId;
                                    if (!chargeClassModelEx.isExistsRecord)
                                    {
                                        AddJMRecordsByMallConsumerReliefModelList(userName, serial, carCode, inTime, chargeRuleID, mallConsumerReliefModelList, payTime, chargeClassModelEx.BusinessId, chargeMoney, deviceID);
                                    }
                                    iRet = true;
                                }
                                else //保存第二条收费记录失败，回退第一条收费记录
                                {
                                    // If the non-cash record fails, the cash record saved earlier
                                    // is deleted and the method returns false.
                                    if (cashChargeRecordID4OnBillFail > 0)
                                        bll_chargerecordinfo.Delete(cashChargeRecordID4OnBillFail);
                                }
                            }
                            else
                            {
                                // For a cash-only bill, success is the result of the cash save.
                                iRet = true;
                            }
                        }
                    }
                    //保存成功，计费变化；
                    if (iRet)
                    {
                        // IDs are written out only on success, so on failure the caller's
                        // sureChargeData keeps its earlier values.
                        sureChargeData.cashChargeRecordID = cashChargeRecordID;
                        sureChargeData.notCashChargeRecordID = notCashChargeRecordID;
                        sureChargeData.notCashPayInfoRecordID = notCashPayInfoRecordID;

                        billData.cashChargeRecordID = cashChargeRecordID;
                        billData.notCashChargeRecordID = notCashChargeRecordID;
                    }
                }
                else
                {
                    Util.LogFile.WriteLogMessage("根据封装的账单信息(BillData)保存收费记录：错误的入参");
                }
            }
            catch (Exception e)
            {
                Util.LogFile.WriteErrorLogMessage("根据封装的账单信息(BillData)保存收费记录：异常" + e.ToString());
            }
            return iRet;
        }
        #endregion

        #region 【下条方法】保存场中预缴记录
        /// <summary>
        /// 保存场中预缴记录
        /// </summary>
        /// <param name="serial"></param>
        /// <param name="carCode"></param>
        /// <param name="InTime"></param>
        /// <param name="ChargeTime"></param>
        public bool Save_PreBusiness(string serial, string carCode, string carCode2, DateTime InTime,int ChargeRuleId, DateTime ChargeTime, decimal usedPreMoney, int ChannelID, int parkingLotID, string StopTime,int adjustSecond)
        {
            // Converts a stay's usable prepayments into charge records at exit. usedPreMoney is
            // the part applied to the fee, and any excess within a group becomes a change record
            // plus a change entry with a QR code. Returns true when there is nothing to convert or
            // every record is saved. Returns false when prepayments total less than usedPreMoney,
            // a save fails or anything throws, and then the prepayments are not marked used.
            try
            {
                List<tc_chargerecordinfo_pre> pre_list = blltc_chargerecordinfo_pre.GetUsableModelList(serial, carCode, InTime, carCode2);
                if(pre_list != null && pre_list.Count>0)
                {
                    decimal payedMoney = pre_list.Sum(m => m.PreMoney);
                    Util.LogFile.WriteLogMessage(string.Format("保存预缴收费记录,卡号={0},车牌={1},进场时间={2},预缴金额={3},预缴使用金额={4}", serial,carCode, InTime, payedMoney, usedPreMoney));
                    if(payedMoney<usedPreMoney)
                    {
                        Util.LogFile.WriteLogMessage(string.Format("保存预缴收费记录,卡号={0},车牌={1},进场时间={2},金额比对异常", serial, carCode, InTime));
                        return false;
                    }
                    // Prepayments are grouped by type, source, device and operator so each group
                    // yields one payment record. Groups are used in order of their latest AddTime,
                    // oldest first.
                    var recordGroup = pre_list.GroupBy(c => new { c.ChargeType, c.ChargeSource, c.DeviceID, c.OperatorID }).Select(g => new { ChargeType = g.Key.ChargeType, ChargeSource = g.Key.ChargeSource, DeviceID = g.Key.DeviceID, OperatorID = g.Key.OperatorID, sumMoney = g.Sum(c => c.PreMoney), AddTime = g.Max(c => c.AddTime) }).OrderBy(m => m.AddTime);
                    // Each saved record is dated adjIndex seconds before ChargeTime. adjIndex
                    // starts at adjustSecond and grows by one per record, so the records from one
                    // exit get distinct, earlier times.
                    int adjIndex = adjustSecond;
                    decimal subPreMoney = usedPreMoney;
                    foreach (var gItem in recordGroup)
                    {
                        var chargeClassModelEx = new ChargeClassModelEx() { ChargeSource=gItem.ChargeSource, DeviceId= gItem.DeviceID, IsInner=true, InvoiceStatus=2 };
                        // Example: groups of 10 then 20 with usedPreMoney 25 give a payment of 10,
                        // then a payment of 15 plus change of 5. With usedPreMoney 5 they give a
                        // payment of 5 and change of 5; the second group then pays 0 and becomes
                        // change of 20.
                        var payMoney = Math.Min(subPreMoney, gItem.sumMoney);
                        if (payMoney>0)
                        {
                            var ret = Save_BusinessByCarCode(0, payMoney, 0, "", ChargeTime.AddSeconds(-adjIndex), carCode, gItem.OperatorID, gItem.ChargeType, ChannelID, parkingLotID, InTime,
                            ChargeRuleId, TimeClass.Get_StopTime(ChargeTime.AddSeconds(-adjIndex), InTime), "", payMoney, 0, 0, chargeClassModelEx, serial);
                            // A payment that is not saved leaves the prepayments unused.
                            if (!ret) return false;
                            adjIndex++;
                        }
                        // The change record is saved with AmountType 1001, the excess as its paid
                        // amount and ChargeMoney 0. It is followed by a change entry under a new
                        // GUID, whose QR URL is formatted from
                        // ConfigInfo.publicParam.xb_change_qrcode_url.
                        if(subPreMoney<gItem.sumMoney)
                        {
                            //找零
                            if (Save_BusinessByCarCode(1001, gItem.sumMoney - subPreMoney, 0, "", ChargeTime.AddSeconds(-adjIndex), carCode, gItem.OperatorID, gItem.ChargeType, ChannelID, parkingLotID, InTime,
                            ChargeRuleId, TimeClass.Get_StopTime(ChargeTime.AddSeconds(-adjIndex), InTime), "", 0, 0, 0, chargeClassModelEx, serial))
                            {
                                adjIndex++;
                                string guid = OperateDataClass.GetParkGUID();
                                // A failure writing the change entry is only logged; the charge
                                // records stay and the loop continues.
                                try
                                {
                                    // ChangeMoney is this group's leftover. The QR code URL embeds
                                    // the same GUID that identifies the change record.
                                    var result = blltc_chargerecordinfo_change.Add(new tc_chargerecordinfo_change() { AddTime = ChargeTime.AddSeconds(-adjIndex), CarCode = carCode, ChangeMoney = gItem.sumMoney - subPreMoney, GUID = guid, InTime = InTime, QRCode = string.Format(ConfigInfo.publicParam.xb_change_qrcode_url, guid), Serial = serial, Status = 0, BusinessId = chargeClassModelEx.BusinessId });
                                    if (result)
                                    {
                                        Util.LogFile.WriteLogMessage("保存找零记录成功,GUID=" + guid);
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Util.LogFile.WriteLogMessage("保存找零记录失败,GUID=" + guid + ";error=" + ex.ToString());
                                }
                            }
                            else
                            {
                                Util.LogFile.WriteLogMessage(string.Format("保存预找零收费记录失败,卡号={0},车牌={1},进场时间={2},金额={3}", serial, carCode, InTime, gItem.sumMoney - subPreMoney));
                                return false;
                            }
                        }
                        // Because the prepaid total was checked to cover usedPreMoney, subPreMoney
                        // reaches 0 once enough groups have been consumed and stays there.
                        subPreMoney -= payMoney;
                    }
                    // Every usable prepayment found is marked status 1, including groups turned
                    // entirely into change. The update result is only logged and does not change
                    // the return value.
                    long[] recordIDs = pre_list.Select(m => m.RecordID).ToArray();
                    bool upRet = blltc_chargerecordinfo_pre.UpdateStatusByRecordID(recordIDs, 1);//标记为已使用
                    Util.LogFile.WriteLogMessage(string.Format("更新预缴收费记录{0},{1}", string.Join(",", recordIDs), upRet ? "成功" : "失败"));
                }
                return true;
            }
            catch (Exception ex)
            {
                Util.LogFile.WriteErrorLogMessage(string.Format("保存预缴收费记录,卡号={0},车牌={1},进场时间={2},预缴使用金额={3},异常={4}", serial, carCode, InTime, usedPreMoney, ex.ToString()));
                return false;
            }
        }
        #endregion
    }
}
