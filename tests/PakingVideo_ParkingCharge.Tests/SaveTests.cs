/*
 * Checks how payments are read back and saved: received totals per payment type with prepayments,
 * the main save path with its extension, ETC, bill-table and alarm side effects, non-cash payment
 * rows, bill and car-charge records split into cash and cashless parts, and the use of prepayments
 * oldest first with change records. Records are seeded through the tc_chargerecordinfo business
 * class or raw inserts, all tied to one entry time a day before the payment time, and read back
 * ordered by ChargeDate then ID, so row indexes in the assertions follow time order. Several cases
 * also check that refused saves leave the tables untouched.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACS_Parking.Commons;
using ACS_Parking.Commons.CommonBusiness;
using ACS_Parking.Model;
using Xunit;

namespace PakingVideo_ParkingCharge.Tests
{
    public class SaveTests : DbTest
    {
        /// <summary>
        /// Entry yesterday 08:00 and payment today 09:00, so every record here belongs to the same
        /// stay.
        /// </summary>
        private static readonly DateTime InTime = Today.AddDays(-1).AddHours(8);
        private static readonly DateTime PayTime = Today.AddHours(9);

        /// <summary>
        /// Saves one payment through the business class on channel 3 and lot 1; the default
        /// operator 5 is nonzero, since a cash record with operator 0 changes the received total.
        /// </summary>
        private static int AddRecord(string carCode, DateTime chargeDate, int chargeType, decimal chargeMoney, decimal chargeAmount = 0, decimal reduction = 0, decimal notCharge = 0, bool isCharge = true, int chargeUserId = 5)
        {
            return new ACS_Parking.BLL.tc_chargerecordinfo().Add(new tc_chargerecordinfo
            {
                CarCode = carCode, InTime = InTime, ParkingLotID = 1, ChannelID = 3, ChargeDate = chargeDate, ChargeType = chargeType, ChargeUserID = chargeUserId,
                ChargeMoney = chargeMoney, ChargeAmount = chargeAmount, ReductionAmount = reduction, NotChargeAmount = notCharge, IsCharge = isCharge
            });
        }

        private static List<tc_chargerecordinfo> Records()
        {
            // Ordering by ChargeDate then ID lets the assertions index rows in time order rather
            // than insertion order.
            return new ACS_Parking.BLL.tc_chargerecordinfo().GetModelList("1=1 order by ChargeDate, ID");
        }

        /// <summary>
        /// Adds an unused prepayment (Status left at its default) for the shared entry time;
        /// operatorId later becomes the ChargeUserID of the records built from it.
        /// </summary>
        private static void AddPrepay(string carCode, decimal money, int chargeType, int operatorId, DateTime addTime)
        {
            Exec("insert into tc_chargerecordinfo_pre (PreMoney, ChargeType, ChargeSource, DeviceID, OperatorID, AddTime, Serial, CarCode, InTime) values (@p0,@p1,'5',2,@p2,@p3,'',@p4,@p5)",
                money, chargeType, operatorId, addTime, carCode, InTime);
        }

        /// <summary>
        /// Saves through the main path with operator 7 on channel 3 and a total of real plus
        /// reduction; ruleId 0 lets the saved rule come from the subscriber or department tables.
        /// </summary>
        private static bool SaveSimple(string carCode, decimal real, decimal reduction, DateTime chargeTime, int ruleId = 1, ChargeClassModelEx ex = null)
        {
            return new ParkingChargeClass().Save_BusinessByCarCode(0, real, reduction, "", chargeTime, carCode, 7, 0, 3, 1, InTime, ruleId, "1小时0分", "", real + reduction, 0, 0, ex);
        }

        [Fact]
        public void ReceivedSumsPaymentsPerTypeWithPrepay()
        {
            // Dictionary names for payment types 0 and 2 give the message lines their labels.
            Exec("insert into pb_dictype (ItemTypeName, ItemValue, ItemName) values ('收费类型','0','现金'),('收费类型','2','微信')");
            AddRecord("粤A00001", PayTime.AddHours(2), 0, 15, reduction: 3, notCharge: 2);
            AddRecord("粤A00001", PayTime, 2, 8, chargeAmount: 1, notCharge: 4, isCharge: false);
            AddPrepay("粤A00001", 5, 0, 1, PayTime);

            decimal received = new HolidaysMoney().Get_ReceivedCharegeByCarCode("", "粤A00001", 1, InTime, out decimal reduction, out decimal notCharge,
                out List<DateTime> times, out int alertType, out string message, out decimal prepaid);

            // Cash 10, WeChat 7 and prepaid 5 add to 22; the reduction of 3 and not-charged 4 are
            // reported apart and not counted in it.
            Assert.Equal(22m, received);
            Assert.Equal(3m, reduction);
            Assert.Equal(4m, notCharge);
            Assert.Equal(5m, prepaid);
            // Payment times come back in ChargeDate order even though the later record was
            // inserted first.
            Assert.Equal(new[] { PayTime, PayTime.AddHours(2) }, times);
            Assert.Equal("现金缴费:10.00元" + Environment.NewLine + "微信缴费:7.00元" + Environment.NewLine + "预缴费:5.00元" + Environment.NewLine, message);
        }

        [Fact]
        public void ReceivedCountsSecondPlateAndIsZeroForCashWithoutOperator()
        {
            AddRecord("粤A00002", PayTime, 2, 6);
            var charge = new HolidaysMoney();

            // A second plate lets the records of 粤A00002 count for the first plate's query.
            Assert.Equal(6m, charge.Get_ReceivedCharegeByCarCode("粤A0000X", 1, InTime, out decimal prepaid, "粤A00002"));
            AddRecord("粤A00002", PayTime.AddMinutes(1), 0, 4, chargeUserId: 0);
            // One cash record with operator 0 brings the whole total to 0, not just its own share.
            Assert.Equal(0m, charge.Get_ReceivedCharegeByCarCode("粤A0000X", 1, InTime, out prepaid, "粤A00002"));
        }

        [Fact]
        public void SaveAddsRecordWithExtensionRowAndEtcLink()
        {
            Exec("insert into tc_etcpay (EtcExitOrderNo) values ('E1')");
            // ChargeSource and the trade number go to the extension row; the ETC order number
            // links the existing tc_etcpay row.
            var ex = new ChargeClassModelEx { ChargeSource = "3", DeviceId = 9, paytradeNo = "T1", etcExitOrderNo = "E1" };

            Assert.True(new ParkingChargeClass().Save_BusinessByCarCode(0, 8, 2, "商户券@3", PayTime, "粤B00001", 7, 2, 3, 1, InTime, 1, "25小时0分", "", 10, 0, 0, ex));

            var row = Records().Single();
            Assert.Equal(ex.BusinessId, row.ID);
            // "商户券@3" is split into the name and reduction type 3; a car with no subscriber is
            // named 临时用户 and OutTime takes the charge time.
            Assert.Equal(new object[] { 8m, 2m, 10m, "商户券", 3, "临时用户", 7, "3", PayTime }, new object[] { row.RealChargeAmount, row.ReductionAmount, row.ChargeMoney, row.ReductionsName, row.ReductionType, row.EmplyName, row.ChargeUserID, row.ChargeSource, row.OutTime });
            Assert.Equal("T1", Scalar("select paytradeNo from tc_chargerecordinfo_ex where ChargeRecordId=@p0", row.ID));
            Assert.Equal(row.ID, Convert.ToInt32(Scalar("select ChargeRecordId from tc_etcpay where EtcExitOrderNo='E1'")));
        }

        [Fact]
        public void SamePaymentAgainSavesNothing()
        {
            // The host passes DateTime.Now, which carries milliseconds.
            DateTime chargeTime = PayTime.AddMilliseconds(700);
            // The first save writes a row; the repeat with the same car and time must find it
            // despite the milliseconds.
            Assert.True(SaveSimple("粤B00002", 5, 0, chargeTime));
            var ex = new ChargeClassModelEx();

            Assert.True(SaveSimple("粤B00002", 5, 0, chargeTime, 1, ex));

            // A duplicate is reported through ex.isExistsRecord while the call still returns true.
            Assert.True(ex.isExistsRecord);
            Assert.Single(Records());
        }

        [Fact]
        public void ZeroPaymentClosesEarlierRecordsAndRaisesChangeAlarm()
        {
            // An unpaid record with 2 of change not given, plus a paid one earlier.
            AddRecord("粤B00003", PayTime.AddHours(-1), 0, 10, notCharge: 2, isCharge: false);
            AddRecord("粤B00003", PayTime.AddHours(-2), 2, 6);

            // A zero payment adds no record but stamps OutTime and StopTime on every earlier
            // record of the stay.
            Assert.True(SaveSimple("粤B00003", 0, 0, PayTime));

            Assert.All(Records(), r => Assert.Equal(new object[] { PayTime, "1小时0分" }, new object[] { r.OutTime, r.StopTime }));
            Assert.Equal(2, Records().Count);
            // The 2 not given as change is raised as a type 10000 alarm on channel 3, with plate
            // and entry time.
            Assert.Equal("未找零金额:2.00元,车牌号码:粤B00003,进场时间:" + InTime.ToString("yyyy-MM-dd HH:mm:ss"),
                Scalar("select AlarmDesc from tc_systemalarm where AlarmType=10000 and ChannleID=3"));
        }

        [Fact]
        public void SaveNamesSubscriberAndDepartment()
        {
            Exec("insert into tc_userinfo (CarCode, UserNo, UserName, ChargeRuleID, CarColor) values ('粤B00004','U9','张三',12,'白')");
            Exec("insert into pb_department (DeptId, name) values (4,'财务部')");
            // This car has no subscriber row, only a department link with rule 13 valid for 30
            // more days.
            Exec("insert into view_deptuser (CarCode, DeptId, ChargeRuleId, EndDate) values ('粤B00005',4,13,@p0)", Today.AddDays(30));

            SaveSimple("粤B00004", 5, 0, PayTime, 0);
            SaveSimple("粤B00005", 5, 0, PayTime, 0);

            var rows = Records();
            // The subscriber's name, number, rule 12 and colour are copied, with CarType 2.
            Assert.Equal(new object[] { "张三", "U9", 12, 2, "白" }, new object[] { rows[0].EmplyName, rows[0].EmplyNo, rows[0].ChargeRuleID, rows[0].CarType, rows[0].CarColor });
            // The department car takes the department name as its name and the link's rule 13.
            Assert.Equal(new object[] { "财务部", 13, 2 }, new object[] { rows[1].EmplyName, rows[1].ChargeRuleID, rows[1].CarType });
        }

        [Fact]
        public void SourceTwoHundredGoesToBillTableOnly()
        {
            // ChargeSource "200" writes only to the bill table, with neither a main record nor an
            // extension row.
            Assert.True(SaveSimple("粤B00006", 5, 0, PayTime, 1, new ChargeClassModelEx { ChargeSource = "200" }));

            Assert.Empty(Records());
            Assert.Equal(1L, Scalar("select count(*) from tc_chargerecordinfo_bill where CarCode='粤B00006' and RealChargeAmount=5"));
            Assert.Equal(0L, Scalar("select count(*) from tc_chargerecordinfo_ex"));
        }

        [Fact]
        public void NotCashPayInfoIsSavedOnce()
        {
            var charge = new ParkingChargeClass();

            // Returns the new row's ID; the same code saved again returns 0 and adds nothing.
            int id = charge.Save_NotCashPayInfo("粤C00001", InTime, "WX001", 12, 3, 0, 7, PayTime, "", true);

            Assert.Equal(12m, Scalar("select NotCashPayAmount from tc_notcashpayinfo where ID=@p0 and NotCashPayCode='WX001'", id));
            Assert.Equal(0, charge.Save_NotCashPayInfo("粤C00001", InTime, "WX001", 12, 3, 0, 7, PayTime, "", true));
            Assert.Equal(1L, Scalar("select count(*) from tc_notcashpayinfo"));
        }

        [Fact]
        public void BillWithCashAndCashlessPartsSavesTwoRecords()
        {
            // The entry row in tc_usercrdtm is the first in its table, so its ID 1 is the
            // InRecordId asserted below.
            Exec("insert into tc_usercrdtm (CarCode, Crdtm, InOrOut) values ('粤D00001',@p0,0)", InTime);
            var bill = new CommonData.BillData("", "", "粤D00001", InTime, 1, PayTime, null, 20, 20, 0, null);
            // Cash 5 plus cashless 15 must equal the bill's 20; the new record IDs are written
            // back into sure.
            var sure = new CommonData.SureChargeData { operatorID = 7, chargeType = 2, channelID = 3, parkingLotID = 1, cashAmount = 5, notCashAmount = 15, notCashTradeNo = "WX002", notCashChargeSourse = 3 };

            Assert.True(new ParkingChargeClass().AddBillDataRecord(bill, ref sure));

            var rows = Records();
            // The cash record is dated one second before the payment time so it sorts ahead of the
            // cashless one.
            Assert.Equal(new object[] { PayTime.AddSeconds(-1), 5m, sure.cashChargeRecordID }, new object[] { rows[0].ChargeDate, rows[0].RealChargeAmount, rows[0].ID });
            // The cashless record takes ChargeSource 3 from notCashChargeSourse and points to its
            // non-cash payment row through PayRecordId.
            Assert.Equal(new object[] { PayTime, 15m, "3", sure.notCashPayInfoRecordID, sure.notCashChargeRecordID }, new object[] { rows[1].ChargeDate, rows[1].RealChargeAmount, rows[1].ChargeSource, rows[1].PayRecordId, rows[1].ID });
            Assert.Equal(1, Convert.ToInt32(Scalar("select InRecordId from tc_notcashpayinfo where NotCashPayCode='WX002' and NotCashPayAmount=15")));
        }

        [Fact]
        public void BillWhosePartsDoNotAddUpSavesNothing()
        {
            var bill = new CommonData.BillData("", "", "粤D00002", InTime, 1, PayTime, null, 20, 20, 0, null);
            // 5 + 10 falls short of the bill's 20.
            var sure = new CommonData.SureChargeData { cashAmount = 5, notCashAmount = 10, notCashTradeNo = "WX003" };

            Assert.False(new ParkingChargeClass().AddBillDataRecord(bill, ref sure));

            Assert.Empty(Records());
            // The refusal happens before any write, so no non-cash payment row exists either.
            Assert.Equal(0L, Scalar("select count(*) from tc_notcashpayinfo"));
        }

        [Fact]
        public void FullyReducedBillSavesOneRecordWithCoupon()
        {
            var coupons = new List<MallConsumerReliefModel> { new MallConsumerReliefModel { JMTypeID = 4, JMTypeName = "商场券", JMMoney = 6, JMDiscountRate = 10 } };
            // Fee 6, paid 0, reduced 6, with the coupon that covers it.
            var bill = new CommonData.BillData("", "", "粤D00003", InTime, 1, PayTime, null, 6, 0, 6, coupons);
            var sure = new CommonData.SureChargeData { operatorID = 7, channelID = 3, parkingLotID = 1 };

            Assert.True(new ParkingChargeClass().AddBillDataRecord(bill, ref sure));

            var row = Records().Single();
            // A fully reduced bill still saves one record, named after the coupon and with
            // reduction type 2.
            Assert.Equal(new object[] { 0m, 6m, 6m, "商场券", 2, sure.cashChargeRecordID }, new object[] { row.RealChargeAmount, row.ReductionAmount, row.ChargeMoney, row.ReductionsName, row.ReductionType, row.ID });
            Assert.Equal(6m, Scalar("select JMMoney from tc_Charge_JMRecord where CarCode='粤D00003' and JMTypeId=4"));
        }

        [Fact]
        public void CalcCarChargeDataPricesTheStayAndAppliesMoneyCoupon()
        {
            AddRule(1, TimeRule(15, 0, 2, 60));
            // The entry names rule 99, but the data's rule 1 is what prices the stay and what the
            // returned entry carries.
            AddEntry("粤D00004", PayTime.AddHours(-3), 99);
            var data = new CommonData.CarChargeData
            {
                carCodeIn = "粤D00004", inTime = PayTime.AddHours(-3), chargeRuleID = 1, payTime = PayTime,
                MallConsumerReliefModelList = new List<MallConsumerReliefModel> { new MallConsumerReliefModel { JMTypeName = "代金券", JMDiscountRate = 10, JMMoneyLY = 3 } }
            };

            new ParkingChargeClass().CalcCarChargeData(ref data, out tc_usercrdtm_in entry);

            // Three hours at 2 an hour give 6; the money coupon takes 3, leaving 3 to pay.
            Assert.Equal(new object[] { 6m, 3m, 3m, 3m, 1 }, new object[] { data.chargeMoney, data.JMMoney, data.paidMoney, data.MallConsumerReliefModelList[0].JMMoney, entry.ChargeRuleID });
        }

        [Fact]
        public void CarChargeDataRecordIsSavedFromEntryAndIdsCopiedBack()
        {
            // The saved record's rule comes from this entry (8), as the data sets none.
            AddEntry("粤D00005", InTime, 8);
            var data = new CommonData.CarChargeData { carCodeIn = "粤D00005", inTime = InTime, payTime = PayTime, chargeMoney = 6, paidMoney = 6 };
            var sure = new CommonData.SureChargeData { operatorID = 7, channelID = 3, parkingLotID = 1, cashAmount = 6 };

            Assert.True(new ParkingChargeClass().AddCarChargeDataRecord(data, ref sure));

            var row = Records().Single();
            Assert.Equal(new object[] { row.ID, 8, 6m }, new object[] { data.cashChargeRecordID, row.ChargeRuleID, row.RealChargeAmount });
        }

        [Fact]
        public void PrepaymentsAreUsedOldestFirstWithChangeRecord()
        {
            // The change QR code is this format filled with the change record's GUID.
            ConfigInfo.publicParam.xb_change_qrcode_url = "http://pay/change?id={0}";
            AddPrepay("粤E00001", 6, 0, 1, PayTime.AddHours(-3));
            AddPrepay("粤E00001", 4, 0, 1, PayTime.AddHours(-2));
            AddPrepay("粤E00001", 5, 2, 2, PayTime.AddHours(-1));

            // 12 is used from prepayments of 6 and 4 in cash (operator 1) and 5 by type 2
            // (operator 2), oldest first.
            Assert.True(new ParkingChargeClass().Save_PreBusiness("", "粤E00001", "", InTime, 1, PayTime, 12, 3, 1, "1小时", 0));

            var rows = Records();
            // The cash 6 + 4 form one record of 10; the type 2 prepayment gives 2, and its
            // leftover 3 becomes an AmountType 1001 record.
            Assert.Equal(new[] { "1001:3:2:2", "0:2:2:2", "0:10:0:1" }, rows.Select(r => r.AmountType + ":" + (int)r.RealChargeAmount + ":" + r.ChargeType + ":" + r.ChargeUserID));
            // The leftover record is dated two seconds before the payment time, so it sorts first.
            Assert.Equal(PayTime.AddSeconds(-2), rows[0].ChargeDate);
            var changeRow = ACS_Parking.DAL.DbHelper.Query<tc_chargerecordinfo_change>("select * from tc_chargerecordinfo_change").Single();
            Assert.Equal(new object[] { 3m, "http://pay/change?id=" + changeRow.GUID, rows[0].ID }, new object[] { changeRow.ChangeMoney, changeRow.QRCode, changeRow.BusinessId });
            // Every prepayment is marked used (Status 1), including the one only partly used.
            Assert.Equal(0L, Scalar("select count(*) from tc_chargerecordinfo_pre where Status<>1"));
        }

        [Fact]
        public void EachChangeRecordHoldsItsOwnGroupsLeftover()
        {
            AddPrepay("粤E00003", 6, 0, 1, PayTime.AddHours(-3));
            AddPrepay("粤E00003", 4, 2, 2, PayTime.AddHours(-2));

            // 5 is used from cash 6 and type 2 4: the cash group leaves 1 and the type 2 group,
            // unused, leaves all 4.
            Assert.True(new ParkingChargeClass().Save_PreBusiness("", "粤E00003", "", InTime, 1, PayTime, 5, 3, 1, "1小时", 0));

            var changes = ACS_Parking.DAL.DbHelper.Query<tc_chargerecordinfo_change>("select * from tc_chargerecordinfo_change order by ChangeMoney");
            Assert.Equal(new[] { 1m, 4m }, changes.Select(c => c.ChangeMoney));
        }

        [Fact]
        public void PrepaymentsBelowAmountUsedAreRefused()
        {
            AddPrepay("粤E00002", 5, 0, 1, PayTime.AddHours(-1));

            // Prepayments of 5 cannot cover 8, so the call returns false.
            Assert.False(new ParkingChargeClass().Save_PreBusiness("", "粤E00002", "", InTime, 1, PayTime, 8, 3, 1, "1小时", 0));

            Assert.Empty(Records());
            // The refused prepayment keeps Status 0 and no record is written.
            Assert.Equal(0, Convert.ToInt32(Scalar("select Status from tc_chargerecordinfo_pre")));
        }
    }
}
