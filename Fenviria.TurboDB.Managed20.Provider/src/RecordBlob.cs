/*
 * Groups one record's long value, which is an updated flag, a blob and a memo text builder.
 */
#region Using Directives

using System.Text;

using Fenviria.Utilities;

#endregion

namespace Fenviria.TurboDBManaged
{
	internal struct RecordBlob
	{
		public bool updated;
		public Blob blob;
		public StringBuilder memo;
	}
}
