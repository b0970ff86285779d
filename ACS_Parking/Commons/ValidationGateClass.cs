using System;
using System.Collections.Generic;
using ACS_Parking.DAL;
using PakingVideo_ParkingCharge;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// Checks made at the gate: whitelist windows, subscription validity, the kind of car.
    /// </summary>
    public class ValidationGateClass
    {
        private class WhiteWindow
        {
            public int WhiteType { get; set; }
            public TimeSpan StartTime { get; set; }
            public TimeSpan EndTime { get; set; }
        }

        /// <summary>
        /// The type (1 or 2) of the plate's whitelist window, with start and end set to that window
        /// on the day of time; 0 when the plate has none.
        /// </summary>
        public int getMyType(string carCode, string time, ref DateTime start, ref DateTime end)
        {
            List<WhiteWindow> list = DbHelper.Query<WhiteWindow>("select WhiteType, StartTime, EndTime from tc_usercarcodewhiteinfo where CarCode=@p0 order by ID limit 1", carCode);
            if (list.Count == 0) return 0;
            DateTime day = DateTime.Parse(time).Date;
            start = day + list[0].StartTime;
            end = day + list[0].EndTime;
            return list[0].WhiteType;
        }

        /// <summary>
        /// Whether the subscription's period covers now.
        /// </summary>
        public bool EachIssue_IsValidity(Model.tc_userinfo model)
        {
            return model.Bgndt <= DateTime.Now && DateTime.Now <= model.Enddt;
        }

        public bool EachIssue_IsValidity(Model.view_deptuser model)
        {
            return model.BeginDate <= DateTime.Now && DateTime.Now <= model.EndDate;
        }

        /// <summary>
        /// Rent for a plate with a subscription, else ShortTime.
        /// </summary>
        public int GetCarType(string carCode)
        {
            return (int)(new BLL.tc_userinfo().GetModelByCarCode(carCode) != null ? DriveType.Rent : DriveType.ShortTime);
        }
    }
}
