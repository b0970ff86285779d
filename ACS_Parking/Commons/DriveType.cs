namespace PakingVideo_ParkingCharge
{
    /// <summary>
    /// 车辆类型 (stored in tc_chargerecordinfo.CarType). Declared in the library's namespace because
    /// System.IO.DriveType shares the name.
    /// </summary>
    public enum DriveType
    {
        /// <summary>临时车</summary>
        ShortTime = 0,
        /// <summary>月租车</summary>
        Rent = 1,
        /// <summary>登记车辆 (约车人/部门)</summary>
        TempPreDertermine = 2,
        /// <summary>残疾人车辆</summary>
        DefKingdee_Dealed = 3
    }
}
