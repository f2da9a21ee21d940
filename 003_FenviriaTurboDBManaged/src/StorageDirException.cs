using System;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
	/// <summary>
	/// Exception thrown in case a storage was not found
	/// </summary>
	public class StorageNotFoundException : StorageException
	{
		/// <summary>
		/// The storage name is inserted into the message text.
		/// </summary>
		internal StorageNotFoundException(string storageName)
			: base(String.Format("Storage '{0}' not found in table space", storageName))
		{ }
	}

	/// <summary>
	/// Exception thrown in case a storage couldn't be opened.
	/// </summary>
	public class StorageCannotOpenException : StorageException
	{
		internal StorageCannotOpenException(string message)
			: base(message)
		{ }
	}

	/// <summary>
	/// Exception thrown in case a storage couldn't be created.
	/// </summary>
	public class StorageCannotCreateException : StorageException
	{
		internal StorageCannotCreateException(string message)
			: base(message)
		{ }
	}

	/// <summary>
	/// Exception thrown in case a storage could not be deleted.
	/// </summary>
	public class StorageCannotDeleteException : StorageException
	{
		internal StorageCannotDeleteException(string storageName)
			: base(String.Format("Cannot delete storage '{0}'", storageName))
		{ }
	}

	/// <summary>
	/// Exception thrown in case a storage with the given name already exists.
	/// </summary>
	public class StorageAlreadyExistsException : StorageException
	{
		internal StorageAlreadyExistsException(string storageName)
			: base(String.Format("A storage named '{0}' already exists", storageName))
		{ }
	}
}
