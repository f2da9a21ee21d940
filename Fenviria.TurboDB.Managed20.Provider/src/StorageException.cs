namespace Fenviria.TurboDBManaged
{
	#region StorageExceptions
	/// <summary>
	/// Base of the storage errors; each is created only inside the engine and carries no inner
	/// exception.
	/// </summary>
	public class StorageException : TurboDBException
	{
		/// <summary>Initializes a new instance of the StorageException class with a specified error message.</summary>
		internal StorageException(string message) : base(message, null) { }
	}

	/// <summary>
	/// Raised when no directory entry matches the requested storage name.
	/// </summary>
	public class StorageNotFoundException : StorageException
	{
		/// <summary>Initializes a new instance of the StorageNotFoundException class for the named storage.</summary>
		internal StorageNotFoundException(string storageName)
            : base(string.Format("Storage '{0}' not found in table space", storageName))
        { }
	}

	/// <summary>
	/// Raised when an existing storage cannot be opened; the message gives the cause.
	/// </summary>
	public class StorageCannotOpenException : StorageException
	{
		/// <summary>Initializes a new instance of the StorageCannotOpenException class with a specified error message.</summary>
		internal StorageCannotOpenException(string message) : base(message) { }
	}

	/// <summary>
	/// Raised when a new storage cannot be created; the message gives the cause.
	/// </summary>
	public class StorageCannotCreateException : StorageException
	{
		/// <summary>Initializes a new instance of the StorageCannotCreateException class with a specified error message.</summary>
		internal StorageCannotCreateException(string message) : base(message) { }
	}

	/// <summary>
	/// Raised when the named storage cannot be removed from the table space.
	/// </summary>
	public class StorageCannotDeleteException : StorageException
	{
		/// <summary>Initializes a new instance of the StorageCannotDeleteException class for the named storage.</summary>
		internal StorageCannotDeleteException(string storageName)
            : base(string.Format("Cannot delete storage '{0}'", storageName))
        { }
	}

	/// <summary>
	/// Raised when creating or renaming would duplicate an existing name.
	/// </summary>
	public class StorageAlreadyExistsException : StorageException
	{
		/// <summary>Initializes a new instance of the StorageAlreadyExistsException class for the named storage.</summary>
		internal StorageAlreadyExistsException(string storageName)
            : base(string.Format("A storage named '{0}' already exists", storageName))
        { }
	}
	#endregion
}
