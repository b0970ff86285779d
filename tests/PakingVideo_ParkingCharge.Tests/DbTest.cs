using System;
using System.Globalization;
using System.Threading;
using ACS_Parking.Commons;
using ACS_Parking.DAL;
using PakingVideo_ParkingCharge;
using Xunit;

// One database for all tests: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PakingVideo_ParkingCharge.Tests
{
    /// <summary>
    /// Base of the tests: an empty database (db/schema.sql), zh-CN culture as the host runs it,
    /// default switches and fresh caches before each test.
    /// </summary>
    public abstract class DbTest
    {
        protected static readonly DateTime Today = DateTime.Today;

        static DbTest()
        {
            string db = Environment.GetEnvironmentVariable("ACS_PARKING_DB");
            if (!string.IsNullOrEmpty(db))
                DbHelper.ConnectionString = "Server=localhost;Port=3306;Database=" + db + ";Uid=parking;Pwd=parking;CharSet=utf8mb4;";
        }

        protected DbTest()
        {
            CultureInfo zh = new CultureInfo("zh-CN");
            CultureInfo.DefaultThreadCurrentCulture = zh;
            Thread.CurrentThread.CurrentCulture = zh;
            foreach (string table in (DbHelper.Query<TableName>("select table_name as Name from information_schema.tables where table_schema=database()")).ConvertAll(t => t.Name))
                DbHelper.Execute("truncate table `" + table + "`");
            TableDataCache.AllChargeruleList = null;
            TableDataCache.AllParkinglotinfoList = null;
            TableDataCache.AllChannelList = null;
            TableDataCache.AllHolidayinfoList = null;
            TableDataCache.AllDictypeList = null;
            ConfigInfo.IsLongUserToTemp = ConfigInfo.IsFieldCharge = ConfigInfo.IsSetChargeRuleID = ConfigInfo.FieldHaveFree = false;
            ConfigInfo.IsUpLoadMobilceService = ConfigInfo.IsWebRelief = ConfigInfo.IsNoFreeTime = ConfigInfo.IsRiefInTime = false;
            ConfigInfo.IsLongUserChargeByTemp = ConfigInfo.IsDef = ConfigInfo.IsDefultInvoice = false;
            ConfigInfo.LeaveTime = 15;
            OperatorInfo.Model_operator = null;
            ConfigInfo.publicParam.xb_change_qrcode_url = "";
        }

        private class TableName
        {
            public string Name { get; set; }
        }

        protected static int Exec(string sql, params object[] args)
        {
            return DbHelper.Execute(sql, args);
        }

        protected static object Scalar(string sql, params object[] args)
        {
            return DbHelper.Scalar(sql, args);
        }

        /// <summary>
        /// AllFilesName of a time rule: free minutes, day maximum (0: none), one segment 00:00-23:59
        /// at unitAmount per unitMinutes, and whether the free time is charged once passed.
        /// </summary>
        protected static string TimeRule(int freeMinutes, decimal dayMax, decimal unitAmount, int unitMinutes, bool chargeFreeTime = true)
        {
            return "Type,TingChetime1,OnedayMoney,ShiDuanMessage,ZuShiShouFei,RemitParkTime|0&" + freeMinutes + "&" + dayMax
                + "&1,0,00:00,23:59," + unitAmount + "," + unitMinutes + ",0,0&0&0&" + (chargeFreeTime ? "1" : "0");
        }

        /// <summary>
        /// Adds a temporary time rule (rule number 10007) and returns it as the cache holds it.
        /// </summary>
        protected static ACS_Parking.Model.tc_chargerule AddRule(int id, string allFilesName, int chargeNo = 10007, int childRuleId = -1)
        {
            Exec("insert into tc_chargerule (ChargeRuleID, ChargeRuleName, UserType, ChargeNo, AllFilesName, PageName, ChildRuleID) values (@p0,@p1,1,@p2,@p3,'时间收费',@p4)",
                id, "规则" + id, chargeNo, allFilesName, childRuleId);
            TableDataCache.AllChargeruleList = null;
            return TableDataCache.AllChargeruleList.Find(r => r.ChargeRuleID == id);
        }

        /// <summary>
        /// Adds the car's entry record and returns it as the library reads it.
        /// </summary>
        protected static ACS_Parking.Model.tc_usercrdtm_in AddEntry(string carCode, DateTime crdtm, int ruleId, int parkingLotId = 1, string serial = "", int channelId = 1)
        {
            Exec("insert into tc_usercrdtm_in (Serial, CarCode, CarCode2, Crdtm, ParkingLotID, ChargeRuleID, ChannelID, UserName) values (@p0,@p1,'',@p2,@p3,@p4,@p5,'')",
                serial, carCode, crdtm, parkingLotId, ruleId, channelId);
            return new ACS_Parking.BLL.tc_usercrdtm_in().GetModelByCarCodeAndTime(carCode, crdtm);
        }
    }
}
