using System;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Enums;

namespace ProfileUnity.Legacy.Script
{
    /// <summary>
    /// Maps enum values between the current numeric codes and the legacy script codes, both per
    /// enum type and from a single legacy code back to an enum member.
    /// </summary>
    public static class LegacyIntExtension
    {
        #region Static Fields and Constants

        /// <summary>
        /// Per enum type, keys are current values and values are legacy codes; types not listed
        /// pass through unchanged in both directions.
        /// </summary>
        private static readonly IDictionary<Type, IDictionary<int, int>> _legacyEnumOffset;

        /// <summary>
        /// Keyed by legacy code, so every legacy code must be unique across all enum types listed
        /// here or the initializer throws on a duplicate key.
        /// </summary>
        private static readonly IDictionary<int, Enum> _legacyToCurrentOffset;

        #endregion


        #region Constructors and Destructors

        static LegacyIntExtension()
        {
            _legacyEnumOffset = new Dictionary<Type, IDictionary<int, int>>();

            _legacyToCurrentOffset = new Dictionary<int, Enum>
            {
                {1, FilterConditionType.SecurityGroupListsGroup},
                {2, FilterConditionType.SecurityGroupListsUser},
                {3, FilterConditionType.DateGreaterLess},
                {4, FilterConditionType.DateBetweenExclusive},
                {5, FilterConditionType.GroupMember},
                {6, FilterConditionType.ADSite},
                {7, FilterConditionType.NumberCompare},
                {8, FilterConditionType.NumberBetweenExclusive},
                {9, FilterConditionType.VersionCompare},
                {10, FilterConditionType.VariableBegins},
                {11, FilterConditionType.VariableExists},
                {84, FilterConditionType.VersionBetweenExclusive},
                {12, FilterConditionType.VariableEquals},
                {13, FilterConditionType.FileExists},
                {28, FilterConditionType.PathExists},
                {29, FilterConditionType.PathLike},
                {30, FilterConditionType.PathEquals},
                {33, FilterConditionType.PathBegins},
                {34, FilterConditionType.PathEnds},
                {35, FilterConditionType.InAdGroup},
                {36, FilterConditionType.InAdOU},
                {37, FilterConditionType.InFilter},
                {38, FilterConditionType.InFilterGroup},
                {39, FilterConditionType.StringContains},
                {40, FilterConditionType.InSecurityGroup},
                {41, FilterConditionType.IPv4AddressInRange},
                {42, FilterConditionType.IPv4RangeOverlap},
                {43, FilterConditionType.InADComputerGroup},

                {14, MachineClassFlag.Desktop},
                {15, MachineClassFlag.Laptop},
                {16, MachineClassFlag.Server},
                {17, MachineClassFlag.VirtualMachine},
                {61, MachineClassFlag.Tablet},
                {62, MachineClassFlag.PDA},

                {58, SystemEventFlag.Startup},
                {59, SystemEventFlag.Shutdown},

                {22, OperatingSystemFlag.x32},
                {23, OperatingSystemFlag.x64},
                {24, OperatingSystemFlag.Windows7},
                {27, OperatingSystemFlag.Windows8orLater},
                {31, OperatingSystemFlag.WS2003},
                {32, OperatingSystemFlag.WS2008},
                {44, OperatingSystemFlag.Windows8},
                {49, OperatingSystemFlag.Windows81orLater},
                {45, OperatingSystemFlag.Windows81},
                {50, OperatingSystemFlag.WS2012orLater},
                {70, OperatingSystemFlag.WS2012},
                {82, OperatingSystemFlag.WS2012R2orLater},
                {71, OperatingSystemFlag.WS2012R2},
                {72, OperatingSystemFlag.WS2016},
                {76, OperatingSystemFlag.Windows10},
                {83, OperatingSystemFlag.WS2016orLater},
                {77, OperatingSystemFlag.WS2019},
                {85, OperatingSystemFlag.WS2019orLater},

                {25, ConnectionFlag.ADJoined},
                {26, ConnectionFlag.NotADJoined},
                {73, ConnectionFlag.AzureADJoined},
                {74, ConnectionFlag.NotAzureADJoined},
                {75, ConnectionFlag.HybridAzureADJoined},
                {78, ConnectionFlag.NotHybridAzureADJoined},
            };

            // Current codes are not in declaration order: current 42 maps to legacy 84, placed
            // between 10 and 11, so the legacy numbering is not a fixed offset.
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

            // The first three rule types are rotated, for example current 0 writes as legacy 2 and
            // legacy 0 reads back as current 1.
            IDictionary<int, int> optionRuleTypeOffset = new Dictionary<int, int>
            {
                {0, 2},
                {1, 0},
                {2, 1}
            };
            _legacyEnumOffset.Add(typeof (OptionRuleType), optionRuleTypeOffset);

            // Flag enums map one bit at a time, so a combined value such as 3 (1 | 2) has no entry
            // and throws when converted to legacy.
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

            // Keys are single bits and the legacy codes do not follow bit order, for example bit
            // 64 becomes 45 while bit 128 becomes 44.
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

            // Bits 4 through 32 have legacy codes 64 to 67 but no entry in the reverse table, so
            // those codes do not resolve to a ConnectionFlag from a bare code.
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
        /// Reverse lookup by scanning values; a legacy code absent for a mapped type makes First
        /// throw InvalidOperationException instead of passing the value through.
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
        /// Returns null for any legacy code not in the table, so callers must handle a missing
        /// enum.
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
        /// Throws KeyNotFoundException for a current value without an entry in a mapped type,
        /// including combined flag values.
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
