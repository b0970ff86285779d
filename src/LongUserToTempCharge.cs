/*
 * Charges a car that entered on the same space as a long-term card by splitting its stay at the
 * recorded switch time. The constructor looks up a switch record when the feature is configured,
 * and Get_TotalAmount uses it to price each part with a different rule. Without a record, the base
 * calculation is used unchanged.
 */
using ACS_Parking.Commons;
using ACS_Parking.Model;
using System;
using Util;

namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 一位多车计费
    /// 计算效果：
    /// A 1-3车主车进大门
    /// B 2-5临武车入门
    /// C 车从2-3出
    /// D 继续计费
    /// E 2-5出
    /// F 2-5继续算费
    /// G E-F的费用按临时车计费
    /// </summary>
    public class LongUserToTempCharge : FieldCharge
    {
        ACS_Parking.BLL.tc_longusertocasualuser bll_LongToTemp = new ACS_Parking.BLL.tc_longusertocasualuser();
        /// <summary>
        /// Stays null when the feature is off or no switch record exists for this car and entry
        /// time; null selects normal charging.
        /// </summary>
        ACS_Parking.Model.tc_longusertocasualuser model_LongToTemp = null;

        /// <summary>
        /// 费用计算要求参数
        /// </summary>
        /// <param name="model_UserCrdtmIn">入场记录</param>
        /// <param name="model_user">入场使用的月或年卡</param>
        /// <param name="model_deptuser">入场使用的部门卡</param>
        public LongUserToTempCharge(tc_usercrdtm_in model_UserCrdtmIn, tc_userinfo model_user, view_deptuser model_deptuser)
            : base(model_UserCrdtmIn, model_user, model_deptuser)
        {
            if (ConfigInfo.IsLongUserToTemp)
                model_LongToTemp = bll_LongToTemp.GetModeByCarCodeInTime(_model_UserCrdtmIn.CarCode, _model_UserCrdtmIn.Crdtm);
        }

        protected override decimal Get_TotalAmount(DateTime enter, DateTime leave, tc_chargerule model_chargerule, double jmStopTimeMinutes)
        {
            decimal Amount = 0;
            string code = _model_UserCrdtmIn.CarCode;
            string Serial = _model_UserCrdtmIn.Serial;

            try
            {
                // For example, entering at 8:00 with LastUserOutTime 10:00 and leaving at 12:00
                // charges 8:00–10:00 under model_chargerule, then 10:00–12:00 under the card's own
                // rule.
                if (model_LongToTemp != null)
                {
                    //记录从入口到离开车位之间的费用
                    Amount += base.Get_TotalAmount(enter, model_LongToTemp.LastUserOutTime, model_chargerule, jmStopTimeMinutes);

                    // The user card is checked before the department card; if both are null, only
                    // the first segment is charged.
                    if (_model_user != null)
                    {
                        // Find gives null when no cached rule has this ID, and that null is passed
                        // to the base calculation as is.
                        var model_chargerule_User = TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == _model_user.ChargeRuleID);
                        Amount += base.Get_TotalAmount(model_LongToTemp.LastUserOutTime, leave, model_chargerule_User, jmStopTimeMinutes);
                    }
                    else if (_model_deptuser != null)
                    {
                        var model_chargerule_dept= TableDataCache.AllChargeruleList.Find(b => b.ChargeRuleID == _model_deptuser.ChargeRuleId);
                        Amount += base.Get_TotalAmount(model_LongToTemp.LastUserOutTime, leave, model_chargerule_dept, jmStopTimeMinutes);
                    }

                    // The logged rule ID is the first segment's rule, not the card's rule.
                    string content = string.Format("车牌号{2} 一位多车计算费用，总金额{0},收费规则ID{1}", Amount, model_chargerule.ChargeRuleID, _model_UserCrdtmIn.CarCode);
                    LogFile.WriteLogMessage(content);
                    return Amount;
                }
                else
                {
                    //未登记一位多车的车停车，按正常计算费用
                    return base.Get_TotalAmount(enter, leave, model_chargerule, jmStopTimeMinutes);
                }
            }
            catch (Exception ex)
            {
                LogFile.WriteErrorLogMessage("车牌号" + _model_UserCrdtmIn.CarCode + ",计算一位多车场内切换算费异常：" + ex.ToString());
                // The exception is rethrown after logging, so the caller gets no partial amount.
                throw;
            }
        }

    }
}
