/*
 * Data-access classes for the car park's charge, user, record and discount tables. Most derive
 * from BllBase, which holds a table name and a key column, and expose thin wrappers over its
 * Where, First, ByKey, Exists, Insert, UpdateRow and DeleteRow. A few classes call DbHelper
 * directly instead. Parameters are positional, @p0, @p1 and so on, matched to the argument order.
 * Several methods choose their condition text by whether serial is empty but always pass every
 * argument, so each index keeps its meaning whichever branch is taken. The classes share no state
 * beyond the database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ACS_Parking.DAL;

namespace ACS_Parking.BLL
{
    /// <summary>
    /// 收费规则
    /// </summary>
    public class tc_chargerule : BllBase<Model.tc_chargerule>
    {
        /// <summary>
        /// The key column given here is what ByKey, Insert, UpdateRow and DeleteRow use for this
        /// table.
        /// </summary>
        public tc_chargerule() : base("tc_chargerule", "ChargeRuleID") { }

        /// <summary>
        /// The where-string goes into the SQL unchanged; a null, empty or whitespace string returns
        /// every rule.
        /// </summary>
        public List<Model.tc_chargerule> GetModelList(string strWhere) { return Where(strWhere); }

        /// <summary>
        /// Looks up by the ChargeRuleID key column and returns null when no rule has that ID.
        /// </summary>
        public Model.tc_chargerule GetModel(int chargeRuleID) { return ByKey(chargeRuleID); }

        /// <summary>
        /// The temporary time-charge rule: rule number 10007, lowest ID.
        /// </summary>
        public Model.tc_chargerule GetTempChargeModel() { return First("ChargeNo=@p0 order by ChargeRuleID", 10007); }

        /// <summary>
        /// The rule's day maximum: value 2 of AllFilesName split on '&amp;'; 0 when it has none.
        /// </summary>
        public decimal GetMaxChargeMoneyByChargeRule(int chargeRule)
        {
            // A missing rule or a null AllFilesName makes parts null. For example, "a&b&25.5"
            // gives 25.5, while "a&b" or "a&b&x" gives 0.
            var parts = GetModel(chargeRule)?.AllFilesName?.Split('&');
            decimal max;
            return parts != null && parts.Length > 2 && decimal.TryParse(parts[2], out max) ? max : 0;
        }

        /// <summary>
        /// Gives 0 when no rule has this ID.
        /// </summary>
        public int Get_ChildRuleByRule(int chargeRule) { return GetModel(chargeRule)?.ChildRuleID ?? 0; }

        /// <summary>
        /// The ID of the rule marked as withholding (IsWithhold), 0 when none.
        /// </summary>
        public int GetWithholdTypeID()
        {
            // Scalar gives null when no rule is marked, and ?? 0 turns that into 0. When several
            // rules are marked, the order by keeps the lowest ID.
            return Convert.ToInt32(DbHelper.Scalar("select ChargeRuleID from tc_chargerule where IsWithhold=1 order by ChargeRuleID limit 1") ?? 0);
        }
    }

    public class tc_userinfo : BllBase<Model.tc_userinfo>
    {
        /// <summary>
        /// The key column is ID. Both lookups below return null when nothing matches.
        /// </summary>
        public tc_userinfo() : base("tc_userinfo", "ID") { }

        public Model.tc_userinfo GetModelBySerial(string serial) { return First("Serial=@p0", serial); }

        /// <summary>
        /// The query has no order by, so when several rows share the plate, any one of them may
        /// come back.
        /// </summary>
        public Model.tc_userinfo GetModelByCarCode(string carCode) { return First("CarCode=@p0", carCode); }
    }

    /// <summary>
    /// Reads a view, and only by plate.
    /// </summary>
    public class view_deptuser : BllBase<Model.view_deptuser>
    {
        public view_deptuser() : base("view_deptuser", "ID") { }

        public Model.view_deptuser GetModelByCarCode(string carCode) { return First("CarCode=@p0", carCode); }
    }

    /// <summary>
    /// 白名单 (时段)
    /// </summary>
    public class tc_usercarcodewhiteinfo
    {
        public bool isWhite(string carCode)
        {
            // True when at least one whitelist row exists for the plate, whatever its time window;
            // ValidationGateClass.getMyType reads the windows.
            return DbHelper.Scalar("select 1 from tc_usercarcodewhiteinfo where CarCode=@p0 limit 1", carCode) != null;
        }
    }

    public class tc_usercrdtm : BllBase<Model.tc_usercrdtm>
    {
        public tc_usercrdtm() : base("tc_usercrdtm", "ID") { }

        public List<Model.tc_usercrdtm> GetModelList(string strWhere) { return Where(strWhere); }

        /// <summary>
        /// GUID of the stay's entry record, by serial when given, else by plate.
        /// </summary>
        public string Get_InGUID(string serial, string carCode, DateTime inTime)
        {
            // When serial is null or empty the plate is used, otherwise the serial. Only entry
            // rows (InOrOut=0) whose Crdtm equals inTime exactly count. The newest ID wins, and
            // the result is null when none match.
            return (string)DbHelper.Scalar("select GUID from tc_usercrdtm where " + (string.IsNullOrEmpty(serial) ? "CarCode=@p1" : "Serial=@p0")
                + " and Crdtm=@p2 and InOrOut=0 order by ID desc limit 1", serial, carCode, inTime);
        }

        public int Get_InIDByCarCodeAndTime(string carCode, DateTime inTime)
        {
            // Matches by plate and exact entry time only, and returns 0 when no entry row matches.
            return Convert.ToInt32(DbHelper.Scalar("select ID from tc_usercrdtm where CarCode=@p0 and Crdtm=@p1 and InOrOut=0 order by ID desc limit 1", carCode, inTime) ?? 0);
        }
    }

    public class tc_usercrdtm_in : BllBase<Model.tc_usercrdtm_in>
    {
        public tc_usercrdtm_in() : base("tc_usercrdtm_in", "ID") { }

        /// <summary>
        /// Crdtm must equal inTime exactly. The result is null when no row matches.
        /// </summary>
        public Model.tc_usercrdtm_in GetModelByCarCodeAndTime(string carCode, DateTime inTime) { return First("CarCode=@p0 and Crdtm=@p1", carCode, inTime); }
    }

    public class tc_chargequerycost : BllBase<Model.tc_chargequerycost>
    {
        /// <summary>
        /// The key column is RecordId, which Delete uses below.
        /// </summary>
        public tc_chargequerycost() : base("tc_chargequerycost", "RecordId") { }

        public List<Model.tc_chargequerycost> GetModelList(string strWhere) { return Where(strWhere); }

        /// <summary>
        /// The key that Insert returns is dropped here.
        /// </summary>
        public void Add(Model.tc_chargequerycost model) { Insert(model); }

        public void Update(Model.tc_chargequerycost model) { UpdateRow(model); }

        public void Delete(int recordId) { DeleteRow(recordId); }
    }

    public class tc_chargerecordinfobyparkinglot : BllBase<Model.tc_chargerecordinfobyparkinglot>
    {
        public tc_chargerecordinfobyparkinglot() : base("tc_chargerecordinfobyparkinglot", "ID") { }

        public List<Model.tc_chargerecordinfobyparkinglot> GetModelList(string strWhere) { return Where(strWhere); }

        public void Add(Model.tc_chargerecordinfobyparkinglot model) { Insert(model); }
    }

    public class tc_longusertocasualuser : BllBase<Model.tc_longusertocasualuser>
    {
        public tc_longusertocasualuser() : base("tc_longusertocasualuser", "ID") { }

        /// <summary>
        /// The switch registered for this stay.
        /// </summary>
        public Model.tc_longusertocasualuser GetModeByCarCodeInTime(string carCode, DateTime inTime) { return First("CarCode=@p0 and InTime=@p1 order by ID desc", carCode, inTime); }
    }

    public class pb_holidayinfo : BllBase<Model.pb_holidayinfo>
    {
        public pb_holidayinfo() : base("pb_holidayinfo", "RecordId") { }

        public List<Model.pb_holidayinfo> GetModelList(string strWhere) { return Where(strWhere); }
    }

    public class tc_chargerecordinfo : BllBase<Model.tc_chargerecordinfo>
    {
        public tc_chargerecordinfo() : base("tc_chargerecordinfo", "ID") { }

        public List<Model.tc_chargerecordinfo> GetModelList(string strWhere) { return Where(strWhere); }

        /// <summary>
        /// The payments of this stay (by serial when given, else by plate or carCode2; same InTime
        /// and lot; ChargeDate within the last days), oldest first.
        /// </summary>
        public List<Model.tc_chargerecordinfo> GetModelListByDays(string serial, string carCode, DateTime inTime, int parkingLotID, out string strWhere, int days, string carCode2)
        {
            // Without a serial, a row matches on carCode or on carCode2. The check @p2<>'' keeps
            // an empty carCode2 from matching rows whose CarCode is empty. With a serial, only the
            // serial counts.
            strWhere = (string.IsNullOrEmpty(serial) ? "(CarCode=@p1 or (@p2<>'' and CarCode=@p2))" : "Serial=@p0")
                + " and InTime=@p3 and ParkingLotID=@p4 and ChargeDate>=@p5";
            // The order must match the indexes: p0 serial, p1 carCode, p2 carCode2, p3 inTime, p4
            // lot, p5 cutoff. With days 3, the cutoff is now minus three days, at the current time
            // of day.
            object[] args = { serial, carCode, carCode2, inTime, parkingLotID, DateTime.Now.AddDays(-days) };
            // Ties on ChargeDate are broken by ID, so the list order is stable.
            var list = DbHelper.Query<Model.tc_chargerecordinfo>("select * from tc_chargerecordinfo where " + strWhere + " order by ChargeDate, ID", args);
            // This runs after the query, so the out value carries the condition with its argument
            // values in brackets. The query itself used only the plain condition.
            strWhere += " [" + string.Join(", ", args) + "]";
            return list;
        }

        public Model.tc_chargerecordinfo GetModelBySerial(string serial, int parkingLotID, DateTime chargeTime, int chargeType, string chargeSource)
        {
            // Matches the same payment by serial; see SamePayment.
            return SamePayment("Serial", serial, parkingLotID, chargeTime, chargeType, chargeSource);
        }

        public Model.tc_chargerecordinfo GetModelByCarCode(string carCode, int parkingLotID, DateTime chargeTime, int chargeType, string chargeSource)
        {
            return SamePayment("CarCode", carCode, parkingLotID, chargeTime, chargeType, chargeSource);
        }

        /// <summary>
        /// The record with this plate or serial, lot, ChargeDate, ChargeType and ChargeSource.
        /// </summary>
        private Model.tc_chargerecordinfo SamePayment(string column, string value, int parkingLotID, DateTime chargeTime, int chargeType, string chargeSource)
        {
            // column comes only from the two callers above. ChargeDate must equal chargeTime
            // exactly. MySQL's null-safe <=> lets a null chargeSource match rows whose
            // ChargeSource is null.
            return First(column + "=@p0 and ParkingLotID=@p1 and ChargeDate=@p2 and ChargeType=@p3 and ChargeSource<=>@p4", value, parkingLotID, chargeTime, chargeType, chargeSource);
        }

        public bool IsExistsByCSAndInTime(string serial, string carCode, DateTime inTime)
        {
            // Any payment row for the stay counts; the lot is not checked.
            return Exists((string.IsNullOrEmpty(serial) ? "CarCode=@p1" : "Serial=@p0") + " and InTime=@p2", serial, carCode, inTime);
        }

        public int Add(Model.tc_chargerecordinfo model) { return Insert(model); }

        public bool Update(Model.tc_chargerecordinfo model) { return UpdateRow(model); }

        public void Delete(int recordId) { DeleteRow(recordId); }
    }

    /// <summary>
    /// 账单表: charge records of source "200"
    /// </summary>
    public class tc_chargerecordinfo_bill
    {
        /// <summary>
        /// Uses the tc_chargerecordinfo model but writes to the bill table, with ID as the key
        /// column.
        /// </summary>
        public int Add(Model.tc_chargerecordinfo model) { return (int)DbHelper.Insert("tc_chargerecordinfo_bill", model, "ID"); }
    }

    public class tc_chargerecordinfo_pre : BllBase<Model.tc_chargerecordinfo_pre>
    {
        public tc_chargerecordinfo_pre() : base("tc_chargerecordinfo_pre", "RecordID") { }

        /// <summary>
        /// This stay's prepayments not yet used (Status 0), oldest first.
        /// </summary>
        public List<Model.tc_chargerecordinfo_pre> GetUsableModelList(string serial, string carCode, DateTime inTime, string carCode2)
        {
            // Arguments map p0 serial, p1 carCode, p2 carCode2, p3 inTime. Plate matching works as
            // in GetModelListByDays, and RecordID breaks ties on AddTime.
            return DbHelper.Query<Model.tc_chargerecordinfo_pre>("select * from tc_chargerecordinfo_pre where Status=0 and InTime=@p3 and "
                + (string.IsNullOrEmpty(serial) ? "(CarCode=@p1 or (@p2<>'' and CarCode=@p2))" : "Serial=@p0") + " order by AddTime, RecordID", serial, carCode, carCode2, inTime);
        }

        public bool UpdateStatusByRecordID(long[] recordIDs, int status)
        {
            // Returns false without querying when the ID array is null or empty.
            if (recordIDs == null || recordIDs.Length == 0) return false;
            var args = new List<object> { status };
            args.AddRange(recordIDs.Cast<object>());
            // status is @p0 and the IDs are @p1 to @pN. For example, IDs {5,9} with status 1 give
            // "in (@p1,@p2)" with args [1,5,9]. True when at least one row changed.
            return DbHelper.Execute("update tc_chargerecordinfo_pre set Status=@p0 where RecordID in (" + string.Join(",", recordIDs.Select((r, i) => "@p" + (i + 1))) + ")", args.ToArray()) > 0;
        }
    }

    public class tc_chargerecordinfo_change : BllBase<Model.tc_chargerecordinfo_change>
    {
        public tc_chargerecordinfo_change() : base("tc_chargerecordinfo_change", "ID") { }

        /// <summary>
        /// True when Insert returns a positive value.
        /// </summary>
        public bool Add(Model.tc_chargerecordinfo_change model) { return Insert(model) > 0; }
    }

    public class tc_chargerecordinfo_ex : BllBase<Model.tc_chargerecordinfo_ex>
    {
        public tc_chargerecordinfo_ex() : base("tc_chargerecordinfo_ex", "ID") { }

        public void Add(Model.tc_chargerecordinfo_ex model) { Insert(model); }
    }

    /// <summary>
    /// 包天用户 (held by the charge classes; no member is called)
    /// </summary>
    public class tc_onedayuserinfo
    {
    }

    public class tc_onedaychargeruleset : BllBase<Model.tc_onedaychargeruleset>
    {
        public tc_onedaychargeruleset() : base("tc_onedaychargeruleset", "ID") { }

        /// <summary>
        /// First rule set for the charge rule, or null when none exists.
        /// </summary>
        public Model.tc_onedaychargeruleset GetModelByChargeRule(int chargeRule) { return First("ChargeRuleID=@p0", chargeRule); }
    }

    public class tc_onedaychargeinfo : BllBase<Model.tc_onedaychargeinfo>
    {
        public tc_onedaychargeinfo() : base("tc_onedaychargeinfo", "ID") { }

        public List<Model.tc_onedaychargeinfo> GetModelList(string strWhere) { return Where(strWhere); }

        public bool Add(Model.tc_onedaychargeinfo model) { return Insert(model) > 0; }

        public bool Update(Model.tc_onedaychargeinfo model) { return UpdateRow(model); }
    }

    public class tc_carcoderelief : BllBase<Model.tc_carcoderelief>
    {
        public tc_carcoderelief() : base("tc_carcoderelief", "RecordID") { }

        public List<Model.tc_carcoderelief> GetModelList(string strWhere) { return Where(strWhere); }

        /// <summary>
        /// The result of DeleteRow is dropped, so a missing row goes unnoticed.
        /// </summary>
        public void Delete(int recordID) { DeleteRow(recordID); }
    }

    public class tc_carcodereliefrecords : BllBase<Model.tc_carcodereliefrecords>
    {
        public tc_carcodereliefrecords() : base("tc_carcodereliefrecords", "ID") { }

        public void Add(Model.tc_carcodereliefrecords model) { Insert(model); }
    }

    public class tc_Charge_JM : BllBase<Model.tc_Charge_JM>
    {
        public tc_Charge_JM() : base("tc_Charge_JM", "JMTypeId") { }

        public List<Model.tc_Charge_JM> GetModelList(string strWhere) { return Where(strWhere); }

        public Model.tc_Charge_JM GetModel(int jmTypeID) { return ByKey(jmTypeID); }

        /// <summary>
        /// Whether the discount kind is a 行呗 coupon: a discount type of this kind is named so.
        /// </summary>
        public bool IsXBJM(int jmKind) { return Exists("JMKind=@p0 and JMTypeName like @p1", jmKind, "%行呗%"); }
    }

    public class tc_Charge_JMRecord : BllBase<Model.tc_Charge_JMRecord>
    {
        public tc_Charge_JMRecord() : base("tc_Charge_JMRecord", "ID") { }

        public bool Add(Model.tc_Charge_JMRecord model) { return Insert(model) > 0; }

        /// <summary>
        /// Builds a relief record from its arguments and adds it.
        /// </summary>
        public bool AddModel(string remark, string userName, string serial, string carCode, DateTime inTime, int jmKind, int deviceSysID, int deviceId, int jmTypeID, decimal jmMoney, decimal jmTime, decimal jmDiscountRate, decimal jmMoneyLY, string jmNumber, string operatorID, DateTime operatorDate)
        {
            // jmKind goes to UserTypeId, and jmTime is converted to double for JMTime. True when
            // Insert returns a positive value.
            return Add(new Model.tc_Charge_JMRecord
            {
                Remark = remark, UserName = userName, Serial = serial, CarCode = carCode, InTime = inTime, UserTypeId = jmKind, DeviceSysID = deviceSysID, DeviceId = deviceId,
                JMTypeId = jmTypeID, JMMoney = jmMoney, JMTime = (double)jmTime, JMDiscount = jmDiscountRate, JMMoneyLY = jmMoneyLY, JMNumber = jmNumber, OperatorId = operatorID, OperatorDate = operatorDate
            });
        }
    }

    public class pb_department : BllBase<Model.pb_department>
    {
        public pb_department() : base("pb_department", "DeptId") { }

        public Model.pb_department GetModel(int deptId) { return ByKey(deptId); }
    }

    public class pb_operator
    {
        public string Get_OperatorName(string operatorID)
        {
            // Null when no operator has this ID.
            return (string)DbHelper.Scalar("select OperatorName from pb_operator where OperatorID=@p0", operatorID);
        }
    }

    public class tc_systemalarm : BllBase<Model.tc_systemalarm>
    {
        public tc_systemalarm() : base("tc_systemalarm", "ID") { }

        public int Add(Model.tc_systemalarm model) { return Insert(model); }
    }

    public class tc_notcashpayinfo : BllBase<Model.tc_notcashpayinfo>
    {
        public tc_notcashpayinfo() : base("tc_notcashpayinfo", "ID") { }

        /// <summary>
        /// True when any record has this cashless pay code.
        /// </summary>
        public bool IsExistsByNotCashPayCode(string notCashPayCode) { return Exists("NotCashPayCode=@p0", notCashPayCode); }

        public int Add(Model.tc_notcashpayinfo model) { return Insert(model); }
    }

    public class tc_etcpay
    {
        /// <summary>
        /// Links the ETC exit order to its charge record.
        /// </summary>
        public void UpdateChargeRecordIdByKey(string etcExitOrderNo, int chargeRecordId)
        {
            // Updates every row with this order number; no match changes nothing and raises no
            // error.
            DbHelper.Execute("update tc_etcpay set ChargeRecordId=@p0 where EtcExitOrderNo=@p1", chargeRecordId, etcExitOrderNo);
        }
    }

    public class tc_parkinglotinfo : BllBase<Model.tc_parkinglotinfo>
    {
        public tc_parkinglotinfo() : base("tc_parkinglotinfo", "RecordId") { }

        /// <summary>
        /// Looks up by the RecordId key column.
        /// </summary>
        public Model.tc_parkinglotinfo GetModel(int parkingLotID) { return ByKey(parkingLotID); }

        public List<Model.tc_parkinglotinfo> GetModelList(string strWhere) { return Where(strWhere); }
    }

    public class tc_discountcouponrecords : BllBase<Model.tc_discountcouponrecords>
    {
        /// <summary>
        /// The key column here is lower-case "id".
        /// </summary>
        public tc_discountcouponrecords() : base("tc_discountcouponrecords", "id") { }

        public bool Add(Model.tc_discountcouponrecords model) { return Insert(model) > 0; }
    }
}
