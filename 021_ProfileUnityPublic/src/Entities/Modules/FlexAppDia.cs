/*
 * Represents a FlexApp setting that plays a list of package links with a playback type and a
 * reverse-play flag. SameAs compares two such settings by value, including that list.
 */
using System.Collections.Generic;
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Extensions;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class FlexAppDia : FilteredConfigurationSetting, ISameAs<FlexAppDia>
    {
        private IList<FlexAppDiasToFlexAppPackages> _flexAppPackages;

        public IList<FlexAppDiasToFlexAppPackages> FlexAppPackages
        {
            // This getter never returns null. A missing list, including one set to null, is
            // replaced with a new empty list on first read.
            get { return _flexAppPackages ?? (_flexAppPackages = new List<FlexAppDiasToFlexAppPackages>()); }
            set { _flexAppPackages = value; }
        }

        public FlexAppPlaybackType Playback { get; set; }
        public bool ReversePlay { get; set; }

        public bool SameAs(FlexAppDia o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }
            // Reading FlexAppPackages here can create empty lists on both objects. A null list and
            // an empty list therefore reach the list SameAs extension as two empty lists.
            return FlexAppPackages.SameAs(o.FlexAppPackages) && 
                   Playback == o.Playback &&
                   ReversePlay == o.ReversePlay &&
                   base.SameAs(o);
        }
    }
}
