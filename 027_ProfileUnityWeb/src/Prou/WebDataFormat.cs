/*
 * The values are implicit, Grid = 0 and DataOnly = 1, so reordering the members changes the
 * numbers.
 */
namespace ProfileUnity.Web.Prou
{
	internal enum WebDataFormat
	{
		Grid,
		DataOnly
	}
}
