using System;
using ACS_Parking.DAL;
using ACS_Parking.Model;

namespace ACS_Parking.Commons.CommonBusiness
{
    public static class TimeClass
    {
        /// <summary>
        /// 停车时长, e.g. "1天2小时5分".
        /// </summary>
        public static string Get_StopTime(DateTime outTime, DateTime inTime)
        {
            TimeSpan ts = outTime - inTime;
            return (ts.Days > 0 ? ts.Days + "天" : "") + ts.Hours + "小时" + ts.Minutes + "分";
        }
    }

    public static class CalculateClass
    {
        public static decimal Max(decimal a, decimal b)
        {
            return Math.Max(a, b);
        }
    }

    public static class OperateDataClass
    {
        /// <summary>
        /// A new GUID for a car-park record.
        /// </summary>
        public static string GetParkGUID()
        {
            return Guid.NewGuid().ToString();
        }
    }

    public static class OperateDiscountClass
    {
        /// <summary>
        /// Saves the write-off record of a 行呗 coupon used on a charge record, and says whether it
        /// was saved. Amounts are in cents.
        /// </summary>
        public static bool SaveXBDiscountWriteOffRecord(int chargeRecordID, DateTime operatorDate, int chargeMoneyCents, MallConsumerReliefModel model, string carCode)
        {
            return DbHelper.Execute("insert into tc_xbdiscountwriteoff (ChargeRecordID, OperatorDate, ChargeMoneyCents, JMNumber, JMTypeID, JMMoneyCents, CarCode) values (@p0,@p1,@p2,@p3,@p4,@p5,@p6)",
                chargeRecordID, operatorDate, chargeMoneyCents, model.JMNumber, model.JMTypeID, (int)(model.JMMoney * 100), carCode) > 0;
        }
    }

    public enum EnumErrorType
    {
        App
    }

    public static class LogFileCode
    {
        /// <summary>
        /// Appends a dated line to the day's system error log beside the program.
        /// </summary>
        public static void Write_SystemErrorLogs(string message, EnumErrorType errorType)
        {
            Util.LogFile.Write("System_", errorType + " " + message);
        }
    }
}
