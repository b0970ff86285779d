using System;
using System.Collections.Generic;
using ACS_Parking.DAL;
using ACS_Parking.Model;

namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 包天/周期封顶计费: the fee of LongUserToTempCharge, capped by the rule's daily or cycle limit
    /// (tc_onedaychargeruleset) that ParkingChargeClass.SaveOneDayChargeAmount records.
    /// </summary>
    public class OneDayCharge : LongUserToTempCharge
    {
        private ACS_Parking.BLL.tc_onedaychargeruleset bll_odcr = new ACS_Parking.BLL.tc_onedaychargeruleset();

        public OneDayCharge(tc_usercrdtm_in model_UserCrdtmIn)
            : base(model_UserCrdtmIn, null, null)
        {
        }

        protected override decimal Get_TotalAmount(DateTime enter, DateTime leave, tc_chargerule model_chargerule, double jmStopTimeMinutes)
        {
            decimal amount = base.Get_TotalAmount(enter, leave, model_chargerule, jmStopTimeMinutes);
            tc_onedaychargeruleset set = bll_odcr.GetModelByChargeRule(model_chargerule.ChargeRuleID);
            if (set == null) return amount;

            // Cycles are counted as SaveOneDayChargeAmount counts them: started days for cycles "1"
            // and "2", started blocks of CycleDuration hours for "3". A limit of 0 means none.
            TimeSpan ts = leave - enter;
            decimal limit;
            int cycles;
            if (set.ChargeCycle == "3")
            {
                limit = set.CycleMaxAmount;
                cycles = (int)Math.Ceiling(ts.TotalHours / set.CycleDuration);
            }
            else
            {
                int ruleId = model_chargerule.ChargeRuleID;
                limit = bll_chargerule.GetMaxChargeMoneyByChargeRule(ruleId > 1000 ? bll_chargerule.Get_ChildRuleByRule(ruleId) : ruleId);
                cycles = (int)Math.Ceiling(ts.TotalDays);
            }
            if (limit <= 0) return amount;
            decimal cap = limit * cycles;

            // Under the cumulative cap, what was already paid in the car's current period counts
            // against it.
            if (set.ChargeType != "1")
            {
                bool bySerial = !string.IsNullOrEmpty(_model_UserCrdtmIn.Serial);
                List<tc_onedaychargeinfo> list = DbHelper.Query<tc_onedaychargeinfo>("select * from tc_onedaychargeinfo where " + (bySerial ? "Serial" : "CarCode")
                    + "=@p0 order by ID limit 1", bySerial ? _model_UserCrdtmIn.Serial : _model_UserCrdtmIn.CarCode);
                if (list.Count > 0 && enter >= list[0].FistInTime && enter < PeriodEnd(list[0], set))
                    cap = Math.Max(cap - list[0].TotalChargeAmount, 0);
            }
            return Math.Min(amount, cap);
        }

        /// <summary>
        /// The end of the recorded period, as SaveOneDayChargeAmount sets its boundary.
        /// </summary>
        private static DateTime PeriodEnd(tc_onedaychargeinfo info, tc_onedaychargeruleset set)
        {
            if (set.ChargeCycle == "1") return info.FistInTime.Date.AddDays(info.StopDays);
            if (set.ChargeCycle == "2") return info.FistInTime.AddDays(info.StopDays);
            return info.FistInTime.AddHours(info.StopCycles * set.CycleDuration);
        }
    }
}
