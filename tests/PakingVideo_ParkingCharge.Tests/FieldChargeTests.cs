using System;
using System.Collections.Generic;
using System.Linq;
using ACS_Parking.Commons;
using ACS_Parking.DAL;
using Newtonsoft.Json;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    /// <summary>
    /// Field-in-field charging, whitelist windows and one space for several cars.
    /// </summary>
    public class FieldChargeTests : DbTest
    {
        private const string Car = "粤B20001";
        private static readonly DateTime Enter = Today.AddDays(-1).AddHours(8);
        private static readonly DateTime Leave = Enter.AddHours(3);

        /// <summary>
        /// Ground lot 1 under rule 1 (2 per hour), garage lot 2 under rule 2, the car's entry at
        /// Enter (3 h before Leave) and its garage records, in minutes after Enter (in, out, ...).
        /// </summary>
        private static ACS_Parking.Model.tc_usercrdtm_in FieldStay(string garageRule, params double[] garageMinutes)
        {
            ConfigInfo.IsFieldCharge = true;
            Exec("insert into tc_parkinglotinfo (RecordId, ParentId, ParkingLotDesc, ParkingLotName) values (1,0,'地面','外场'),(2,1,'车库','内场')");
            Exec("insert into tc_channel (ChannelID, ChargeRuleID, ChannelType, ParkingLotID, Remark) values (1,1,0,1,''),(2,2,0,2,'')");
            AddRule(1, TimeRule(0, 0, 2, 60));
            AddRule(2, garageRule);
            Exec("insert into tc_usercrdtm (ParkingLotID, Crdtm, InOrOut, ChargeRuleID, ChannelID, CarCode) values (1,@p0,0,1,1,@p1)", Enter, Car);
            for (int i = 0; i < garageMinutes.Length; i++)
                Exec("insert into tc_usercrdtm (ParkingLotID, Crdtm, InOrOut, ChargeRuleID, ChannelID, CarCode) values (2,@p0,@p1,2,2,@p2)", Enter.AddMinutes(garageMinutes[i]), i % 2, Car);
            return AddEntry(Car, Enter, 1);
        }

        private static decimal TotalToLeave(ACS_Parking.Model.tc_usercrdtm_in entry)
        {
            return new HolidaysMoney().GetTotalAmount(entry, entry.Crdtm, Leave, TableDataCache.AllChargeruleList.Find(r => r.ChargeRuleID == 1), 0);
        }

        [Fact]
        public void FieldStayIsPricedPerLotAndThePaymentSplitPerLot()
        {
            // 2 h on the ground at 2 per hour, 1 h in the garage at 5 per hour.
            var entry = FieldStay(TimeRule(0, 0, 5, 60), 60, 120);

            Assert.Equal(9m, new HolidaysMoney().GetReceivableAmount(entry, Leave));
            var content = JsonConvert.DeserializeObject<List<Content>>((string)Scalar("select Content from tc_chargequerycost where CarCode=@p0 and InTime=@p1", Car, entry.Crdtm));
            Assert.Equal(new[] { "2:2:5", "1:1:4" }, content.Select(c => c.ParkingLotID + ":" + c.ChargeRuleID + ":" + (int)c.AmountMoney));

            Assert.True(new ParkingChargeClass().Save_BusinessByCarCode(0, 6, 3, "", Leave, Car, 1, 2, 1, 1, entry.Crdtm, 1, "3小时", "", 9, 0, 0));

            var rows = DbHelper.Query<ACS_Parking.Model.tc_chargerecordinfobyparkinglot>("select * from tc_chargerecordinfobyparkinglot order by ParkingLotID");
            Assert.Equal(new[] { 1, 2 }, rows.Select(r => r.ParkingLotID));
            Assert.Equal(new decimal?[] { 4m, 5m }, rows.Select(r => r.ChargeMoney));
            Assert.Equal(new decimal?[] { 2.67m, 3.33m }, rows.Select(r => r.RealChargeAmount));
            Assert.Equal(0L, Convert.ToInt64(Scalar("select count(*) from tc_chargequerycost")));
        }

        [Theory]
        [InlineData(false, 5)]
        [InlineData(true, 0)]
        public void GarageGetsItsRuleFreeTimeOnlyWithFieldHaveFree(bool fieldHaveFree, int garageFee)
        {
            // The garage rule gives 90 free minutes; the garage visit lasts 60.
            var entry = FieldStay(TimeRule(90, 0, 5, 60), 60, 120);
            ConfigInfo.FieldHaveFree = fieldHaveFree;

            Assert.Equal(4m + garageFee, TotalToLeave(entry));
        }

        [Fact]
        public void RepeatGarageVisitsAreSummed()
        {
            // Garage visits of 30 and 20 min at 1 per 10 min; 130 min on the ground at 2 per hour.
            var entry = FieldStay(TimeRule(0, 0, 1, 10), 30, 60, 90, 110);

            Assert.Equal(5m + 6m, TotalToLeave(entry));
        }

        [Theory]
        [InlineData(30, 15)]
        [InlineData(61, 17)]
        public void GroundTimeOfAMinuteOrLessIsNotCharged(int groundSeconds, int expected)
        {
            // The car drives into the garage after groundSeconds and stays there until it leaves.
            var entry = FieldStay(TimeRule(0, 0, 5, 60), groundSeconds / 60.0);

            Assert.Equal(expected, TotalToLeave(entry));
        }

        [Theory]
        [InlineData(1, 8, 20, 1, 20)]   // type 1, left after the window: 8-12 and 14-20
        [InlineData(1, 8, 13, 1, 8)]    // type 1, left inside the window: up to 12
        [InlineData(1, 8, 11, 1, 6)]    // type 1, left before the window
        [InlineData(1, 15, 20, 1, 10)]  // type 1, came after the window: 15-20
        [InlineData(2, 8, 20, 1, 12)]   // type 2: from the window end
        [InlineData(2, 8, 13, 1, 0)]    // type 2, left before the window end
        [InlineData(2, 15, 20, 1, 10)]  // type 2, came after the window end: from the entry
        [InlineData(1, 8, 20, 1001, 24)] // rules of 1000 and up ignore the whitelist
        public void WhitelistWindowSetsTheChargedPart(int whiteType, int enterHour, int leaveHour, int ruleId, int expected)
        {
            var rule = AddRule(1, TimeRule(0, 0, 2, 60));
            if (ruleId != 1)
                rule = AddRule(ruleId, TimeRule(0, 0, 2, 60), childRuleId: 1);
            Exec("insert into tc_usercarcodewhiteinfo (CarCode, WhiteType, StartTime, EndTime) values (@p0,@p1,'12:00','14:00')", Car, whiteType);
            var enter = Enter.Date.AddHours(enterHour);
            var entry = AddEntry(Car, enter, ruleId);

            Assert.Equal(expected, new HolidaysMoney().GetTotalAmount(entry, enter, Enter.Date.AddHours(leaveHour), rule, 0));
        }

        [Theory]
        [InlineData(true, 14)]
        [InlineData(false, 4)]
        public void AfterTheSubscriberLeftTheCardRuleApplies(bool hasCard, int expected)
        {
            ConfigInfo.IsLongUserToTemp = true;
            var rule = AddRule(1, TimeRule(0, 0, 2, 60));
            AddRule(2, TimeRule(0, 0, 5, 60));
            if (hasCard)
                Exec("insert into tc_userinfo (CarCode, ChargeRuleID, Bgndt, Enddt, UserName) values (@p0,2,@p1,@p2,'张三')", Car, Today.AddYears(-1), Today.AddYears(1));
            Exec("insert into tc_longusertocasualuser (CarCode, InTime, LastUserOutTime) values (@p0,@p1,@p2)", Car, Enter, Enter.AddHours(2));
            var entry = AddEntry(Car, Enter, 1);

            // 2 h under the given rule at 2, then 2 h under the card's rule at 5.
            Assert.Equal(expected, new HolidaysMoney().GetTotalAmount(entry, Enter, Enter.AddHours(4), rule, 0));
        }

        [Fact]
        public void AMissingCardRuleFailsThePricingInsteadOfChargingPart()
        {
            ConfigInfo.IsLongUserToTemp = true;
            var rule = AddRule(1, TimeRule(0, 0, 2, 60));
            Exec("insert into tc_userinfo (CarCode, ChargeRuleID, Bgndt, Enddt, UserName) values (@p0,2,@p1,@p2,'张三')", Car, Today.AddYears(-1), Today.AddYears(1));
            Exec("insert into tc_longusertocasualuser (CarCode, InTime, LastUserOutTime) values (@p0,@p1,@p2)", Car, Enter, Enter.AddHours(2));
            var entry = AddEntry(Car, Enter, 1);

            Assert.ThrowsAny<Exception>(() => new HolidaysMoney().GetTotalAmount(entry, Enter, Enter.AddHours(4), rule, 0));
            Assert.ThrowsAny<Exception>(() => new HolidaysMoney().GetReceivableAmount(entry, Enter.AddHours(4)));
        }

        [Fact]
        public void AreaRulesGiveAGarageItsRuleUnderAGlobalRule()
        {
            var entry = FieldStay(TimeRule(0, 0, 5, 60), 60, 120);
            AddRule(3, TimeRule(0, 0, 3, 60));
            var rule = AddRule(1001, TimeRule(0, 0, 2, 60), childRuleId: 1);
            Exec("update tc_chargerule set AreaRules='3&2' where ChargeRuleID=1001");
            TableDataCache.AllChargeruleList = null;
            // An expired subscription takes the area rules: rule 3 for garage lot 2.
            Exec("insert into tc_userinfo (CarCode, ChargeRuleID, Bgndt, Enddt, UserName) values (@p0,1001,@p1,@p2,'张三')", Car, Today.AddYears(-2), Today.AddYears(-1));
            entry.ChargeRuleID = 1001;

            // 2 h on the ground at 2 per hour, 1 h in the garage at 3 per hour.
            Assert.Equal(7m, new HolidaysMoney().GetTotalAmount(entry, entry.Crdtm, Leave, rule, 0));
        }
    }
}
