/*
 * Holds desktop start menu choices as three enums: a state, a style and a Windows key behavior.
 */
using ProfileUnity.Public.Enums;
using ProfileUnity.Public.Interfaces.Object;

namespace ProfileUnity.Public.Entities.Modules
{
    public class DesktopStartMenu : FilteredConfigurationSetting, ISameAs<DesktopStartMenu>
    {
        public DesktopStartMenuState State { get; set; }
        public DesktopStartMenuStyleType Style { get; set; }
        public DesktopStartMenuWinKeyBehaviorType WinKeyBehavior { get; set; }

        
        /// <summary>
        /// Two menus match only when all three enum values are equal and the inherited filter,
        /// FilterId, description, sequence and disabled checks pass.
        /// </summary>
        public bool SameAs(DesktopStartMenu o)
        {
            if (o == null) { return false; }
            if (ReferenceEquals(this, o)) { return true; }

            return State == o.State && Style == o.Style && WinKeyBehavior == o.WinKeyBehavior && base.SameAs(o);
        }
    }
}
