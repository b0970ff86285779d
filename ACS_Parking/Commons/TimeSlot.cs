using System;
using System.Collections.Generic;
using System.Linq;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// A span of time with an ID; where slots overlap, the one with the lower level covers.
    /// </summary>
    public class TimeSlot
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public int ID { get; set; }
        public int Level { get; set; }

        public TimeSlot(DateTime start, DateTime end, int id, int level)
        {
            Start = start;
            End = end;
            ID = id;
            Level = level;
        }

        /// <summary>
        /// The part of this slot that lies inside other, keeping this slot's ID; empty when they do
        /// not meet.
        /// </summary>
        public List<TimeSlot> GetListFrom(TimeSlot other)
        {
            var list = new List<TimeSlot>();
            DateTime start = Start > other.Start ? Start : other.Start;
            DateTime end = End < other.End ? End : other.End;
            if (start < end) list.Add(new TimeSlot(start, end, ID, Level));
            return list;
        }

        public double GetSeconds()
        {
            return (End - Start).TotalSeconds;
        }

        /// <summary>
        /// The slots of a cut at the bounds of the slots of b; each piece carries the ID of the
        /// covering slot with the lowest level.
        /// </summary>
        public static List<TimeSlot> ListToList(List<TimeSlot> a, List<TimeSlot> b)
        {
            var result = new List<TimeSlot>();
            foreach (TimeSlot slot in a)
            {
                List<DateTime> cuts = b.SelectMany(s => new[] { s.Start, s.End }).Where(t => t > slot.Start && t < slot.End)
                    .Concat(new[] { slot.Start, slot.End }).Distinct().OrderBy(t => t).ToList();
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    TimeSlot cover = b.Where(s => s.Start <= cuts[i] && cuts[i + 1] <= s.End).Concat(new[] { slot }).OrderBy(s => s.Level).First();
                    result.Add(new TimeSlot(cuts[i], cuts[i + 1], cover.ID, cover.Level));
                }
            }
            return result;
        }
    }
}
