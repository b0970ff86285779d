/*
 * Computes a parking fee for a ground lot (ParentId 0) that contains garages (its child lots). It
 * rebuilds the car's time in each lot from its in/out records since entry, charges each lot under
 * its own rule, and adds the results. Control flows from Get_TotalAmount, which applies whitelist
 * time windows, to MoneyByJudeFieldCharge, then to GetChargerecordinfoLst (fed by
 * GetUsercrdtmlist), then to GetMoney; on any failure it falls back to one-rule charging of the
 * whole stay. _jmStopTimeMinutes is set in Get_TotalAmount and read later, and GetMoney fills
 * _listContent, which SaveChargequerycost persists afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 场中场算费
    /// </summary>
    public class FieldCharge : AbstractCharge
    {
        /// <summary>
        /// Data access object that GetUsercrdtmlist uses to load this car's in/out records.
        /// </summary>
        ACS_Parking.BLL.tc_usercrdtm bll_usercrdtm = new ACS_Parking.BLL.tc_usercrdtm();
        /// <summary>
        /// Gate helper used for the whitelist window lookup (getMyType) and for the discount check
        /// in GetIsValidity.
        /// </summary>
        ACS_Parking.Commons.ValidationGateClass GateClass = new ACS_Parking.Commons.ValidationGateClass();
        /// <summary>
        /// Manual stop minutes from the latest Get_TotalAmount call. GetMoney uses them as the
        /// entry lot's free minutes, and any value above 0 stops the query result from being saved.
        /// </summary>
        protected double _jmStopTimeMinutes = 0;
        /// <summary>
        /// 
        /// </summary>
        /// <param name="_model_UserCrdtmIn"></param>
        /// <param name="_model_user"></param>
        /// <param name="_model_deptuser"></param>
        public FieldCharge(ACS_Parking.Model.tc_usercrdtm_in model_UserCrdtmIn, ACS_Parking.Model.tc_userinfo model_user, ACS_Parking.Model.view_deptuser model_deptuser)
            : base(model_UserCrdtmIn, model_user, model_deptuser)
        {
        }
        /// <summary>
        /// 算总费用
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <param name="model_chargerule"></param>
        /// <returns></returns>
        protected override decimal Get_TotalAmount(DateTime enter, DateTime leave, ACS_Parking.Model.tc_chargerule model_chargerule, double jmStopTimeMinutes = 0)
        {
            // Stored before any branch so that GetMoney and SaveChargequerycost see this call's
            // value.
            _jmStopTimeMinutes = jmStopTimeMinutes;
            decimal totalAmount = 0;
            // Whitelist windows are checked only for rule IDs below 1000; other rules go straight
            // to the normal path at the end.
            if (model_chargerule.ChargeRuleID < 1000)
            {
                if (new ACS_Parking.BLL.tc_usercarcodewhiteinfo().isWhite(_model_UserCrdtmIn.CarCode))
                {
                    DateTime start = DateTime.Now;
                    DateTime end = DateTime.Now;
                    // start and end are passed by ref and read below as the window bounds; they
                    // keep their initial value of now only if the call leaves them unchanged.
                    int myType = GateClass.getMyType(_model_UserCrdtmIn.CarCode, leave.ToString("yyyy-MM-dd HH:mm:ss"), ref start, ref end);

                    // For type 1 the window is free time inside the stay.
                    if (myType == 1)
                    {
                        // A stay that ends before the window opens, or begins after it closes,
                        // does not overlap it and is charged in full below.
                        if (leave <= start || enter >= end)
                        {
                        }
                        else if (start < leave && leave < end)
                        {
                            // Leaving inside the window stops the charge at the window start, e.g.
                            // enter 08:00, window 12:00–14:00, leave 13:00 charges 08:00–12:00.
                            leave = start;
                        }
                        else
                        {
                            // The remaining case is leaving at or after the window end: each side
                            // of the window is charged separately and the two are summed, e.g.
                            // enter 08:00, window 12:00–14:00, leave 18:00 charges 08:00–12:00
                            // plus 14:00–18:00.
                            totalAmount += MoneyByJudeFieldCharge(enter, start, model_chargerule, jmStopTimeMinutes);
                            totalAmount += MoneyByJudeFieldCharge(end, leave, model_chargerule, jmStopTimeMinutes);
                            return totalAmount;
                        }
                    }
                    else if (myType == 2)
                    {
                        // For type 2, charging starts at the window end, or at the entry when that
                        // is later. Leaving before the window end costs nothing.
                        if (leave >= end)
                        {
                            if (enter < end) enter = end;
                        }
                        else
                        {
                            return 0;
                        }
                    }


                }
            }
            // Reached with enter or leave possibly moved by the window rules above.
            return MoneyByJudeFieldCharge(enter, leave, model_chargerule, jmStopTimeMinutes);
        }

        /// <summary>
        /// 进出场时差大于1天小于7天重新计算费用
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <param name="model_chargerule"></param>
        /// <returns></returns>
        public decimal MoneyByJudeFieldCharge(DateTime enter, DateTime leave, ACS_Parking.Model.tc_chargerule model_chargerule, double jmStopTimeMinutes = 0)
        {
            decimal totalAmount = 0;
            try
            {
                // Per-lot charging needs the global IsFieldCharge switch, no rule fixed through
                // IsSetChargeRuleID, and a plate other than the no-plate placeholder.
                if (ACS_Parking.Commons.ConfigInfo.IsFieldCharge && !ACS_Parking.Commons.ConfigInfo.IsSetChargeRuleID && _model_UserCrdtmIn.CarCode != "无车牌")
                {
                    try
                    {
                        //先根据进出时间获取用户的所有记录，按车场分类
                        return GetMoney(GetChargerecordinfoLst(enter, leave), model_chargerule);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the per-lot path is logged and falls through to one-rule
                        // charging of the whole stay. This includes GetUsercrdtmlist finding one
                        // record or fewer.
                        Util.LogFile.WriteLogMessage("车牌号" + _model_UserCrdtmIn.CarCode + ",场中场算费失败,启用正常算费" + ex.Message);
                    }
                }
                // 算停车费用
                totalAmount = JiSCost.Money(enter, leave, model_chargerule, jmStopTimeMinutes, _start, _end, HolidayApiUtilReturn.Money);
            }
            catch (Exception ex2)
            {
                // If the fallback also throws, the error is logged and 0 is returned.
                Util.LogFile.WriteErrorLogMessage("车牌号" + _model_UserCrdtmIn.CarCode + ",场中场算费失败！" + ex2);
            }
            return totalAmount;
        }

        /// <summary>
        /// 规则ID&车库ID; 每个车库一套规则求费用
        /// areaRules=1000&1;1001&2;1002&3;1003&4
        /// </summary>
        /// <param name="arearules"></param>
        /// <returns></returns>
        private static Dictionary<int, int> AreaRules(string arearules)
        {

            Dictionary<int, int> dic = new Dictionary<int, int>();
            // Format is ruleId&lotId pairs separated by ';', kept as lot ID to rule ID. Empty
            // segments are skipped. A segment without '&' or with non-numeric parts throws. A
            // repeated lot ID keeps the last value.
            foreach (string kv in arearules.Split(';'))
            {

                if (!string.IsNullOrEmpty(kv))
                {
                    string[] rid_pid = kv.Split('&');
                    string rid = rid_pid[0];
                    string pid = rid_pid[1];
                    // Example: "1000&1;1001&2" yields {1: 1000, 2: 1001}, keyed by lot ID.
                    dic[Convert.ToInt32(pid)] = Convert.ToInt32(rid);
                }

            }
            return dic;
        }

        /// <summary>
        /// SQL 字符串值转义
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        private static string EscapeSql(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal; null
            // returns null.
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 获得场中场出入记录，主要是车场
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <returns></returns>
        private Dictionary<int, ACS_Parking.Model.tc_chargerecordinfo> GetChargerecordinfoLst(DateTime enter, DateTime leave)
        {
            // Keyed by lot ID, so each lot yields at most one record. Its OutTime minus InTime is
            // the lot's total time, not a real exit time.
            Dictionary<int, ACS_Parking.Model.tc_chargerecordinfo> lst_inOrOut = new Dictionary<int, ACS_Parking.Model.tc_chargerecordinfo>();

            // The records come back clamped to [enter, leave]. The call throws when there is one
            // record or none, and the caller catches that.
            List<ACS_Parking.Model.tc_usercrdtm> listAll_usercrdtm = GetUsercrdtmlist(enter, leave);
            double sumEnterSeconds = 0;
            // Selects the entry lot and its direct children. Sorting by descending ParentId puts
            // the children ahead of a root lot with ParentId 0, so garage time has been summed
            // before the ground branch subtracts it.
            List<ACS_Parking.Model.tc_parkinglotinfo> list_parkinglotinfo =ACS_Parking.Commons.TableDataCache.AllParkinglotinfoList.FindAll(b => b.RecordId == _model_UserCrdtmIn.ParkingLotID || b.ParentId == _model_UserCrdtmIn.ParkingLotID).OrderByDescending(b => b.ParentId).ToList();
            //计算所有场内时间
            foreach (ACS_Parking.Model.tc_parkinglotinfo item in list_parkinglotinfo)
            {
                // A child lot not described as ground is treated as a garage, and its time comes
                // from its own records.
                if (item.ParentId != 0 && item.ParkingLotDesc != "地面")//车库
                {
                    List<ACS_Parking.Model.tc_usercrdtm> parkinglotUsercrdtm = listAll_usercrdtm.FindAll(b => b.ParkingLotID == item.RecordId);
                    if (parkinglotUsercrdtm != null && parkinglotUsercrdtm.Count > 0)
                    {
                        // Sorting by time makes record i+1 the next event in this garage.
                        parkinglotUsercrdtm = parkinglotUsercrdtm.OrderBy(b => b.Crdtm).ToList();
                        ACS_Parking.Model.tc_channel tc_channel;
                        for (int i = 0; i < parkinglotUsercrdtm.Count; i++)
                        {
                            //第一条为进场
                            if (parkinglotUsercrdtm[i].InOrOut == 1)
                            {
                                // Exit records are skipped, so each visit is measured from an
                                // entry record of this garage to the record that follows it.
                                continue;
                            }
                            // Default for when this entry is the garage's last record: the visit
                            // then runs until leave.
                            DateTime stopLeave = leave;

                            try
                            {
                                // The next record in this garage, normally its exit. For the last
                                // record the index is out of range and the catch keeps leave.
                                stopLeave = parkinglotUsercrdtm[i + 1].Crdtm;
                            }
                            catch (Exception)
                            {

                            }
                            //进场记录
                            if (!lst_inOrOut.ContainsKey(parkinglotUsercrdtm[i].ParkingLotID))
                            {
                                // A garage record that carries the withhold rule ID (above 1000),
                                // while the entry's rule is 1000 or below, is charged by its
                                // channel's rule instead, when that channel is in the cache.
                                int ruleId = parkinglotUsercrdtm[i].ChargeRuleID;
                                //地下的按全局规则算，内场最好不要指定计费方式
                                if (ruleId > 1000 && _model_UserCrdtmIn.ChargeRuleID <= 1000 && ruleId == bll_chargerule.GetWithholdTypeID())
                                {
                                    tc_channel = ACS_Parking.Commons.TableDataCache.AllChannelList.Find(b => b.ChannelID == parkinglotUsercrdtm[i].ChannelID);
                                    if (tc_channel != null)
                                    {
                                        ruleId = tc_channel.ChargeRuleID;
                                    }
                                }
                                ACS_Parking.Model.tc_chargerecordinfo tc_chargerecordinfo = new ACS_Parking.Model.tc_chargerecordinfo();
                                tc_chargerecordinfo.CarCode = parkinglotUsercrdtm[i].CarCode;
                                tc_chargerecordinfo.ChargeRuleID = ruleId;
                                tc_chargerecordinfo.ParkingLotID = parkinglotUsercrdtm[i].ParkingLotID;
                                tc_chargerecordinfo.ChannelID = parkinglotUsercrdtm[i].ChannelID;
                                tc_chargerecordinfo.InTime = parkinglotUsercrdtm[i].Crdtm;
                                tc_chargerecordinfo.OutTime = stopLeave;
                                lst_inOrOut[parkinglotUsercrdtm[i].ParkingLotID] = tc_chargerecordinfo;
                            }
                            else//多次进出-这个地方比较特殊
                            {
                                // A later visit extends OutTime by that visit's length. Example:
                                // visits 10:00–11:00 and 13:00–13:30 give InTime 10:00 and OutTime
                                // 11:30, i.e. 90 minutes counted from the first entry.
                                lst_inOrOut[parkinglotUsercrdtm[i].ParkingLotID].OutTime = Convert.ToDateTime(lst_inOrOut[parkinglotUsercrdtm[i].ParkingLotID].OutTime).Add(stopLeave - parkinglotUsercrdtm[i].Crdtm);
                                //lst_inOrOut[parkinglotUsercrdtm[i].ParkingLotID]中OutTime 的值，是记录上一次出此场内的时间。
                            }
                            // Total garage seconds across all garages, used by the ground branch.
                            sumEnterSeconds += (stopLeave - parkinglotUsercrdtm[i].Crdtm).TotalSeconds;
                        }
                    }
                }
                else if (item.ParentId == 0) //地面
                {

                    //先计算总时间，然后减去场内时间，剩下的为地面时间
                    double totalSeconds = (leave - enter).TotalSeconds;
                    // Ground time is whatever remains of the stay. Example: enter 08:00, leave
                    // 12:00 (14400 s), with 10800 s in garages, leaves 3600 s.
                    double enterSeconds = totalSeconds - sumEnterSeconds;
                    Util.LogFile.WriteLogMessage(string.Format("车牌号{3} 场中场算费，停车总时长{0}，外场停车时长{1}，内场停车时长{2}", totalSeconds, enterSeconds, sumEnterSeconds, _model_UserCrdtmIn.CarCode));
                    // A ground remainder of 60 s or less gets no record, so no ground charge.
                    if (enterSeconds > 60)
                    {
                        //停地面的车
                        ACS_Parking.Model.tc_chargerecordinfo tc_chargerecordinfo = new ACS_Parking.Model.tc_chargerecordinfo();
                        tc_chargerecordinfo.CarCode = _model_UserCrdtmIn.CarCode;
                        tc_chargerecordinfo.ChargeRuleID = _model_UserCrdtmIn.ChargeRuleID;
                        tc_chargerecordinfo.ParkingLotID = item.RecordId;
                        tc_chargerecordinfo.InTime = enter;
                        // Like the garage records, the ground span is compressed to start at
                        // enter; the 3600 s example gives 08:00–09:00.
                        tc_chargerecordinfo.OutTime = enter.AddSeconds(enterSeconds);
                        tc_chargerecordinfo.ChannelID = _model_UserCrdtmIn.ChannelID;
                        lst_inOrOut[item.RecordId] = tc_chargerecordinfo;
                    }
                }
            }
            return lst_inOrOut;
        }
        /// <summary>
        /// 获得所有进出场记录
        /// </summary>
        /// <param name="enter"></param>
        /// <param name="leave"></param>
        /// <returns></returns>
        private List<ACS_Parking.Model.tc_usercrdtm> GetUsercrdtmlist(DateTime enter, DateTime leave)
        {
            List<ACS_Parking.Model.tc_usercrdtm> listAll_usercrdtm = new List<ACS_Parking.Model.tc_usercrdtm>();

            List<ACS_Parking.Model.tc_usercrdtm> list_OldUsercrdtm = null;
            //查表不走缓存了
            string parkingLotIds = "(" + _model_UserCrdtmIn.ParkingLotID + ",";
            // Builds the SQL IN list from the entry lot and its children. Lot 1 with children 2
            // and 3 gives "(1,2,3)"; with no children, the trailing comma is trimmed to give
            // "(1)".
            List<ACS_Parking.Model.tc_parkinglotinfo> list_parkinglotinfos = ACS_Parking.Commons.TableDataCache.AllParkinglotinfoList.FindAll(b => b.ParentId == _model_UserCrdtmIn.ParkingLotID);
            if (list_parkinglotinfos != null && list_parkinglotinfos.Count > 0)
            {
                foreach (ACS_Parking.Model.tc_parkinglotinfo item in list_parkinglotinfos)
                {
                    parkingLotIds += item.RecordId + ",";
                }
            }
            parkingLotIds = parkingLotIds.TrimEnd(',') + ")";
            if (!string.IsNullOrEmpty(_model_UserCrdtmIn.Serial))
            {
                // Records are matched by Serial when the entry has one, otherwise by plate. The
                // query runs from the entry time to now in ascending order, and the text values
                // pass through EscapeSql.
                list_OldUsercrdtm = bll_usercrdtm.GetModelList(" Crdtm between '" + _model_UserCrdtmIn.Crdtm + "' and '" + DateTime.Now + "' and Serial = '" + EscapeSql(_model_UserCrdtmIn.Serial) + "' and  ParkingLotID  in " + parkingLotIds + "  order by Crdtm asc");
            }
            else
            {
                list_OldUsercrdtm = bll_usercrdtm.GetModelList(" Crdtm between '" + _model_UserCrdtmIn.Crdtm + "' and '" + DateTime.Now + "' and CarCode = '" + EscapeSql(_model_UserCrdtmIn.CarCode) + "' and ParkingLotID  in " + parkingLotIds + "  order by Crdtm asc");
            }
            // One record or none cannot form a visit, and this exception sends
            // MoneyByJudeFieldCharge to its fallback.
            if (list_OldUsercrdtm == null || list_OldUsercrdtm.Count <= 1) throw new Exception("进出记录数量小于等于1");

            // Clears the shared static flag that MoneyByJudeFieldCharge checks, so later calls are
            // affected too.
            ACS_Parking.Commons.ConfigInfo.IsSetChargeRuleID = false;
            // The first root lot (ParentId 0) in the cache, used to tell linked channels outside
            // the root lot.
            ACS_Parking.Model.tc_parkinglotinfo tc_parkinglotinfo = ACS_Parking.Commons.TableDataCache.AllParkinglotinfoList.Find(b => b.ParentId == 0);
            ACS_Parking.Model.tc_channel tc_channel;
            for (int i = 0; i < list_OldUsercrdtm.Count; i++)
            {
                // Looks for a type-1 channel whose main channel is this record's channel.
                tc_channel = ACS_Parking.Commons.TableDataCache.AllChannelList.Find(b => b.ChannelType == 1 && b.RemarkJesonClass.MainChannelId == list_OldUsercrdtm[i].ChannelID);
                // When that linked channel lies outside the root lot, and the next record is on it
                // in the same direction, the pair counts as one passage. Only the second record is
                // kept, and i++ skips past it.
                if (tc_channel != null && tc_parkinglotinfo != null && tc_channel.ParkingLotID != tc_parkinglotinfo.RecordId && list_OldUsercrdtm.Count > i + 1 && tc_channel.ChannelID == list_OldUsercrdtm[i + 1].ChannelID && list_OldUsercrdtm[i].InOrOut == list_OldUsercrdtm[i + 1].InOrOut)
                {
                    listAll_usercrdtm.Add(list_OldUsercrdtm[i + 1]);
                    i++;
                }
                else
                    listAll_usercrdtm.Add(list_OldUsercrdtm[i]);
            }
            foreach (ACS_Parking.Model.tc_usercrdtm tc_usercrdtm in listAll_usercrdtm)
            {
                // Clamping edits the record objects in place, so no visit extends before enter or
                // after leave.
                if (tc_usercrdtm.Crdtm < enter)
                    tc_usercrdtm.Crdtm = enter;
                else if (tc_usercrdtm.Crdtm > leave)
                    tc_usercrdtm.Crdtm = leave;
            }
            return listAll_usercrdtm;
        }
        /// <summary>
        /// 是否包含当天优惠
        /// </summary>
        /// <returns></returns>
        private bool GetIsValidity()
        {
            // True only when EachIssue_IsValidity returns false for the user. With no user but a
            // plate, the department user is checked the same way. All other cases give false.
            bool isValidity = false;
            if (this._model_user != null)
            {
                if (!GateClass.EachIssue_IsValidity(this._model_user)) isValidity = true;
            }
            else if (!string.IsNullOrEmpty(_model_UserCrdtmIn.CarCode))
            {
                if (this._model_deptuser != null)
                {
                    if (!GateClass.EachIssue_IsValidity(this._model_deptuser)) isValidity = true;
                }
            }
            return isValidity;
        }
        /// <summary>
        /// 计算费用
        /// </summary>
        /// <param name="lst_inOut"></param>
        /// <param name="model_chargerule"></param>
        /// <returns></returns>
        private decimal GetMoney(Dictionary<int, ACS_Parking.Model.tc_chargerecordinfo> lst_inOut, ACS_Parking.Model.tc_chargerule model_chargerule)
        {
            decimal totalAmount = 0;
            // Computed once and used for every garage when the passed rule is global.
            bool isValidity = GetIsValidity();//是否有优惠
            foreach (KeyValuePair<int, ACS_Parking.Model.tc_chargerecordinfo> item in lst_inOut)
            {
                // The default rule is the one GetChargerecordinfoLst stored on the lot record.
                int tempRuleId = item.Value.ChargeRuleID;
                double minutes = 0;//免费分钟数

                // For garages, the free minutes equal the whole visit unless FieldHaveFree is set,
                // so garage time is then charged without that rule's free time. The
                // entry lot itself uses the manual stop minutes instead.
                if (item.Key != this._model_UserCrdtmIn.ParkingLotID)
                {
                    if (!ACS_Parking.Commons.ConfigInfo.FieldHaveFree)
                    {
                        minutes = (Convert.ToDateTime(item.Value.OutTime) - Convert.ToDateTime(item.Value.InTime)).TotalMinutes;
                    }
                    //如果是全局规则
                    if (model_chargerule.ChargeRuleID > 1000)
                    {
                        //如果是多方式计费，取其中一个
                        if (isValidity)
                        {
                            // The rule is read again from the cache by ID to get its AllFilesName
                            // and AreaRules.
                            ACS_Parking.Model.tc_chargerule model_chargeruleTemp = ACS_Parking.Commons.TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == model_chargerule.ChargeRuleID);
                            if (model_chargeruleTemp.AllFilesName.Contains("AuxiliaryChargeType") || !string.IsNullOrEmpty(model_chargeruleTemp.AreaRules))
                            {
                                // Example: AreaRules "1000&1;0&2" maps lot 1 to rule 1000 and lot
                                // 2 to the global rule.
                                var areaRules = AreaRules(model_chargeruleTemp.AreaRules);
                                if (areaRules != null)
                                {
                                    // The AreaRules map gives each lot its rule. A value of 0 means
                                    // use the global rule. A lot not present gets rule 0, which
                                    // normally matches no rule and adds no fee.
                                    if (areaRules.ContainsKey(item.Value.ParkingLotID))
                                    {
                                        if (areaRules[item.Value.ParkingLotID] == 0)
                                            tempRuleId = model_chargeruleTemp.ChargeRuleID;
                                        else
                                            tempRuleId = areaRules[item.Value.ParkingLotID];
                                    }
                                    else
                                        tempRuleId = 0;
                                }
                            }
                        }
                        else
                        {
                            //通道单一计费
                            ACS_Parking.Model.tc_channel tc_channel = ACS_Parking.Commons.TableDataCache.AllChannelList.FirstOrDefault(c => c.ChannelID == item.Value.ChannelID);
                            // Without the discount flag, each garage uses its channel's rule when
                            // that channel is cached.
                            if (tc_channel != null)
                                tempRuleId = tc_channel.ChargeRuleID;
                        }
                    }
                }
                else
                {
                    // The entry lot's free minutes come from the manual stop minutes instead of
                    // its visit length.
                    minutes = _jmStopTimeMinutes;
                    //如果是全局规则
                    if (model_chargerule.ChargeRuleID > 1000)
                    {
                        // A global rule overrides the rule stored on the entry lot's record.
                        tempRuleId = model_chargerule.ChargeRuleID;
                    }
                }
                // A rule ID not found in the cache, such as 0, skips the lot and adds nothing.
                ACS_Parking.Model.tc_chargerule tc_chargerule = ACS_Parking.Commons.TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == tempRuleId);
                if (tc_chargerule != null)
                {
                    // InTime and OutTime span the lot's total time as built by
                    // GetChargerecordinfoLst, not its real clock times.
                    decimal chargeMoneyTemp = JiSCost.Money(item.Value.InTime.Value, item.Value.OutTime.Value, tc_chargerule, minutes, _start, _end, HolidayApiUtilReturn.Money);
                    totalAmount += chargeMoneyTemp;

                    //如果是费用查询，且无优惠
                    if (_jmStopTimeMinutes <= 0 && IsSaveChargeQuery)
                    {
                        // The per-lot breakdown goes into _listContent for SaveChargequerycost,
                        // which therefore has to run after this method.
                        Content content = new Content();
                        content.ParkingLotID = item.Value.ParkingLotID;
                        content.ChargeRuleID = tc_chargerule.ChargeRuleID;
                        content.InTime = item.Value.InTime.Value;
                        content.OutTime = item.Value.OutTime.Value;
                        content.AmountMoney = chargeMoneyTemp;
                        _listContent.Add(content);
                    }

                }

            }
            return totalAmount;

        }
    
        //手动终止计费不缓存
        protected override void SaveChargequerycost()
        {
            try
            {
                // Same condition as the collection in GetMoney, so _listContent holds entries only
                // when saving applies.
                if (_jmStopTimeMinutes <= 0 && IsSaveChargeQuery)
                {
                    ACS_Parking.BLL.tc_chargequerycost bll_tc_chargequerycost = new ACS_Parking.BLL.tc_chargequerycost();
                    ACS_Parking.BLL.tc_chargerecordinfobyparkinglot bll_tc_chargerecordinfobyparkinglot = new ACS_Parking.BLL.tc_chargerecordinfobyparkinglot();
                    List<Content> list_content = new List<Content>();//要保存的收费记录
                    ACS_Parking.Model.tc_chargequerycost tc_chargequerycost = new ACS_Parking.Model.tc_chargequerycost();
                    tc_chargequerycost.CarCode = _model_UserCrdtmIn.CarCode;
                    tc_chargequerycost.Serial = this._model_UserCrdtmIn.Serial;
                    tc_chargequerycost.QueryTime = DateTime.Now;
                    tc_chargequerycost.InTime = this._model_UserCrdtmIn.Crdtm;
                    // The default content is the full breakdown gathered by GetMoney.
                    tc_chargequerycost.Content = Newtonsoft.Json.JsonConvert.SerializeObject(_listContent);
                    string whereTemp = "";
                    string whereTempInTimeFiels = "";
                    if (!string.IsNullOrEmpty(_model_UserCrdtmIn.Serial))
                    {
                        whereTemp = "Serial='" + EscapeSql(tc_chargequerycost.Serial) + "'";
                        // Payment rows are matched by Serial or plate, together with the entry
                        // time stored in InTimeFiels.
                        whereTempInTimeFiels = string.Format("Serial='{0}' and InTimeFiels='{1}' ", EscapeSql(tc_chargequerycost.Serial), _model_UserCrdtmIn.Crdtm);
                    }
                    else
                    {
                        whereTemp = "CarCode='" + EscapeSql(tc_chargequerycost.CarCode) + "'";
                        whereTempInTimeFiels = string.Format("CarCode='{0}' and InTimeFiels='{1}' ", EscapeSql(tc_chargequerycost.CarCode), _model_UserCrdtmIn.Crdtm);
                    }
                    // Existing query rows for the car, matched by Serial or plate only.
                    var modelTemp = bll_tc_chargequerycost.GetModelList(whereTemp);
                    List<ACS_Parking.Model.tc_chargerecordinfobyparkinglot> list_tc_chargerecordinfobyparkinglot = bll_tc_chargerecordinfobyparkinglot.GetModelList(whereTempInTimeFiels);
                    if (list_tc_chargerecordinfobyparkinglot != null && list_tc_chargerecordinfobyparkinglot.Count > 0)
                    {
                        // Sums the paid amount per lot and subtracts it from that lot's charge,
                        // e.g. 30 charged with 10 paid leaves 20.
                        foreach (var item in list_tc_chargerecordinfobyparkinglot.GroupBy(p => p.ParkingLotID).Select(p => new { parkLotIDTemp = p.Key, chargeMoneyTemp = p.Sum(q => q.ChargeMoney) }))
                        {
                            var contentTemp = _listContent.FirstOrDefault(p => p.ParkingLotID == item.parkLotIDTemp);
                            if (contentTemp != null)
                            {
                                contentTemp.AmountMoney -= item.chargeMoneyTemp.Value;
                                list_content.Add(contentTemp);
                            }
                        }
                        // When payments exist, the saved content holds only the lots that have
                        // payment rows.
                        tc_chargequerycost.Content = Newtonsoft.Json.JsonConvert.SerializeObject(list_content);
                    }

                    if (modelTemp != null && modelTemp.Count > 0)
                    {
                        // The first existing row is overwritten in place rather than a new row
                        // being added.
                        modelTemp[0].InTime = _model_UserCrdtmIn.Crdtm;
                        modelTemp[0].Serial = tc_chargequerycost.Serial;
                        modelTemp[0].QueryTime = tc_chargequerycost.QueryTime;
                        modelTemp[0].Content = tc_chargequerycost.Content;
                        bll_tc_chargequerycost.Update(modelTemp[0]);
                    }
                    else
                    {
                        // With no existing row for this Serial or plate, a new query row is
                        // inserted.
                        bll_tc_chargequerycost.Add(tc_chargequerycost);
                    }
                }
            }
            catch (Exception ex)
            {
                // Save failures are logged and not rethrown, so the caller's fee result is
                // unaffected.
                Util.LogFile.WriteErrorLogMessage("车牌号" + _model_UserCrdtmIn.CarCode + ",保存场中场计费查询结果失败！" + ex);
            }
        }
    }
}
