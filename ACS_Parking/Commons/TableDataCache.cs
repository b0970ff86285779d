/*
 * Holds whole tables in static fields and loads each one with a single select the first time it is
 * read. Later reads return the same list until a caller sets the property, with null forcing a
 * reload at the next read.
 */
using System.Collections.Generic;
using ACS_Parking.DAL;
using ACS_Parking.Model;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// Tables kept in memory, loaded from the database on first use; set one to null to reload it.
    /// </summary>
    public static class TableDataCache
    {
        /// <summary>
        /// A null field means not yet loaded.
        /// </summary>
        private static List<tc_chargerule> chargerules;
        private static List<tc_parkinglotinfo> parkinglots;
        private static List<tc_channel> channels;
        private static List<pb_holidayinfo> holidays;
        private static List<pb_dictype> dictypes;

        public static List<tc_chargerule> AllChargeruleList
        {
            // Whole table, no filter. An empty table gives an empty list, which is kept and not
            // reloaded.
            get { return chargerules ?? (chargerules = DbHelper.Query<tc_chargerule>("select * from tc_chargerule")); }
            // Setting null makes the next read query the table again.
            set { chargerules = value; }
        }

        public static List<tc_parkinglotinfo> AllParkinglotinfoList
        {
            get { return parkinglots ?? (parkinglots = DbHelper.Query<tc_parkinglotinfo>("select * from tc_parkinglotinfo")); }
            set { parkinglots = value; }
        }

        public static List<tc_channel> AllChannelList
        {
            get { return channels ?? (channels = DbHelper.Query<tc_channel>("select * from tc_channel")); }
            set { channels = value; }
        }

        public static List<pb_holidayinfo> AllHolidayinfoList
        {
            get { return holidays ?? (holidays = DbHelper.Query<pb_holidayinfo>("select * from pb_holidayinfo")); }
            set { holidays = value; }
        }

        public static List<pb_dictype> AllDictypeList
        {
            get { return dictypes ?? (dictypes = DbHelper.Query<pb_dictype>("select * from pb_dictype")); }
            set { dictypes = value; }
        }
    }
}
