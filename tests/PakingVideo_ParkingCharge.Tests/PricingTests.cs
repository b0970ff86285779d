using System;
using System.Collections.Generic;
using ACS_Parking.Commons;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    public class PricingTests : DbTest
    {
        // Payments are read only within the last 30/90 days, so those stays are yesterday.
        private static readonly DateTime Day = Today.AddDays(-1);

        [Fact]
        public void TotalAmountPricesThePeriodUnderTheRule()
        {
            var rule = AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10001", Today.AddHours(10), 1);

            decimal fee = new HolidaysMoney().GetTotalAmount(entry, Today.AddHours(10), Today.AddHours(13), rule, 0);

            Assert.Equal(6m, fee);
        }

        // Rule 21: 2 per hour, 15 free minutes charged once passed, day maximum 20.
        // Rule 22: as 21 but the free minutes stay free. Rule 23: 08-20 at 2/h (segment max 10), 20-08 at 1/h.
        // Rule 24: 1 per 45 minutes, one stretch over midnight.
        [Theory]
        [InlineData(21, 10, 10, 0)]
        [InlineData(21, 10, 180, 6)]
        [InlineData(21, 10, 12 * 60, 20)]
        [InlineData(21, 10, 30 * 60, 32)]
        [InlineData(22, 10, 75, 2)]
        [InlineData(23, 18, 240, 6)]
        [InlineData(23, 8, 12 * 60, 10)]
        [InlineData(24, 23, 90, 2)]
        public void MoneyPricesAStayUnderTheRule(int ruleId, int enterHour, int minutes, decimal expected)
        {
            AddRule(21, TimeRule(15, 20, 2, 60));
            AddRule(22, TimeRule(15, 20, 2, 60, false));
            AddRule(23, "Type,TingChetime1,OnedayMoney,ShiDuanMessage,ZuShiShouFei,RemitParkTime|0&15&0"
                + "&2,0,08:00,20:00,2,60,10,0,1,20:00,08:00,1,60,0,0&0&0&1");
            AddRule(24, TimeRule(15, 0, 1, 45));
            var rule = TableDataCache.AllChargeruleList.Find(r => r.ChargeRuleID == ruleId);
            DateTime enter = new DateTime(2024, 3, 5, enterHour, 0, 0);

            Assert.Equal(expected, JiSCost.Money(enter, enter.AddMinutes(minutes), rule));
        }

        // 731 has a week plan using 732 (5/h) on Mondays; 741 a holiday plan using 742 on 10-12 Feb 2024.
        [Theory]
        [InlineData(731, "2024-01-01", 15)]
        [InlineData(731, "2024-01-02", 6)]
        [InlineData(741, "2024-02-12", 15)]
        [InlineData(741, "2024-02-13", 6)]
        public void WeekAndHolidayPlansPriceTheirDays(int ruleId, string day, decimal expected)
        {
            AddRule(731, TimeRule(15, 0, 2, 60));
            AddRule(732, TimeRule(15, 0, 5, 60));
            AddRule(741, TimeRule(15, 0, 2, 60));
            AddRule(742, TimeRule(15, 0, 5, 60));
            Exec("insert into pb_holidayinfo (ChargeRuleId, WeekChargeRuleIds) values (731, '732,0,0,0,0,0,0')");
            Exec("insert into pb_holidayinfo (ChargeRuleId, HolidayChargeRuleIds, StartDate, EndDate) values (741, '742', '2024-02-10', '2024-02-12')");
            var rule = TableDataCache.AllChargeruleList.Find(r => r.ChargeRuleID == ruleId);
            DateTime enter = DateTime.Parse(day).AddHours(10);

            Assert.Equal(expected, JiSCost.Money(enter, enter.AddHours(3), rule));
        }

        // Subscriber rule 1003 prices by its child rule 3; his validity 12:00-14:00 is not charged.
        // Rules up to 1000 ignore the validity.
        [Theory]
        [InlineData(1003, true, 8)]
        [InlineData(1003, false, 12)]
        [InlineData(3, true, 12)]
        public void SubscriptionWindowIsNotCharged(int ruleId, bool subscribed, decimal expected)
        {
            AddRule(3, TimeRule(15, 20, 2, 60));
            AddRule(1003, "月租|1,0,-1", 10001, 3);
            if (subscribed)
                AddUser("粤A10003", Today.AddHours(12), Today.AddHours(14), ruleId);
            var entry = AddEntry("粤A10003", Today.AddHours(10), ruleId);
            var rule = TableDataCache.AllChargeruleList.Find(r => r.ChargeRuleID == ruleId);

            Assert.Equal(expected, new HolidaysMoney().GetTotalAmount(entry, entry.Crdtm, Today.AddHours(16), rule, 0));
        }

        // Fee 2/h from entry 10:00; a payment of 4 at 12:00. Cash taken by no operator (ID 0)
        // is not counted; exit within LeaveTime of a payment that covers the fee is free.
        [Theory]
        [InlineData(1, 300, 6)]
        [InlineData(0, 300, 10)]
        [InlineData(1, 130, 0)]
        [InlineData(1, 140, 2)]
        public void ReceivableAmountIsTheFeeLessEarlierPayments(int chargeUserId, int exitMinutes, decimal expected)
        {
            AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10004", Day.AddHours(10), 1);
            AddPayment(entry.CarCode, entry.Crdtm, Day.AddHours(12), 4, 0, chargeUserId, null);
            decimal jm, times, jmTime, remain, freeOut, received, reduction, pre, preUsed;
            int outNo;
            List<DateTime> chargeTimes;

            decimal owed = new HolidaysMoney().GetReceivableAmountByPM15(entry, entry.Crdtm.AddMinutes(exitMinutes), out jm, out times, out outNo,
                out jmTime, out remain, out freeOut, out chargeTimes, out received, out reduction, out pre, out preUsed);

            Assert.Equal(expected, owed);
        }

        [Fact]
        public void WebReliefMoneyIsTakenOff()
        {
            ConfigInfo.IsWebRelief = true;
            AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10005", Day.AddHours(10), 1);
            Exec("insert into tc_carcoderelief (carCode, InTime, MerchantType, reliefMoney) values (@p0,@p1,2,3)", entry.CarCode, entry.Crdtm);
            decimal total, received, reduction, notCharge, webJM, pre, preUsed;
            int alertType;
            string message;
            List<DateTime> chargeTimes;

            decimal owed = new HolidaysMoney().GetReceivableAmount(entry, Day.AddHours(15), out total, out received, out reduction, out notCharge,
                out alertType, out message, out chargeTimes, out webJM, out pre, out preUsed);

            Assert.Equal(7m, owed);
            Assert.Equal(3m, webJM);
        }

        // An app payment of 5 at 12:00 valid until 13:00: leaving before then owes nothing,
        // leaving after it owes the fee (3.5 h: 8) less the payment.
        [Theory]
        [InlineData(160, 0, 4, "手机App缴费：5.00元")]
        [InlineData(210, 3, 4, "")]
        public void AppPaymentCoversTheStayUntilItsLastOutTime(int exitMinutes, decimal expected, int expectedType, string expectedMessage)
        {
            ConfigInfo.IsUpLoadMobilceService = true;
            AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10006", Day.AddHours(10), 1);
            AddPayment(entry.CarCode, entry.Crdtm, Day.AddHours(12), 5, 4, 0, Day.AddHours(13));
            decimal total, received, reduction, notCharge, webJM, pre, preUsed;
            int alertType;
            string message;
            List<DateTime> chargeTimes;

            decimal owed = new HolidaysMoney().GetReceivableAmount(entry, entry.Crdtm.AddMinutes(exitMinutes), out total, out received, out reduction,
                out notCharge, out alertType, out message, out chargeTimes, out webJM, out pre, out preUsed);

            Assert.Equal(expected, owed);
            Assert.Equal(expectedType, alertType);
            Assert.Equal(expectedMessage, message.Trim());
        }

        // Rule number 10005 is free only for rule IDs above 1000; 1002 prices by its child rule 2.
        [Theory]
        [InlineData(1002, 10005, 0)]
        [InlineData(1002, 10007, 6)]
        [InlineData(5, 10005, 6)]
        public void Rule10005AboveId1000OwesNothing(int ruleId, int chargeNo, decimal expected)
        {
            AddRule(2, TimeRule(15, 20, 2, 60));
            AddRule(ruleId, ruleId > 1000 ? "月租|1,0,-1" : TimeRule(15, 20, 2, 60), chargeNo, 2);
            var entry = AddEntry("粤A10007", Day.AddHours(10), ruleId);

            Assert.Equal(expected, new HolidaysMoney().GetReceivableAmount(entry, Day.AddHours(13)));
        }

        // Rule 9: 2/h, 30 free minutes not charged. Stay 10:00-15:00 (fee 10), relief 0.5 h plus 1.
        // By time: the fee of the first 0.5 h. In time: the fee less that of the rest of the stay.
        // IsNoFreeTime charges the free minutes too.
        [Theory]
        [InlineData(false, false, 1)]
        [InlineData(false, true, 3)]
        [InlineData(true, false, 3)]
        [InlineData(true, true, 1)]
        public void JMMoneyIsTheReliefHoursPriceAndTheFixedAmount(bool riefInTime, bool noFreeTime, decimal expected)
        {
            ConfigInfo.IsRiefInTime = riefInTime;
            ConfigInfo.IsNoFreeTime = noFreeTime;
            AddRule(9, TimeRule(30, 0, 2, 60, false));
            var entry = AddEntry("粤A10009", Today.AddHours(10), 9);

            Assert.Equal(expected, new HolidaysMoney().GetJMMoney(entry, 10, 0, 0.5m, 1, Today.AddHours(15)));
        }

        [Fact]
        public void FreeTimeOfATempRuleIsReadFromItsText()
        {
            AddRule(7, TimeRule(20, 0, 2, 60, false));
            bool afterFree, afterFreeForCar;
            var money = new HolidaysMoney();

            Assert.Equal(20, money.GetFreeTime(7, out afterFree));
            Assert.False(afterFree);
            Assert.Equal(20, money.GetFreeTime(7, "粤A10010", Today, out afterFreeForCar));
            Assert.False(afterFreeForCar);
        }

        // Subscriber rule 1005 names temp rule 7 last; his period ended yesterday.
        [Theory]
        [InlineData(true, 25, false)]
        [InlineData(false, 0, true)]
        public void FreeTimeOfAnExpiredSubscriberFollowsTheTempRule(bool chargeByTemp, int expected, bool expectedAfterFree)
        {
            ConfigInfo.IsLongUserChargeByTemp = chargeByTemp;
            AddRule(7, TimeRule(25, 0, 2, 60, false));
            AddRule(1005, "月租|1,0,7", 10001);
            AddUser("粤A10011", Today.AddDays(-30), Today.AddDays(-1), 1005);
            bool afterFree;

            Assert.Equal(expected, new HolidaysMoney().GetFreeTime(1005, "粤A10011", Today.AddHours(10), out afterFree));
            Assert.Equal(expectedAfterFree, afterFree);
        }

        // Entry 10:00 at 2/h: at 10:30 the fee rises by 2 in 1800 s. A subscriber of 1003
        // (child rule 3, validity 12:00-14:00) at 11:30 waits until 14:00.
        [Theory]
        [InlineData(3, 30, 1800)]
        [InlineData(1003, 90, 9000)]
        public void RestsAndStepaGiveTheNextFeeStep(int ruleId, int leaveMinutes, int expectedRests)
        {
            AddRule(3, TimeRule(15, 20, 2, 60));
            AddRule(1003, "月租|1,0,-1", 10001, 3);
            AddUser("粤A10012", Today.AddHours(12), Today.AddHours(14), ruleId);
            var entry = AddEntry("粤A10012", Today.AddHours(10), ruleId);
            var money = new HolidaysMoney();

            Assert.Equal(expectedRests, money.GetRests(entry, entry.Crdtm.AddMinutes(leaveMinutes)));
            Assert.Equal(200m, money.GetStepa(entry, entry.Crdtm.AddMinutes(leaveMinutes)));
        }

        // Entry 10:00 at 2/h. Paid: the window runs from compareTime (11:10) to the next step (12:00).
        // Unpaid: from lastChargeTime (10:50); 10 minutes to the step is raised to LeaveTime (15).
        [Theory]
        [InlineData(2, 120, 5)]
        [InlineData(0, 65, 2)]
        public void RemainLeaveTimeRunsToTheNextFeeStep(decimal paid, int dueMinutes, int expected)
        {
            AddRule(1, TimeRule(15, 20, 2, 60));
            var entry = AddEntry("粤A10013", Today.AddHours(10), 1);
            var money = new HolidaysMoney();
            DateTime due;

            Assert.Equal(expected, money.GetRemainLeaveTime(entry, Today.AddMinutes(670), Today.AddMinutes(650), paid));
            Assert.Equal(expected, money.GetRemainLeaveTime(entry, Today.AddMinutes(670), Today.AddMinutes(650), paid, out due));
            Assert.Equal(entry.Crdtm.AddMinutes(dueMinutes), due);
        }

        private static void AddPayment(string carCode, DateTime inTime, DateTime chargeDate, decimal money, int chargeType, int chargeUserId, DateTime? lastOutTime)
        {
            Exec("insert into tc_chargerecordinfo (CarCode, ParkingLotID, InTime, ChargeDate, LastOutTime, ChargeMoney, ChargeAmount, ReductionAmount, NotChargeAmount, IsCharge, ChargeType, ChargeUserID)"
                + " values (@p0,1,@p1,@p2,@p3,@p4,0,0,0,1,@p5,@p6)", carCode, inTime, chargeDate, lastOutTime, money, chargeType, chargeUserId);
        }

        private static void AddUser(string carCode, DateTime bgndt, DateTime enddt, int ruleId)
        {
            Exec("insert into tc_userinfo (CarCode, Bgndt, Enddt, ChargeRuleID) values (@p0,@p1,@p2,@p3)", carCode, bgndt, enddt, ruleId);
        }
    }
}
