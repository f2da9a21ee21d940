using System.ComponentModel.Design;

using Microsoft.VisualStudio.Data;
using Microsoft.VisualStudio.Data.AdoDotNet;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Adds support for a ADO.NET TurboDB 
	/// data source object (e.g. Table, stored procedure).
	/// </summary>
	/// <remarks>
	/// The functions of this class is to provide information about TurboDB
	/// objects to VS through implementing methods, such as GetService and 
	/// CreateCommandBuilder , that will be called by VS. This class also expose
	/// TurboDB's object hierarchy to DDEX extension.
	/// </remarks>
	/// <example>
	/// It is also responsible for publishing scripts, such as OnRetrievingScript,
	/// that reflect the definition of TurboDB object. This function is very 
	/// important, because during the dynamic helo, VS will call this method
	/// many times.
	/// </example>
	internal class TurboDBDataObjectSupport : DataObjectSupport
	{
		/// <summary>
		/// Initializes a new instance of the TurboDBDataObjectSupport class.
		/// </summary>
		public TurboDBDataObjectSupport()
			: base(typeof(TurboDBDataObjectSupport).FullName, typeof(TurboDBDataObjectSupport).Assembly)
		{
		} // Constructor		
	} // class TurboDBDataObjectSupport
}
