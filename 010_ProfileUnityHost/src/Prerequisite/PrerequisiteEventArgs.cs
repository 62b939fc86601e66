/*
 * Event data that carries the prerequisite outcome to handlers of the installer's completion
 * event.
 */
using System;

namespace ProfileUnity.Host.Prerequisite
{
    internal class PrerequisiteEventArgs : EventArgs
    {
        public PrerequisiteEventArgs(PrerequisiteState prerequisiteState)
        {
            PrerequisiteState = prerequisiteState;
        }
        public PrerequisiteState PrerequisiteState { get; private set; }
    }
}
