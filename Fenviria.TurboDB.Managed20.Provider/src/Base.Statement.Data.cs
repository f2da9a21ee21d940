/*
 * Base for statements that work on table data. It owns a field list used as context, which is
 * cleared on disposal before the base releases the session.
 */
namespace Fenviria.TurboDBManaged
{
	internal abstract class DataStatement : Statement
	{

		public DataStatement(LocalSession session) : 
			base(session)
		{
            context = new FieldList();
		}


		public override void Dispose()
		{
			context.Clear();
			base.Dispose();
		}


		#region Fields

		protected AccessorSet accessors;
		protected FieldList context;

		#endregion
	}
}
