using System;
using ACS_Parking.DAL;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    /// <summary>
    /// Daily / cycle cap across visits and the rent-pay overtime amount.
    /// </summary>
    public class CapAndRentTests : DbTest
    {
        private const string Car = "粤C30001";
        private static readonly DateTime Day = Today.AddDays(-1);

        /// <summary>
        /// Rule 1 (2 per hour, day maximum 20) with a cap row for it, when cycle is given.
        /// </summary>
        private static ACS_Parking.Model.tc_chargerule CappedRule(string cycle, string type, int duration = 24, decimal cycleMax = 0)
        {
            if (cycle != null)
                Exec("insert into tc_onedaychargeruleset (ChargeRuleID, ChargeCycle, ChargeType, CycleDuration, CycleMaxAmount) values (1,@p0,@p1,@p2,@p3)", cycle, type, duration, cycleMax);
            return AddRule(1, TimeRule(0, 20, 2, 60));
        }

        private static void AddPayment(DateTime inTime, DateTime chargeDate, decimal money)
        {
            Exec("insert into tc_chargerecordinfo (CarCode, ChargeRuleID, ParkingLotID, ChannelID, InTime, OutTime, ChargeDate, ChargeMoney, ChargeAmount, ReductionAmount, NotChargeAmount, RealChargeAmount, IsCharge, ChargeType, ChargeUserID)"
                + " values (@p0,1,1,1,@p1,@p2,@p2,@p3,0,0,0,@p3,1,2,1)", Car, inTime, chargeDate, money);
        }

        [Fact]
        public void PaidVisitsAreRecordedAndCapTheNextVisit()
        {
            CappedRule("1", "2");
            var pcc = new ParkingChargeClass();
            AddPayment(Day.AddHours(1), Day.AddHours(7), 12);
            pcc.SaveOneDayChargeAmount("", Car, 1, Day.AddHours(1), Day.AddHours(7), 1, 1);
            Assert.Equal(12m, Convert.ToDecimal(Scalar("select TotalChargeAmount from tc_onedaychargeinfo where CarCode=@p0", Car)));

            // 6 h at 2 per hour is 12, but only 20 - 12 is left of the day's cap.
            var entry = AddEntry(Car, Day.AddHours(8), 1);
            Assert.Equal(8m, pcc.GetReceivableAmount(entry, Day.AddHours(14)));

            AddPayment(entry.Crdtm, Day.AddHours(14), 8);
            pcc.SaveOneDayChargeAmount("", Car, 1, entry.Crdtm, Day.AddHours(14), 1, 1);
            Assert.Equal(1L, Convert.ToInt64(Scalar("select count(*) from tc_onedaychargeinfo")));
            Assert.Equal(20m, Convert.ToDecimal(Scalar("select TotalChargeAmount from tc_onedaychargeinfo where CarCode=@p0", Car)));
        }

        [Theory]
        [InlineData(null, null, 0, 0, 0, 12)]  // no cap row
        [InlineData("3", "1", 5, 0, 0, 10)]    // 5 per started 4 h block
        [InlineData("1", "1", 0, 12, 1, 12)]   // single cap: earlier payments do not count
        [InlineData("1", "2", 0, 12, 1, 8)]    // cumulative: day max 20 less 12 paid today
        [InlineData("1", "2", 0, 12, -14, 12)] // cycle 1 period ended at midnight
        [InlineData("2", "2", 0, 12, -14, 8)]  // cycle 2 period runs 24 h from 10:00 yesterday
        [InlineData("2", "2", 0, 30, 1, 0)]    // never below 0
        [InlineData("3", "2", 5, 8, 1, 2)]     // cycle 3 period: 3 blocks of 4 h from 01:00
        public void TotalAmountIsCapped(string cycle, string type, int cycleMax, int paid, int firstInHour, int expected)
        {
            var rule = CappedRule(cycle, type, 4, cycleMax);
            if (paid > 0)
                Exec("insert into tc_onedaychargeinfo (CarCode, Serial, ChannelId, FistInTime, TotalChargeAmount, PayTime, StopDays, StopCycles) values (@p0,'',1,@p1,@p2,@p1,1,3)",
                    Car, Day.AddHours(firstInHour), paid);
            var entry = AddEntry(Car, Day.AddHours(8), 1);

            Assert.Equal(expected, new HolidaysMoney().GetTotalAmount(entry, entry.Crdtm, Day.AddHours(14), rule, 0));
        }

        [Theory]
        [InlineData("2024-01-10 07:00", "2024-01-10 20:00", "2020-01-01", 0, 15)] // Wednesday: 07-08 and 18:00:59-20 outside
        [InlineData("2024-01-13 07:00", "2024-01-13 20:00", "2020-01-01", 0, 65)] // Saturday, weekend 0: no window
        [InlineData("2024-01-13 07:00", "2024-01-13 20:00", "2020-01-01", 1, 15)] // Saturday, weekend 1
        [InlineData("2024-01-10 07:00", "2024-01-11 20:00", "2020-01-01", 0, 85)] // two days, two windows
        [InlineData("2024-01-10 07:00", "2024-01-10 20:00", "2024-01-10 12:00", 0, 35)] // lease starts at 12:00
        [InlineData("2024-01-10 07:00", "2024-01-10 07:16", "2020-01-01", 0, 0)]  // within 15 free minutes + 1
        [InlineData("2024-01-10 07:00", "2024-01-10 07:17", "2020-01-01", 0, 5)]
        public void RentPayChargesStartedHoursOutsideTheWindows(string enter, string leave, string leaseStart, int weekend, int expected)
        {
            AddRule(1, TimeRule(15, 0, 2, 60));

            decimal fee = JiSCost.GetRentPayUserAmount(DateTime.Parse(enter), DateTime.Parse(leave), DateTime.Parse(leaseStart), new DateTime(2145, 1, 1), "08:00:00", "18:00:00", weekend, 5);

            Assert.Equal(expected, fee);
        }
    }
}
