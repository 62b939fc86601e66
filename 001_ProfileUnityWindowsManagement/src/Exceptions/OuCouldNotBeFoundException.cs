/*
 * Reports that the given ou value could not be found, inserting it into a localized message
 * template.
 */
using System;
using ProfileUnity.Localization.Properties;
using ProfileUnity.Public.Extensions;
using System.Diagnostics.CodeAnalysis;

namespace ProfileUnity.WindowsManagement.Exceptions
{
	[ExcludeFromCodeCoverage]
	public class OuCouldNotBeFoundException : Exception
	{
		public OuCouldNotBeFoundException(string ou) : base(Res.OuCouldNotBeFoundExceptionOne.F(ou))
		{
			
		}
	}
}
