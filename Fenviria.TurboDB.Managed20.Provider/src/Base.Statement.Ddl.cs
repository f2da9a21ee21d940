/*
 * Marks a statement as DDL, which makes Command set up each statement just before executing it.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	internal abstract class DdlStatement : DataStatement
	{
		public DdlStatement(LocalSession localSession) : 
			base(localSession)
		{
		}
	}
}
