/*
 * Creates a new database through the session, passing the catalog name with this statement's
 * encryption algorithm and password. Setup is overridden to do nothing, and execution returns 0.
 */
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	class CreateCatalogStatement
		: DdlStatement
	{
		
		internal CreateCatalogStatement(LocalSession session, string catalogName) : 
			base(session)
		{
			this.catalogName = catalogName;
		}



		internal override string SqlText {
			get { return ("CREATE CATALOG " + catalogName); }
		}


		internal override void Setup(VariableSet variables)
		{
		}


		internal override int DoExecute()
		{
			session.CreateDatabase(catalogName, encryptionAlgorithm, password);
			return 0;
		}

    
		string catalogName;
		string password;
		EncryptionAlgorithm encryptionAlgorithm = EncryptionAlgorithm.None;
	}
}
