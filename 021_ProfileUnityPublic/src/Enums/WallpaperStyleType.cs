/*
 * Wallpaper placement styles with explicit values 0 to 2 and matching display names. Tiled, at 0,
 * is the default.
 */
using ProfileUnity.Public.Attributes;

namespace ProfileUnity.Public.Enums
{
	public enum WallpaperStyleType
	{
        [EnumDescription(
            Name = "Tiled",
            Description = "")]
        Tiled = 0,

        [EnumDescription(
			Name = "Centered",
			Description = "")]
		Centered = 1,

		[EnumDescription(
			Name = "Stretched",
			Description = "")]
		Stretched = 2
	}
}
