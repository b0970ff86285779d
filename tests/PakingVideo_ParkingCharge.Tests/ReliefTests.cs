/*
 * Checks how parking relief is priced and stored: mall coupon lists are turned into per-coupon
 * relief amounts against a given fee, reduction names and coupon, relief and write-off rows are
 * written, and web reliefs held in tc_carcoderelief are summed, saved and cleared at entry. Cases
 * seed rules, entries and relief rows through the DbTest helpers, call HolidaysMoney,
 * ParkingChargeClass or WebRelief, then compare the returned amounts, the coupon list rewritten
 * through ref, and table contents read back with Scalar. ConfigInfo switches such as IsRiefInTime
 * and IsWebRelief are set in a case before the call they change.
 */
using System;
using System.Collections.Generic;
using ACS_Parking.Commons;
using ACS_Parking.Model;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    public class ReliefTests : DbTest
    {
        /// <summary>
        /// Default plate for entries and relief rows; the entry-cleanup case uses a second plate to
        /// show other cars are left alone.
        /// </summary>
        private const string Car = "粤B20001";

        /// <summary>
        /// Builds a coupon from a discount rate, hours and a face amount (JMMoneyLY); in these
        /// cases a rate of 10 takes no discount, so a coupon with rate 10 acts only through its
        /// hours or money.
        /// </summary>
        private static MallConsumerReliefModel Coupon(decimal rate, decimal hours = 0, decimal money = 0, bool allFree = false)
        {
            return new MallConsumerReliefModel { isAllFree = allFree, JMDiscountRate = rate, JMTime = hours, JMMoneyLY = money, JMTypeName = "券" };
        }

        /// <summary>
        /// Inserts one relief row with operator 8 and operationDate set to start; in these cases
        /// MerchantType 0 carries hours, 1 a time window from start to end, and 2 money, and InTime
        /// ties a row to one stay.
        /// </summary>
        private static void AddRelief(int type, DateTime? inTime, DateTime start, DateTime end, double hours = 0, decimal money = 0, string car = Car, int isUse = 0)
        {
            Exec("insert into tc_carcoderelief (StartTime, EndTime, MerchantType, reliefMoney, reliefHour, operatorID, operationDate, carCode, InTime, isUse) values (@p0,@p1,@p2,@p3,@p4,8,@p5,@p6,@p7,@p8)",
                start, end, type, money, hours, start, car, inTime, isUse);
        }

        /// <summary>
        /// Scalar returns an object, so the value is converted to compare with decimal literals.
        /// </summary>
        private static decimal Dec(string sql, params object[] args)
        {
            return Convert.ToDecimal(Scalar(sql, args));
        }

        // A discount, a time and a money coupon each take their share of the fee.
        [Fact]
        public void CouponsReduceTheFeeInTurn()
        {
            // No free minutes and no day maximum, so the fee is a plain 2 an hour.
            AddRule(1, TimeRule(0, 0, 2, 60));
            var entry = AddEntry(Car, Today.AddHours(8), 1);
            var list = new List<MallConsumerReliefModel> { Coupon(8), Coupon(10, hours: 1), Coupon(10, money: 5) };

            // Fee 40 for 20 hours (08:00 to 04:00 next day); rate 8 takes 20% of 40 = 8, the
            // 1-hour coupon takes 2, the money coupon 5.
            decimal relief = new HolidaysMoney().GetJMMoneyByMallConsumerReliefModelList(entry, 40, 0, Today.AddHours(28), ref list, out decimal hours);

            // 8 + 2 + 5 = 15.
            Assert.Equal(15m, relief);
            Assert.Equal(1m, hours);
            // Each coupon's share is written back into JMMoney through the ref list.
            Assert.Equal(new[] { 8m, 2m, 5m }, list.ConvertAll(c => c.JMMoney));
        }

        // Once the fee is covered, the last coupon is cut to fit and the coupons left are dropped.
        [Fact]
        public void CouponsPastTheFeeAreCutOrDropped()
        {
            var entry = AddEntry(Car, Today.AddHours(8), 1);
            // The first all-free coupon alone covers the fee of 10, so the four after it are
            // removed from the list.
            var free = new List<MallConsumerReliefModel> { Coupon(0, allFree: true), Coupon(0, allFree: true), Coupon(5), Coupon(10, hours: 1), Coupon(10, money: 3) };
            // 6 covers part of the fee of 10, the second is cut to 4, the third is dropped.
            var money = new List<MallConsumerReliefModel> { Coupon(10, money: 6), Coupon(10, money: 6), Coupon(10, money: 6) };
            var holidays = new HolidaysMoney();

            Assert.Equal(10m, holidays.GetJMMoneyByMallConsumerReliefModelList(entry, 10, 0, Today.AddHours(12), ref free));
            Assert.Equal(10m, holidays.GetJMMoneyByMallConsumerReliefModelList(entry, 10, 0, Today.AddHours(12), ref money));

            Assert.Single(free);
            Assert.Equal(10m, free[0].JMMoney);
            Assert.Equal(2, money.Count);
            Assert.Equal(4m, money[1].JMMoney);
            // The cut coupon keeps its face amount of 6 in JMMoneyLY while JMMoney holds the 4
            // used.
            Assert.Equal(6m, money[1].JMMoneyLY);
        }

        // Time coupons reprice the summed hours (day max 10 at 2 an hour), in either relief mode.
        [Theory]
        [InlineData(false, 6, 4)]
        [InlineData(true, 4, 6)]
        public void TimeCouponsRepriceTheSummedHours(bool inTimeMode, int first, int second)
        {
            ConfigInfo.IsRiefInTime = inTimeMode;
            // Day maximum 10 at 2 an hour, so six hours (08:00 to 14:00) cost 10 rather than 12.
            AddRule(1, TimeRule(0, 10, 2, 60));
            var entry = AddEntry(Car, Today.AddHours(8), 1);
            // The two 3-hour coupons sum to the whole 6-hour stay, so together they relieve the
            // full fee of 10.
            var list = new List<MallConsumerReliefModel> { Coupon(10, hours: 3), Coupon(10, hours: 3) };

            decimal relief = new HolidaysMoney().GetJMMoneyByMallConsumerReliefModelList(entry, 10, 0, Today.AddHours(14), ref list);

            Assert.Equal(10m, relief);
            // By time the first coupon takes the first 3 hours (6) and the second the rest (4); in
            // time the first takes the fee less what the remaining hours cost (10 - 6 = 4), the
            // second 6.
            Assert.Equal(new[] { (decimal)first, second }, list.ConvertAll(c => c.JMMoney));
        }

        [Fact]
        public void ReductionNameJoinsCouponNamesWithTheKind()
        {
            // Coupon type 5 is known with kind 203; type 99 appears in no row.
            Exec("insert into tc_Charge_JM (JMTypeId, JMKind, JMTypeName) values (5, 203, '停车券')");
            var known = new List<MallConsumerReliefModel> { new MallConsumerReliefModel { JMTypeName = "券A", JMTypeID = 99 }, new MallConsumerReliefModel { JMTypeName = "券B", JMTypeID = 5 } };
            var unknown = new List<MallConsumerReliefModel> { known[1], known[0] };
            var charge = new ParkingChargeClass();

            // The kind follows the last coupon's type: 5 is found, giving @203; the names are
            // joined in list order.
            Assert.Equal("券A,券B@203", charge.GetReductionNameByMallConsumerReliefModelList("", known));
            // An existing name before @ is kept in front and its kind 6 stays.
            Assert.Equal("会员,券A,券B@6", charge.GetReductionNameByMallConsumerReliefModelList("会员@6", known));
            // With no name before @ the coupons' kind replaces 6.
            Assert.Equal("券A,券B@203", charge.GetReductionNameByMallConsumerReliefModelList("@6", known));
            // When the last coupon's type (99) is unknown, the kind becomes 2.
            Assert.Equal("券B,券A@2", charge.GetReductionNameByMallConsumerReliefModelList("", unknown));
        }

        // A relief record per coupon, a coupon record for kind 203, a write-off in cents for 行呗.
        [Fact]
        public void CouponRecordsAreSaved()
        {
            // Operator 7's name is copied into the coupon record as createusername.
            Exec("insert into pb_operator (OperatorID, OperatorName) values (7, '张三')");
            Exec("insert into tc_Charge_JM (JMTypeId, JMKind, JMTypeName) values (1, 203, '停车券'), (2, 301, '行呗满减')");
            var entry = AddEntry(Car, Today.AddHours(8), 1, serial: "S1");
            var list = new List<MallConsumerReliefModel>
            {
                new MallConsumerReliefModel { JMKind = 203, JMTypeID = 1, JMDiscountRate = 10, JMTime = 2, JMMoney = 4, JMNumber = "Q1", JMOperatorID = 7 },
                new MallConsumerReliefModel { JMKind = 301, JMTypeID = 2, JMDiscountRate = 8, JMMoney = 3.5m, JMNumber = "X1", JMOperatorID = 7 },
            };

            // 55 becomes the ChargeRecordID of the write-off and 12.345 its charge amount.
            new ParkingChargeClass().AddJMRecordsByMallConsumerReliefModelList(entry, list, Today.AddHours(10), 55, 12.345m, 2);

            Assert.Equal(2L, Scalar("select count(*) from tc_Charge_JMRecord"));
            // A discount rate of 10 is saved as JMDiscount 0, while rate 8 in the next row stays
            // 8; the coupon's kind goes to UserTypeId and the entry serial to Serial.
            Assert.Equal(0m, Dec("select JMDiscount from tc_Charge_JMRecord where JMNumber='Q1' and UserTypeId=203 and JMTime=2 and Serial='S1'"));
            Assert.Equal(8m, Dec("select JMDiscount from tc_Charge_JMRecord where JMNumber='X1' and JMMoney=3.5"));
            // Only the kind 203 coupon gets a discount-coupon row, with JMTime 2 as amounts and
            // the entry's rule 1.
            Assert.Equal("张三", Scalar("select createusername from tc_discountcouponrecords where discountcode='Q1' and amounts=2 and chargeruleid=1"));
            Assert.Equal(1L, Scalar("select count(*) from tc_discountcouponrecords"));
            // Amounts are stored in cents: 12.345 appears as 1234 and 3.5 as 350.
            Assert.Equal("1234,350,55", Scalar("select concat(ChargeMoneyCents, ',', JMMoneyCents, ',', ChargeRecordID) from tc_xbdiscountwriteoff where JMNumber='X1'"));
            Assert.Equal(1L, Scalar("select count(*) from tc_xbdiscountwriteoff"));
        }

        // Window, hour and money reliefs add up; saving records them and consumes hour and money rows.
        [Fact]
        public void WebReliefIsComputedAndSaved()
        {
            var rule = AddRule(1, TimeRule(0, 0, 2, 60));
            // The stay runs 34 hours, so the fee passed below is 68 at 2 an hour.
            DateTime start = Today.AddHours(8), end = Today.AddDays(1).AddHours(18);
            var entry = AddEntry(Car, start, 1);
            // Window from 16:00 to 20:00 tomorrow; only its 2 hours inside the stay count, worth
            // 4.
            AddRelief(1, Today.AddDays(-3), end.AddHours(-2), end.AddHours(2));
            // Two hours relieved, priced at 4.
            AddRelief(0, start, start, start, hours: 2);
            AddRelief(2, start, start, start, money: 5);
            // Money row bound to an entry a day earlier, so it does not count and is left in
            // place.
            AddRelief(2, start.AddDays(-1), start, start, money: 7);
            Exec("insert into tc_Charge_JM (JMTypeId, JMKind, JMTypeName) values (4, 100, 'web金额减免')");
            // The money relief's JM record takes its OperatorId from this operator.
            OperatorInfo.Model_operator = new pb_operator { OperatorID = 9 };

            var web = new WebRelief(AbstractCharge.GetInstance(entry), start, end, rule, 68);

            // 4 (window) + 4 (hours) + 5 (money) = 13.
            Assert.Equal(13m, web.GetWebJMAmount());
            Assert.True(web.SaveWebRelidfResult(3, 6));
            Assert.Equal("web减免", web.GetReductionName());
            // Channel and charging user passed to the save land on each relief record.
            Assert.Equal("0:4.00,1:4.00,2:5.00", Scalar("select group_concat(MerchantType, ':', reliefMoney order by MerchantType) from tc_carcodereliefrecords where channelID=3 and chargeUserID=6"));
            // After saving, the window row and the money row of the other stay remain; the hour
            // and money rows used are gone.
            Assert.Equal("1,2:7.00", Scalar("select group_concat(MerchantType, if(MerchantType=2, concat(':', reliefMoney), '') order by MerchantType) from tc_carcoderelief"));
            // Only the money relief gets a JM record, under the kind 100 type 4.
            Assert.Equal("4,5.00,9", Scalar("select concat(JMTypeId, ',', JMMoney, ',', OperatorId) from tc_Charge_JMRecord where UserTypeId=100"));
            Assert.Equal(1L, Scalar("select count(*) from tc_Charge_JMRecord"));
        }

        // Hour relief: the first hours' fee, or the fee less what the rest of the stay costs (day max 10).
        [Theory]
        [InlineData(false, 4)]
        [InlineData(true, 2)]
        public void HourReliefFollowsTheReliefMode(bool inTimeMode, int expected)
        {
            ConfigInfo.IsRiefInTime = inTimeMode;
            // Day maximum 10 at 2 an hour; the 6-hour stay costs 10.
            var rule = AddRule(1, TimeRule(0, 10, 2, 60));
            DateTime start = Today.AddHours(8);
            var entry = AddEntry(Car, start, 1);
            AddRelief(0, start, start, start, hours: 2);

            // By time the first 2 hours cost 4; in time the fee 10 less the remaining 4 hours (8)
            // leaves 2.
            Assert.Equal((decimal)expected, new WebRelief(AbstractCharge.GetInstance(entry), start, start.AddHours(6), rule, 10).GetWebJMAmount());
        }

        // The total stops at the fee; reliefs not reached are neither recorded nor consumed.
        // Of two overlapping windows only the earlier counts.
        [Fact]
        public void WebReliefStopsAtTheFee()
        {
            var rule = AddRule(1, TimeRule(0, 0, 2, 60));
            DateTime start = Today.AddHours(8);
            var entry = AddEntry(Car, start, 1);
            // Window 08:00 to 10:00 tomorrow, worth 4; the next window overlaps it from 09:00 and
            // is not counted.
            AddRelief(1, null, start.AddDays(1), start.AddDays(1).AddHours(2));
            AddRelief(1, null, start.AddDays(1).AddHours(1), start.AddDays(1).AddHours(3));
            AddRelief(0, start, start, start, hours: 2);
            AddRelief(2, start, start, start, money: 5);

            // The last argument caps the relief at a fee of 6, though the two-day stay costs more.
            var web = new WebRelief(AbstractCharge.GetInstance(entry), start, start.AddDays(2), rule, 6);

            // 4 from the window plus 2 of the 4 hours' worth reaches 6, so the money relief is not
            // reached.
            Assert.Equal(6m, web.GetWebJMAmount());
            web.SaveWebRelidfResult(1, 1);
            // The hour relief is recorded at its cut value of 2, and no money record is written.
            Assert.Equal("1:4.00,0:2.00", Scalar("select group_concat(MerchantType, ':', reliefMoney order by ID) from tc_carcodereliefrecords"));
            // Both windows and the unreached money row stay; only the used hour row is removed.
            Assert.Equal("1,1,2", Scalar("select group_concat(MerchantType order by MerchantType) from tc_carcoderelief"));
        }

        // At entry, unused windows of the car that ended before the entry are deleted, only with the switch on.
        [Fact]
        public void EntryDeletesEndedWindows()
        {
            DateTime inTime = Today.AddHours(8);
            // Only this row is unused, of type 1, of this car, and ended before entry; the others
            // each fail one of these.
            AddRelief(1, null, inTime.AddHours(-5), inTime.AddHours(-1));
            AddRelief(1, null, inTime.AddHours(-5), inTime.AddHours(1));
            AddRelief(1, null, inTime.AddHours(-5), inTime.AddHours(-1), isUse: 1);
            AddRelief(2, null, inTime.AddHours(-5), inTime.AddHours(-1));
            AddRelief(1, null, inTime.AddHours(-5), inTime.AddHours(-1), car: "粤B99999");

            Assert.True(WebRelief.UpdateHotelRecordStatusEntry(inTime, Car));
            // With IsWebRelief off the call still reports success but deletes nothing.
            Assert.Equal(5L, Scalar("select count(*) from tc_carcoderelief"));

            ConfigInfo.IsWebRelief = true;
            Assert.True(WebRelief.UpdateHotelRecordStatusEntry(inTime, Car));
            // Record 1 is the only one deleted once the switch is on.
            Assert.Equal("2,3,4,5", Scalar("select group_concat(RecordID order by RecordID) from tc_carcoderelief"));
        }
    }
}
