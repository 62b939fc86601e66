/*
 * Translates enum values in both directions between the numbering the current enums use and the
 * integer codes of the legacy script format. A static constructor fills two shared lookups once.
 * The first holds a table per enum type, from current value to legacy code. The second is a flat
 * table from legacy code straight to a boxed current value. ConvertToLegacy reads a per-type table
 * by key, the typed ConvertToCurrent searches the same table by value, and the untyped
 * ConvertToCurrent uses the flat table when the enum type is not known.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Legacy.Script
{
    /// <summary>
    /// Every method only reads tables built by the static constructor, and nothing writes to them
    /// after type initialisation.
    /// </summary>
    public static class LegacyIntExtension
    {
        #region Legacy Names

        /// <summary>
        /// Names of the legacy script codes that the current enums do not carry, each holding the
        /// current value its legacy code stands for. Kept here, out of the shared enums, so a
        /// current value never prints under a legacy name.
        /// </summary>
        private static class LegacyFilterConditionType
        {
            /// <summary>
            /// Each constant is a current FilterConditionType value cast from its int. For example,
            /// FileExists is current value 12, which the flat table reaches from legacy code 13 and
            /// filterConditionTypeOffset pairs as {12, 13}; VersionBetweenExclusive is 42, paired
            /// with legacy code 84.
            /// </summary>
            public const FilterConditionType
                SecurityGroupListsGroup = (FilterConditionType)0,
                SecurityGroupListsUser = (FilterConditionType)1,
                DateGreaterLess = (FilterConditionType)2,
                DateBetweenExclusive = (FilterConditionType)3,
                GroupMember = (FilterConditionType)4,
                ADSite = (FilterConditionType)5,
                NumberCompare = (FilterConditionType)6,
                NumberBetweenExclusive = (FilterConditionType)7,
                VersionCompare = (FilterConditionType)8,
                VariableBegins = (FilterConditionType)9,
                VariableExists = (FilterConditionType)10,
                VariableEquals = (FilterConditionType)11,
                FileExists = (FilterConditionType)12,
                PathExists = (FilterConditionType)13,
                PathLike = (FilterConditionType)14,
                PathEquals = (FilterConditionType)15,
                PathBegins = (FilterConditionType)16,
                PathEnds = (FilterConditionType)17,
                InAdGroup = (FilterConditionType)18,
                InAdOU = (FilterConditionType)19,
                InFilter = (FilterConditionType)20,
                InFilterGroup = (FilterConditionType)21,
                StringContains = (FilterConditionType)22,
                InSecurityGroup = (FilterConditionType)23,
                IPv4AddressInRange = (FilterConditionType)24,
                IPv4RangeOverlap = (FilterConditionType)25,
                InADComputerGroup = (FilterConditionType)26,
                VersionBetweenExclusive = (FilterConditionType)42;
        }

        private static class LegacyConnectionFlag
        {
            /// <summary>
            /// Hex bit values; 0x0040 is 64, which connectionFlagOffset writes as legacy code 73
            /// and the flat table reads back from 73.
            /// </summary>
            public const ConnectionFlag
                ADJoined = (ConnectionFlag)0x0001,
                NotADJoined = (ConnectionFlag)0x0002,
                AzureADJoined = (ConnectionFlag)0x0040,
                NotAzureADJoined = (ConnectionFlag)0x0080,
                HybridAzureADJoined = (ConnectionFlag)0x0100,
                NotHybridAzureADJoined = (ConnectionFlag)0x0200;
        }

        private static class LegacyOperatingSystemFlag
        {
            /// <summary>
            /// Decimal bit values; WS2012R2orLater is 32768, written as legacy code 82 and read
            /// back from 82 by the flat table.
            /// </summary>
            public const OperatingSystemFlag
                x32 = (OperatingSystemFlag)1,
                x64 = (OperatingSystemFlag)2,
                Windows8orLater = (OperatingSystemFlag)8,
                Windows81orLater = (OperatingSystemFlag)256,
                WS2012orLater = (OperatingSystemFlag)512,
                WS2012R2orLater = (OperatingSystemFlag)32768,
                WS2016orLater = (OperatingSystemFlag)65536,
                WS2019orLater = (OperatingSystemFlag)131072;
        }

        private static class LegacyMachineClassFlag
        {
            /// <summary>
            /// Only these four bits get legacy names, since the flat table takes Desktop and Laptop
            /// straight from MachineClassFlag; Tablet, 0x10, is 16, which maps to legacy code 61.
            /// </summary>
            public const MachineClassFlag
                Server = (MachineClassFlag)0x04,
                VirtualMachine = (MachineClassFlag)0x08,
                Tablet = (MachineClassFlag)0x10,
                PDA = (MachineClassFlag)0x20;
        }

        private static class LegacySystemEventFlag
        {
            /// <summary>
            /// Bits 0 and 1, values 1 and 2, which systemEventFlagOffset writes as legacy codes 58
            /// and 59.
            /// </summary>
            public const SystemEventFlag
                Startup = (SystemEventFlag)(1 << 0),
                Shutdown = (SystemEventFlag)(1 << 1);
        }

        #endregion

        #region Static Fields and Constants

        /// <summary>
        /// Keyed by exact enum type, each inner table maps a current value, as an int, to its
        /// legacy code; only the six types added in the static constructor have an entry, and any
        /// other type passes through the conversion methods unchanged.
        /// </summary>
        private static readonly IDictionary<Type, IDictionary<int, int>> _legacyEnumOffset;

        /// <summary>
        /// Legacy codes of several enums share one numbering here, so a code alone fixes both the
        /// enum type and the value; keys must therefore be unique across all enums.
        /// </summary>
        private static readonly IDictionary<int, Enum> _legacyToCurrentOffset;

        #endregion


        #region Constructors and Destructors

        /// <summary>
        /// Runs once before first use; a duplicate key in any initializer makes Dictionary throw
        /// ArgumentException, which surfaces as TypeInitializationException and leaves every method
        /// of the class unusable.
        /// </summary>
        static LegacyIntExtension()
        {
            _legacyEnumOffset = new Dictionary<Type, IDictionary<int, int>>();

            _legacyToCurrentOffset = new Dictionary<int, Enum>
            {
                {1, LegacyFilterConditionType.SecurityGroupListsGroup},
                {2, LegacyFilterConditionType.SecurityGroupListsUser},
                {3, LegacyFilterConditionType.DateGreaterLess},
                {4, LegacyFilterConditionType.DateBetweenExclusive},
                {5, LegacyFilterConditionType.GroupMember},
                {6, LegacyFilterConditionType.ADSite},
                {7, LegacyFilterConditionType.NumberCompare},
                {8, LegacyFilterConditionType.NumberBetweenExclusive},
                {9, LegacyFilterConditionType.VersionCompare},
                {10, LegacyFilterConditionType.VariableBegins},
                {11, LegacyFilterConditionType.VariableExists},
                {84, LegacyFilterConditionType.VersionBetweenExclusive},
                {12, LegacyFilterConditionType.VariableEquals},
                {13, LegacyFilterConditionType.FileExists},
                {28, LegacyFilterConditionType.PathExists},
                {29, LegacyFilterConditionType.PathLike},
                {30, LegacyFilterConditionType.PathEquals},
                {33, LegacyFilterConditionType.PathBegins},
                {34, LegacyFilterConditionType.PathEnds},
                {35, LegacyFilterConditionType.InAdGroup},
                {36, LegacyFilterConditionType.InAdOU},
                {37, LegacyFilterConditionType.InFilter},
                {38, LegacyFilterConditionType.InFilterGroup},
                {39, LegacyFilterConditionType.StringContains},
                {40, LegacyFilterConditionType.InSecurityGroup},
                {41, LegacyFilterConditionType.IPv4AddressInRange},
                {42, LegacyFilterConditionType.IPv4RangeOverlap},
                {43, LegacyFilterConditionType.InADComputerGroup},

                {14, MachineClassFlag.Desktop},
                {15, MachineClassFlag.Laptop},
                {16, LegacyMachineClassFlag.Server},
                {17, LegacyMachineClassFlag.VirtualMachine},
                {61, LegacyMachineClassFlag.Tablet},
                {62, LegacyMachineClassFlag.PDA},

                {58, LegacySystemEventFlag.Startup},
                {59, LegacySystemEventFlag.Shutdown},

                {22, LegacyOperatingSystemFlag.x32},
                {23, LegacyOperatingSystemFlag.x64},
                {24, OperatingSystemFlag.Windows7},
                {27, LegacyOperatingSystemFlag.Windows8orLater},
                {31, OperatingSystemFlag.WS2003},
                {32, OperatingSystemFlag.WS2008},
                {44, OperatingSystemFlag.Windows8},
                {49, LegacyOperatingSystemFlag.Windows81orLater},
                {45, OperatingSystemFlag.Windows81},
                {50, LegacyOperatingSystemFlag.WS2012orLater},
                {70, OperatingSystemFlag.WS2012},
                {82, LegacyOperatingSystemFlag.WS2012R2orLater},
                {71, OperatingSystemFlag.WS2012R2},
                {72, OperatingSystemFlag.WS2016},
                {76, OperatingSystemFlag.Windows10},
                {83, LegacyOperatingSystemFlag.WS2016orLater},
                {77, OperatingSystemFlag.WS2019},
                {85, LegacyOperatingSystemFlag.WS2019orLater},

                {25, LegacyConnectionFlag.ADJoined},
                {26, LegacyConnectionFlag.NotADJoined},
                {73, LegacyConnectionFlag.AzureADJoined},
                {74, LegacyConnectionFlag.NotAzureADJoined},
                {75, LegacyConnectionFlag.HybridAzureADJoined},
                {78, LegacyConnectionFlag.NotHybridAzureADJoined},
            };

            // The codes are not contiguous (12 becomes 13 but 13 becomes 28), so no arithmetic
            // offset can replace the table; legacy codes must also stay unique within it because
            // ConvertToCurrent searches by value.
            IDictionary<int, int> filterConditionTypeOffset = new Dictionary<int, int>
            {
                {0, 1},
                {1, 2},
                {2, 3},
                {3, 4},
                {4, 5},
                {5, 6},
                {6, 7},
                {7, 8},
                {8, 9},
                {9, 10},
                {10, 11},
                {42, 84},
                {11, 12},
                {12, 13},
                {13, 28},
                {14, 29},
                {15, 30},
                {16, 33},
                {17, 34},
                {18, 35},
                {19, 36},
                {20, 37},
                {21, 38},
                {22, 39},
                {23, 40},
                {24, 41},
                {25, 42},
                {26, 43},
                {27, 46},
                {28, 47},
                {29, 48},
                {30, 57},
                {31, 51},
                {32, 52},
                {33, 55},
                {34, 56},
                {35, 68},
                {36, 60},
                {37, 63},
                {38, 69},
                {39, 79},
                {40, 80},
                {41, 81},
                {43, 86}
            };
            _legacyEnumOffset.Add(typeof (FilterConditionType), filterConditionTypeOffset);

            // A reordering rather than an offset: current 0 writes as legacy 2, 1 as 0 and 2 as 1,
            // and reading legacy 2 back yields current 0.
            IDictionary<int, int> optionRuleTypeOffset = new Dictionary<int, int>
            {
                {0, 2},
                {1, 0},
                {2, 1}
            };
            _legacyEnumOffset.Add(typeof (OptionRuleType), optionRuleTypeOffset);

            // Keys are single bits, so a combined flag value such as 3 has no key and
            // ConvertToLegacy throws for it.
            IDictionary<int, int> machineClassFlagOffset = new Dictionary<int, int>
            {
                {1, 14},
                {2, 15},
                {4, 16},
                {8, 17},
                {16, 61},
                {32, 62},
            };
            _legacyEnumOffset.Add(typeof (MachineClassFlag), machineClassFlagOffset);

            IDictionary<int, int> systemEventFlagOffset = new Dictionary<int, int>
            {
                {1, 58},
                {2, 59},
            };
            _legacyEnumOffset.Add(typeof (SystemEventFlag), systemEventFlagOffset);

            // Entries are listed out of numeric order, which does not affect lookup; for example
            // 64 maps to legacy 45 and 128 to 44.
            IDictionary<int, int> operatingSystemFlagOffset = new Dictionary<int, int>
            {
                {1, 22},
                {2, 23},
                {4, 24},
                {8, 27},
                {16, 31},
                {32, 32},
                {128, 44},
                {256, 49},
                {64, 45},
                {512, 50},
                {1024, 70},
                {32768, 82},
                {2048, 71},
                {4096, 72},
                {8192, 76},
                {65536, 83},
                {16384, 77},
                {131072, 85}
            };
            _legacyEnumOffset.Add(typeof (OperatingSystemFlag), operatingSystemFlagOffset);

            // Bits 4 through 32 map to legacy codes 64 to 67, which have no entry in the flat
            // table, so only the typed ConvertToCurrent turns those codes back into ConnectionFlag
            // values.
            IDictionary<int, int> connectionFlagOffset = new Dictionary<int, int>
            {
                {1, 25},
                {2, 26},
                {4, 64},
                {8, 65},
                {16, 66},
                {32, 67},
                {64, 73},
                {128, 74},
                {256, 75},
                {512, 78},
            };
            _legacyEnumOffset.Add(typeof (ConnectionFlag), connectionFlagOffset);
        }

        #endregion


        #region Methods

        /// <summary>
        /// Scans the type's table for the entry whose value equals the code and returns its key;
        /// for FilterConditionType, 28 gives 13. A code absent from the table makes First throw
        /// InvalidOperationException, while an unregistered type returns the input as is.
        /// </summary>
        public static int ConvertToCurrent(this int value, Type type)
        {
            if (_legacyEnumOffset.ContainsKey(type))
            {
                return _legacyEnumOffset[type].First(x => x.Value == value).Key;
            }

            return value;
        }

        /// <summary>
        /// Resolves a code without knowing its type and returns the boxed current value; for
        /// example, 61 gives LegacyMachineClassFlag.Tablet, a MachineClassFlag. Unknown codes give
        /// null rather than throwing.
        /// </summary>
        public static Enum ConvertToCurrent(this int value)
        {
            if (_legacyToCurrentOffset.ContainsKey(value))
            {
                return _legacyToCurrentOffset[value];
            }

            return null;
        }

        /// <summary>
        /// Uses the current value directly as a key; for OptionRuleType, 0 gives 2. A value with no
        /// key throws KeyNotFoundException, while an unregistered type, bool for example, returns
        /// the value unchanged.
        /// </summary>
        public static int ConvertToLegacy(this int value, Type type)
        {
            if (_legacyEnumOffset.ContainsKey(type))
            {
                return _legacyEnumOffset[type][value];
            }

            return value;
        }

        #endregion
    }
}
