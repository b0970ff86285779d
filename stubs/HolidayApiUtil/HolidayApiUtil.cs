// Stand-in that replaces the maker's native fee library ("动态库"), which HolidayApiUtil wrapped.
// It registers charge rules parsed from tc_chargerule.AllFilesName, loads week and holiday plans,
// and really prices stays: the fee (Money), the time until the fee next rises (Rests) and by how
// much it rises then (Stepa). Only the members that JiSCost calls are here.
using ACS_Parking.Model;
using PakingVideo_ParkingCharge;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ACS_Parking.Commons
{
    /// <summary>
    /// 收费规则与算费（替代厂家动态库）
    /// </summary>
    public static class HolidayApiUtil
    {
        /// <summary>
        /// A registered rule: its settings and its time segments.
        /// </summary>
        private class Rule
        {
            public ChargeRuleModel Settings;
            public List<RuleInfo> Segments;
        }

        /// <summary>
        /// How far after the leave time Rests and Stepa look for the next rise, in minutes.
        /// </summary>
        private const int SearchMinutes = 24 * 60;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        private static ConcurrentDictionary<int, Rule> Rules = new ConcurrentDictionary<int, Rule>();

        // The plans loaded for the next calculation. JiSCost loads a plan and prices on the same
        // thread, so each thread keeps its own; Money reads them only when its flags say so.
        [ThreadStatic]
        private static int[] WeekRules;
        [ThreadStatic]
        private static Dictionary<DateTime, int> HolidayRules;

        /// <summary>
        /// 注册收费规则：按 ChargeRuleID 保存从 AllFilesName 解析出的规则
        /// </summary>
        public static void SetChargeRule(tc_chargerule model)
        {
            if (model == null)
                return;
            Rule rule = ParseRule(model);
            if (rule != null)
            {
                Rules[model.ChargeRuleID] = rule;
            }
            else
            {
                // A text without the layout (e.g. a custom rule holding TempChargeId) registers
                // as nothing; Money then falls back to the child rule.
                Rule old;
                Rules.TryRemove(model.ChargeRuleID, out old);
            }
        }

        /// <summary>
        /// 计算停车费用
        /// </summary>
        public static decimal Money(DateTime enter, DateTime leave, int chargemode, int jmstop, DateTime? start, DateTime? end, int childruleid, int rule_wid, int rule_hid, int rule_whallid, int rule_hhallid)
        {
            Rule rule = FindRule(chargemode, childruleid);
            if (rule == null || leave <= enter)
                return 0;

            // Free time is judged on the whole stay. Past it, charging starts at entry when the
            // rule charges the free time too (or jmstop is 1), otherwise after the free minutes.
            DateTime chargeFrom = enter;
            if (jmstop != 1)
            {
                int free = rule.Settings.FreeTime;
                if ((leave - enter).TotalMinutes <= free)
                    return 0;
                if (!rule.Settings.IsFreeTimeCharge)
                    chargeFrom = enter.AddMinutes(free);
            }

            // The subscription's validity [start, end] costs nothing.
            DateTime? paidFrom = null, paidTo = null;
            if (start.HasValue && end.HasValue && end.Value > start.Value)
            {
                paidFrom = start;
                paidTo = end;
            }

            bool useWeek = (rule_wid == 1 || rule_whallid == 1) && WeekRules != null;
            bool useHoliday = (rule_hid == 1 || rule_hhallid == 1) && HolidayRules != null;

            // The stay is cut into 24-hour blocks from entry, and each block into runs of calendar
            // days that share one rule (without plans: the whole block). Each run is priced by its
            // rule and capped by that rule's day maximum; the runs are summed.
            decimal total = 0;
            for (DateTime block = enter; block < leave; block = block.AddDays(1))
            {
                DateTime blockEnd = block.AddDays(1) < leave ? block.AddDays(1) : leave;
                DateTime from = block;
                while (from < blockEnd)
                {
                    Rule dayRule = RuleOfDay(from.Date, rule, useWeek, useHoliday);
                    DateTime to = from.Date.AddDays(1);
                    while (to < blockEnd && RuleOfDay(to, rule, useWeek, useHoliday) == dayRule)
                        to = to.AddDays(1);
                    if (to > blockEnd)
                        to = blockEnd;
                    total += PriceRun(dayRule, from > chargeFrom ? from : chargeFrom, to, paidFrom, paidTo);
                    from = to;
                }
            }
            return total;
        }

        /// <summary>
        /// 距离下次计费的时间（单位：百秒）
        /// </summary>
        public static decimal Rests(DateTime enter, DateTime leave, int chargemode, int jmstop, DateTime? start, DateTime? end, int childruleid, int rule_wid, int rule_hid, int rule_whallid, int rule_hhallid)
        {
            DateTime rise;
            decimal step;
            Func<DateTime, decimal> fee = t => Money(enter, t, chargemode, jmstop, start, end, childruleid, rule_wid, rule_hid, rule_whallid, rule_hhallid);
            if (!FindRise(fee, leave, out rise, out step))
                return SearchMinutes * 60 / 100m;
            // The fee at leave holds until one second before the rise.
            return (decimal)((rise - leave).TotalSeconds - 1) / 100m;
        }

        /// <summary>
        /// 下次计费时增加的金额
        /// </summary>
        public static decimal Stepa(DateTime enter, DateTime leave, int chargemode, int jmstop, DateTime? start, DateTime? end, int childruleid, int rule_wid, int rule_hid, int rule_whallid, int rule_hhallid)
        {
            DateTime rise;
            decimal step;
            Func<DateTime, decimal> fee = t => Money(enter, t, chargemode, jmstop, start, end, childruleid, rule_wid, rule_hid, rule_whallid, rule_hhallid);
            FindRise(fee, leave, out rise, out step);
            return step;
        }

        /// <summary>
        /// 周计划缓冲区："周一,...,周日" 七个规则ID（0 为沿用原规则）
        /// </summary>
        public static byte[] GetWeekChargeRuleData(pb_holidayinfo model)
        {
            int[] week = ParseWeek(model == null ? null : model.WeekChargeRuleIds);
            return Encoding.UTF8.GetBytes(string.Join(",", week));
        }

        /// <summary>
        /// 节假日缓冲区：每个 ChargeRuleId 一份 "首日|末日|规则ID;..."
        /// </summary>
        public static ConcurrentDictionary<int, byte[]> GetHolidayChargeRuleData(List<pb_holidayinfo> list)
        {
            ConcurrentDictionary<int, byte[]> result = new ConcurrentDictionary<int, byte[]>();
            if (list == null)
                return result;
            foreach (var group in list.Where(h => h != null).GroupBy(h => h.ChargeRuleId))
            {
                List<string> rows = new List<string>();
                foreach (pb_holidayinfo item in group)
                {
                    int ruleId = ToInt((item.HolidayChargeRuleIds ?? "").Split(',')[0]);
                    if (ruleId != 0 && item.EndDate >= item.StartDate)
                        rows.Add(item.StartDate.ToString("yyyy-MM-dd", Inv) + "|" + item.EndDate.ToString("yyyy-MM-dd", Inv) + "|" + ruleId);
                }
                if (rows.Count > 0)
                    result[group.Key] = Encoding.UTF8.GetBytes(string.Join(";", rows));
            }
            return result;
        }

        /// <summary>
        /// 载入周计划，供下次算费使用
        /// </summary>
        public static void SetWeekChargeRuleData(byte[] data)
        {
            WeekRules = data == null ? null : ParseWeek(Encoding.UTF8.GetString(data));
        }

        /// <summary>
        /// 载入节假日计划，供下次算费使用
        /// </summary>
        public static void SetHolidayChargeRuleData(byte[] data)
        {
            HolidayRules = null;
            if (data == null)
                return;
            Dictionary<DateTime, int> days = new Dictionary<DateTime, int>();
            foreach (string row in Encoding.UTF8.GetString(data).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = row.Split('|');
                DateTime first, last;
                if (fields.Length < 3
                    || !DateTime.TryParseExact(fields[0].Trim(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out first)
                    || !DateTime.TryParseExact(fields[1].Trim(), "yyyy-MM-dd", Inv, DateTimeStyles.None, out last))
                    continue;
                int ruleId = ToInt(fields[2]);
                // A holiday longer than a year is cut at a year.
                for (DateTime day = first; day <= last && day < first.AddYears(1); day = day.AddDays(1))
                    days[day] = ruleId;
            }
            HolidayRules = days;
        }

        /// <summary>
        /// Parses "names|v0&amp;v1&amp;...&amp;v6": v1 free minutes, v2 day maximum, v3 segments
        /// ("count,RowIndex,StartTime,EndTime,UnitAmount,UnitTime,MostAmount,x,..."), v6 "1" when
        /// the free time is charged too. Null when the text does not have this layout.
        /// </summary>
        private static Rule ParseRule(tc_chargerule model)
        {
            try
            {
                string text = model.AllFilesName ?? "";
                string[] values = text.Split('&');
                if (values[0].IndexOf('|') < 0 || values.Length < 7)
                    return null;
                ChargeRuleModel settings = new ChargeRuleModel();
                settings.ChargeRuleNo = model.ChargeRuleID;
                settings.ChargeType = ToInt(values[0].Substring(values[0].IndexOf('|') + 1));
                settings.FreeTime = int.Parse(values[1].Trim(), Inv);
                settings.AllDayMostAmount = ToDecimal(values[2]);
                settings.IsFreeTimeCharge = values[6].Trim() == "1";

                string[] fields = values[3].Split(',');
                int count = int.Parse(fields[0].Trim(), Inv);
                List<RuleInfo> segments = new List<RuleInfo>();
                for (int i = 0; i < count; i++)
                {
                    int k = 1 + 7 * i;
                    RuleInfo segment = new RuleInfo();
                    segment.RowIndex = int.Parse(fields[k].Trim(), Inv);
                    segment.StartTime = fields[k + 1].Trim();
                    segment.EndTime = fields[k + 2].Trim();
                    segment.UnitAmount = ToDecimal(fields[k + 3]);
                    segment.UnitTime = ToDecimal(fields[k + 4]);
                    segment.MostAmount = ToDecimal(fields[k + 5]);
                    // Bad times fail here, at registration, rather than in Money.
                    Clock(segment.StartTime, false);
                    Clock(segment.EndTime, true);
                    segments.Add(segment);
                }
                return new Rule { Settings = settings, Segments = segments };
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The rule chargemode names, else childruleid's, else null.
        /// </summary>
        private static Rule FindRule(int chargemode, int childruleid)
        {
            Rule rule;
            if (chargemode != 0 && Rules.TryGetValue(chargemode, out rule))
                return rule;
            if (Rules.TryGetValue(childruleid, out rule))
                return rule;
            return null;
        }

        /// <summary>
        /// The rule for a calendar day: the holiday plan's, else the week plan's, else the normal one.
        /// A plan naming an unregistered rule keeps the normal one.
        /// </summary>
        private static Rule RuleOfDay(DateTime day, Rule normal, bool useWeek, bool useHoliday)
        {
            int ruleId;
            Rule rule;
            if (useHoliday && HolidayRules.TryGetValue(day, out ruleId) && Rules.TryGetValue(ruleId, out rule))
                return rule;
            if (useWeek)
            {
                // DayOfWeek counts from Sunday; the plan from Monday.
                ruleId = WeekRules[((int)day.DayOfWeek + 6) % 7];
                if (ruleId != 0 && Rules.TryGetValue(ruleId, out rule))
                    return rule;
            }
            return normal;
        }

        /// <summary>
        /// The fee of [from, to) under one rule. For each segment and each stretch of its daily
        /// windows, the charged time inside is rounded up to whole units (e.g. 61 minutes at 60 is 2 units),
        /// times the unit price, capped by the segment's MostAmount; the sum is capped by the
        /// rule's day maximum. 0 for either cap means none.
        /// </summary>
        private static decimal PriceRun(Rule rule, DateTime from, DateTime to, DateTime? paidFrom, DateTime? paidTo)
        {
            if (to <= from)
                return 0;
            decimal sum = 0;
            foreach (RuleInfo segment in rule.Segments)
            {
                TimeSpan open = Clock(segment.StartTime, false);
                TimeSpan close = Clock(segment.EndTime, true);
                // A window ending at or before its start runs over midnight.
                if (close <= open)
                    close = close.Add(TimeSpan.FromDays(1));
                // A window that goes on where the last one ended (a whole-day segment over
                // midnight) is one stretch, rounded up once.
                long pending = 0;
                DateTime lastEnd = DateTime.MinValue;
                for (DateTime day = from.Date.AddDays(-1); day < to; day = day.AddDays(1))
                {
                    DateTime a = day + open > from ? day + open : from;
                    DateTime b = day + close < to ? day + close : to;
                    long ticks = ChargedTicks(a, b, paidFrom, paidTo);
                    if (ticks <= 0)
                        continue;
                    if (a != lastEnd)
                    {
                        sum += SegmentAmount(segment, pending);
                        pending = 0;
                    }
                    pending += ticks;
                    lastEnd = b;
                }
                sum += SegmentAmount(segment, pending);
            }
            decimal dayMost = rule.Settings.AllDayMostAmount;
            return dayMost > 0 && sum > dayMost ? dayMost : sum;
        }

        /// <summary>
        /// Started units of a stretch at the unit price, capped by the segment's own maximum.
        /// </summary>
        private static decimal SegmentAmount(RuleInfo segment, long ticks)
        {
            if (ticks <= 0)
                return 0;
            decimal units = segment.UnitTime > 0 ? Math.Ceiling(ticks / (segment.UnitTime * TimeSpan.TicksPerMinute)) : 1;
            decimal amount = units * segment.UnitAmount;
            return segment.MostAmount > 0 && amount > segment.MostAmount ? segment.MostAmount : amount;
        }

        /// <summary>
        /// Length of [a, b) less its part inside the subscription's validity.
        /// </summary>
        private static long ChargedTicks(DateTime a, DateTime b, DateTime? paidFrom, DateTime? paidTo)
        {
            if (b <= a)
                return 0;
            long ticks = (b - a).Ticks;
            if (paidFrom.HasValue)
            {
                DateTime pa = paidFrom.Value > a ? paidFrom.Value : a;
                DateTime pb = paidTo.Value < b ? paidTo.Value : b;
                if (pb > pa)
                    ticks -= (pb - pa).Ticks;
            }
            return ticks;
        }

        /// <summary>
        /// Steps forward from leave minute by minute (up to SearchMinutes), then second by second
        /// inside the minute found, to the first moment whose fee is above the fee at leave.
        /// </summary>
        private static bool FindRise(Func<DateTime, decimal> fee, DateTime leave, out DateTime rise, out decimal step)
        {
            decimal before = fee(leave);
            for (int m = 1; m <= SearchMinutes; m++)
            {
                if (fee(leave.AddMinutes(m)) <= before)
                    continue;
                for (int s = 1; s <= 60; s++)
                {
                    rise = leave.AddMinutes(m - 1).AddSeconds(s);
                    step = fee(rise) - before;
                    if (step > 0)
                        return true;
                }
            }
            rise = leave;
            step = 0;
            return false;
        }

        /// <summary>
        /// "HH:mm" as a time of day; as an end, "23:59" and "24:00" mean the end of the day.
        /// </summary>
        private static TimeSpan Clock(string text, bool isEnd)
        {
            if (isEnd && (text == "23:59" || text == "24:00"))
                return TimeSpan.FromDays(1);
            TimeSpan time = TimeSpan.ParseExact(text, @"h\:mm", Inv);
            if (time >= TimeSpan.FromDays(1))
                throw new FormatException("time of day out of range: " + text);
            return time;
        }

        /// <summary>
        /// Seven rule IDs, Monday first; a missing or bad one is 0.
        /// </summary>
        private static int[] ParseWeek(string text)
        {
            string[] ids = (text ?? "").Split(',');
            int[] week = new int[7];
            for (int i = 0; i < 7 && i < ids.Length; i++)
                week[i] = ToInt(ids[i]);
            return week;
        }

        private static int ToInt(string text)
        {
            int value;
            return int.TryParse((text ?? "").Trim(), NumberStyles.Integer, Inv, out value) ? value : 0;
        }

        private static decimal ToDecimal(string text)
        {
            return decimal.Parse(text.Trim(), NumberStyles.Number, Inv);
        }
    }
}
