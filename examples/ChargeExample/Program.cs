/*
 * Runs each statement of data.sql through DbHelper before any lookup. It then takes one plate's
 * entry, prices a stay ending three hours later and saves that fee as a cash charge, printing the
 * outcome and returning it as the exit code.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using ACS_Parking.Commons;
using ACS_Parking.Commons.CommonBusiness;
using ACS_Parking.DAL;
using PakingVideo_ParkingCharge;

namespace ChargeExample
{
    /// <summary>
    /// Does the host's part: loads the data file, prices the stay at exit and saves its payment.
    /// </summary>
    internal static class Program
    {
        private static int Main()
        {
            // The car-park program runs under zh-CN.
            CultureInfo.DefaultThreadCurrentCulture = Thread.CurrentThread.CurrentCulture = new CultureInfo("zh-CN");
            string data = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.sql"));
            // Splits only where a ';' ends a line, with Unix or Windows endings. A statement may
            // span lines, but one ending mid-line stays joined to the next.
            foreach (string statement in data.Split(new[] { ";\n", ";\r\n" }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (statement.Trim().Length > 0)
                    DbHelper.Execute(statement);
            }

            JiSCost.Init();
            var entry = new ACS_Parking.BLL.tc_usercrdtm_in().GetModelByCarCodeAndTime("粤B12345", new DateTime(2026, 12, 14, 8, 0, 0));
            DateTime outTime = entry.Crdtm.AddHours(3);
            var charge = new ParkingChargeClass();
            decimal fee = charge.GetReceivableAmount(entry, outTime);
            Console.WriteLine("车牌 " + entry.CarCode + " 停车 " + TimeClass.Get_StopTime(outTime, entry.Crdtm) + "，应收 " + fee + " 元");

            var ex = new ChargeClassModelEx();
            // The same outTime feeds the fee, the stop-time text and the record, so the saved stay
            // matches the priced one. ex is read for BusinessId only after this call.
            bool saved = charge.Save_BusinessByCarCode(0, fee, 0, "", outTime, entry.CarCode, 1, (int)ChargeType.Cash, entry.ChannelID, entry.ParkingLotID, entry.Crdtm,
                entry.ChargeRuleID, TimeClass.Get_StopTime(outTime, entry.Crdtm), "", fee, fee, 0, ex);
            Console.WriteLine(saved ? "收费记录已保存，ID=" + ex.BusinessId : "收费记录保存失败");
            // Exit code 0 when the record saved, 1 otherwise.
            return saved ? 0 : 1;
        }
    }
}
