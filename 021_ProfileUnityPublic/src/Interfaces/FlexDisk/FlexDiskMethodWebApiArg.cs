/*
 * Holds three settable strings, Name, Type and Username, with no logic of its own.
 */
using ProfileUnity.Public.Enums;
using System;


namespace ProfileUnity.Public.Interfaces.FlexDisk
{
    public class FlexDiskMethodWebApiArg
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string Username { get; set; }
    }
}
