// Stand-in for Microsoft.VisualStudio.Data.DataConnectionUIControl (Visual Studio's data-designer
// host API): the connection dialog's page; Initialize hands it the connection properties, and the
// host then calls LoadProperties.
using System.Windows.Forms;

namespace Microsoft.VisualStudio.Data
{
	public class DataConnectionUIControl : UserControl
	{
		public DataConnectionProperties ConnectionProperties { get; private set; }

		public virtual void Initialize(DataConnectionProperties connectionProperties)
		{
			ConnectionProperties = connectionProperties;
		}

		public virtual void LoadProperties()
		{
		}
	}
}
