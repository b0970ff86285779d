/*
 * Carriers for payment data passed from the host, each nested in CommonData. BillData is filled
 * through its constructor, while CarChargeData and SureChargeData are filled by setting properties
 * one by one. No class here checks its values; they only hold what callers put in.
 */
using System;
using System.Collections.Generic;
using ACS_Parking.Model;

namespace ACS_Parking.Commons.CommonBusiness
{
    /// <summary>
    /// The data that a payment carries from the host to the library.
    /// </summary>
    public class CommonData
    {
        /// <summary>
        /// 账单: what a stay owes and what was paid for it
        /// </summary>
        public class BillData
        {
            /// <summary>
            /// Copies every argument as given, null lists included. cashChargeRecordID and
            /// notCashChargeRecordID are not parameters, so they stay 0 until set.
            /// </summary>
            public BillData(string userName, string serial, string carCode, DateTime inTime, int chargeRuleID, DateTime payTime, DateTime? lastOutTime, decimal chargeMoney, decimal paidMoney, decimal JMMoney, List<MallConsumerReliefModel> MallConsumerReliefModelList)
            {
                this.userName = userName;
                this.serial = serial;
                this.carCode = carCode;
                this.inTime = inTime;
                this.chargeRuleID = chargeRuleID;
                this.payTime = payTime;
                this.lastOutTime = lastOutTime;
                this.chargeMoney = chargeMoney;
                this.paidMoney = paidMoney;
                this.JMMoney = JMMoney;
                this.MallConsumerReliefModelList = MallConsumerReliefModelList;
            }

            public string userName { get; set; }
            public string serial { get; set; }
            public string carCode { get; set; }
            public DateTime inTime { get; set; }
            public DateTime payTime { get; set; }
            /// <summary>
            /// Nullable, unlike inTime and payTime, so a bill can have no earlier exit time.
            /// </summary>
            public DateTime? lastOutTime { get; set; }
            public int chargeRuleID { get; set; }
            public decimal chargeMoney { get; set; }
            public decimal paidMoney { get; set; }
            public decimal JMMoney { get; set; }
            public List<MallConsumerReliefModel> MallConsumerReliefModelList { get; set; }
            public int cashChargeRecordID { get; set; }
            public int notCashChargeRecordID { get; set; }
        }

        /// <summary>
        /// 车辆缴费数据: the stay, its fee and its coupons
        /// </summary>
        public class CarChargeData
        {
            public string carCodeIn { get; set; }
            /// <summary>
            /// Nullable here, while BillData.inTime always holds a value.
            /// </summary>
            public DateTime? inTime { get; set; }
            public DateTime outTime { get; set; }
            public int chargeRuleID { get; set; }
            public DateTime payTime { get; set; }
            public decimal chargeMoney { get; set; }
            public decimal paidMoney { get; set; }
            public decimal JMMoney { get; set; }
            public decimal ReceivedAmount { get; set; }
            public decimal ReductionCost { get; set; }
            public decimal NotCharge { get; set; }
            /// <summary>
            /// Stays null until a caller assigns a list.
            /// </summary>
            public List<DateTime> ListChargeTime { get; set; }
            /// <summary>
            /// May be null; nothing here creates an empty list.
            /// </summary>
            public List<MallConsumerReliefModel> MallConsumerReliefModelList { get; set; }
            public int cashChargeRecordID { get; set; }
            public int notCashChargeRecordID { get; set; }
        }

        /// <summary>
        /// 确认缴费数据: how the bill is paid (cash part and cashless part)
        /// </summary>
        public class SureChargeData
        {
            public int operatorID { get; set; }
            public int chargeType { get; set; }
            public int channelID { get; set; }
            public int parkingLotID { get; set; }
            public int deviceID { get; set; }
            /// <summary>
            /// The cash part of the payment. notCashAmount below holds the cashless part, and the
            /// code does not check that the two add up to the bill.
            /// </summary>
            public decimal cashAmount { get; set; }
            public decimal notCashAmount { get; set; }
            public string notCashTradeNo { get; set; }
            public int notCashChargeSourse { get; set; }
            public int chargeTypeNew { get; set; }
            public int notCashChargeSourseNew { get; set; }
            public string invoice_trade_no { get; set; }
            public string extend_info { get; set; }
            public string paytradeNo { get; set; }
            /// <summary>
            /// These record IDs default to 0 until a caller stores the IDs of saved rows.
            /// </summary>
            public int cashChargeRecordID { get; set; }
            public int notCashChargeRecordID { get; set; }
            public int notCashPayInfoRecordID { get; set; }
        }
    }
}
