/*
 * Lists the days a monthly schedule can fall on: one member for each calendar day from 1 to 31,
 * then a final member for the last day of the month. Each member has an EnumDescription whose Name
 * is its display text and whose Description is empty.
 */
using System.ComponentModel;
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
    public enum ScheduleDayOfMonthType
    {
        /// <summary>
        /// Numbering starts at 1 so that each DayN member's value equals its day number. The
        /// following members take 2, 3 and so on implicitly, so inserting or reordering a member
        /// would shift every value stored after it.
        /// </summary>
        [EnumDescription(Name = "1", Description = "")]
        Day1 = 1,
        [EnumDescription(Name = "2", Description = "")]
        Day2,
        [EnumDescription(Name = "3", Description = "")]
        Day3,
        [EnumDescription(Name = "4", Description = "")]
        Day4,
        [EnumDescription(Name = "5", Description = "")]
        Day5,
        [EnumDescription(Name = "6", Description = "")]
        Day6,
        [EnumDescription(Name = "7", Description = "")]
        Day7,
        [EnumDescription(Name = "8", Description = "")]
        Day8,
        [EnumDescription(Name = "9", Description = "")]
        Day9,
        [EnumDescription(Name = "10", Description = "")]
        Day10,
        [EnumDescription(Name = "11", Description = "")]
        Day11,
        [EnumDescription(Name = "12", Description = "")]
        Day12,
        [EnumDescription(Name = "13", Description = "")]
        Day13,
        [EnumDescription(Name = "14", Description = "")]
        Day14,
        [EnumDescription(Name = "15", Description = "")]
        Day15,
        [EnumDescription(Name = "16", Description = "")]
        Day16,
        [EnumDescription(Name = "17", Description = "")]
        Day17,
        [EnumDescription(Name = "18", Description = "")]
        Day18,
        [EnumDescription(Name = "19", Description = "")]
        Day19,
        [EnumDescription(Name = "20", Description = "")]
        Day20,
        [EnumDescription(Name = "21", Description = "")]
        Day21,
        [EnumDescription(Name = "22", Description = "")]
        Day22,
        [EnumDescription(Name = "23", Description = "")]
        Day23,
        [EnumDescription(Name = "24", Description = "")]
        Day24,
        [EnumDescription(Name = "25", Description = "")]
        Day25,
        [EnumDescription(Name = "26", Description = "")]
        Day26,
        [EnumDescription(Name = "27", Description = "")]
        Day27,
        [EnumDescription(Name = "28", Description = "")]
        Day28,
        [EnumDescription(Name = "29", Description = "")]
        Day29,
        [EnumDescription(Name = "30", Description = "")]
        Day30,
        [EnumDescription(Name = "31", Description = "")]
        Day31,
        /// <summary>
        /// This member gets the value 32 implicitly, one past Day31, so it lies outside the 1 to 31
        /// day range. No member has the value 0, so the enum's default value names no day.
        /// </summary>
        [EnumDescription(Name = "Last Day of Month", Description = "")]
        LastDayOfMonth
    }
}
