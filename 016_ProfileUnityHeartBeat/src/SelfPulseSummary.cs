/*
 * Holds one node's address, product version, timestamp and service pulses, and looks up a pulse's
 * state by name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.HeartBeat;

namespace ProfileUnity.HeartBeat
{
    public class SelfPulseSummary : ISelfPulseSummary
    {
        public string Server { get; set; }
        public string Version { get; set; }

        public DateTime TimeStamp { get; set; }

        IList<IPulse> ISelfPulseSummary<IPulse>.Pulses
        {
            // Each get builds a new list, so adding to it leaves Pulses unchanged.
            get => Pulses.Cast<IPulse>().ToList();
            // Cast throws if any element is not a Pulse.
            set => Pulses = value.Cast<Pulse>().ToList();
        }

        PulseState ISelfPulseSummary<IPulse>.this[string name] => this[name];

        public IList<Pulse> Pulses { get; set; }

        public PulseState this[string name]
        {
            get
            {
                // Exact name match; the first match wins, and no match throws
                // ArgumentOutOfRangeException.
                var pulse = Pulses.FirstOrDefault(x => x.Name == name);

                return pulse == null
                    ? throw new ArgumentOutOfRangeException(nameof(name), "Pulse service not found by name: {0}".F(name))
                    : pulse.State;
            }
        }


    }
}
