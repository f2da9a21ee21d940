/*
 * Implements an ADO.NET DbConnection on top of a pooled database session. The ConnectionString
 * setter parses keys into fields, and Open checks the static license and asks
 * ConnectionPool.TheConnectionPool for a session. Open then reads the file's encryption and raises
 * StateChange, and Close hands the session back to the pool. GetTableNames, CheckDatabase,
 * RepairDatabase and BeginDbTransaction need the Open state and work through the session, while
 * CreateDatabase and CloseDatabase need the Closed state. The license is read once into static
 * fields shared by every instance and is checked the first time Open reaches the check. Static
 * mapping helpers translate between the engine's column types, DbType and CLR types for commands
 * and parameters.
 */
using System;
using System.Reflection;
using System.Data;
using System.Data.Common;
using System.Collections.Generic;
using System.Text;
using System.ComponentModel;
using System.IO;
using System.Threading;
using Fenviria.Utilities;

namespace Fenviria.TurboDBManaged
{
    public sealed class TurboDBConnection : DbConnection, ICloneable
    {
        #region Public Events

        // Password needed event (raised when opening a connection)
        public event TurboDBPasswordNeededEventHandler PasswordNeeded
        {
            add { passwordNeeded += value; }
            remove { passwordNeeded -= value; }
        }
        // Log event
        public event TurboDBLogEvent EventLogged
        {
            // Each handler is subscribed to Log.EventLogged as well as kept in eventLogged, so
            // removing it has to undo both subscriptions.
            add {
                eventLogged += value;
                Log.EventLogged += value;
            }
            remove {
                Log.EventLogged -= value;
                eventLogged -= value;
            }
        }

        #endregion

        #region Public Properties (for internal use)

        // Option: open database in read only mode
        public bool ReadOnly
        {
            get { return readOnly; }
            set { readOnly = value; }
        }

        /// <summary>
        /// Defaults to true on a new object, but assigning ConnectionString resets it to false
        /// unless the string has Exclusive=True; Open and CloseDatabase both read it.
        /// </summary>
        public bool Exclusive
        {
            get { return exclusive; }
            set { exclusive = value; }
        }

        // Cache size in megabytes
        public int CacheSizeMB
        {
            // Passed to the pool only by Open and not part of ConnectionString, so it can only be
            // set through this property and takes effect on the next Open.
            get { return cacheSizeMB; }
            set { cacheSizeMB = value; }
        }

        // Gets or sets the log level
        public TurboDBLogLevel LogLevel
        {
            // Forwards to Log.MinLogLevel, which static members such as CloseLog also reach, so
            // the level is not stored per connection.
            get { return Log.MinLogLevel; }
            set { Log.MinLogLevel = value; }
        }

        public string ProductEdition
        {
            get
            {
                // Edition code 0 reads as Trial and 2 as Professional, and any other code yields
                // "?"; CheckLicense treats code 0 as the time-limited case.
                switch ((int) license.Edition) {
                    case 0: return "Trial";
                    case 2: return "Professional";
                    default: return "?";
                }
            }
        }

        // Gets a string with the license's serial number.
        public string LicenseSerialNumber
        {
            get { return license.SerialNumber; }
        }

        // Gets a string with the lincense owner's name.
        public string LicenseOwnerName
        {
            get { return license.UserName; }
        }


        // Gets a string with the license's company name.
        public string LicenseCompanyName
        {
            get { return license.CompanyName; }
        }


        #endregion

        #region Const Protected Fields

        // names of connection string 
        const string connStrDataSourceName = "DataSource";
        /// <summary>
        /// The ConnectionString setter matches these key names case-insensitively; TempDirectory
        /// and Persist Security Info are accepted there but never written back by the getter.
        /// </summary>
        const string connStrExclusiveName = "Exclusive";
        const string connStrReadOnlyName = "ReadOnly";
        const string connStrPassword  = "Password";
        const string connStrTempDirName = "TempDirectory";
        const string connStrTimeOutName = "TimeOut";
        const string connStrSavePassword = "Persist Security Info";
        #endregion

        #region Protected Fields

        // Connection string values
        string databaseName = "";
        string temporaryDirectory = "";
        bool exclusive = true;
        /// <summary>
        /// 20 is also the value the setter restores, and the getter writes TimeOut only when the
        /// value differs from 20.
        /// </summary>
        int timeOut = 20;
        EncryptionType encryptionType = EncryptionType.None;
        /// <summary>
        /// Passed to the pool's Connect as the cache size in megabytes.
        /// </summary>
        int cacheSizeMB = 100;
        #endregion

        // Gets/sets a flag if license has been retrieved (only once per process for all sessions)
        static bool licenseRetrieved = false;
        // Stores an optional license object for this componenent
        static FenviriaLicense license = null;
        // Stores a flag if the license has been checked already
        static bool licenseChecked = false;
        
        bool readOnly;
        /// <summary>
        /// Starts as ConnectionState.Closed, the enum's zero value, and is changed only through
        /// OnStateChange.
        /// </summary>
        ConnectionState state;
        StateChangeEventHandler stateChange;
        /// <summary>
        /// Holds the pooled session while open and is null after Close; CreateDatabase also uses it
        /// briefly for a session outside the pool.
        /// </summary>
        LocalSession session;
        string password;
        /// <summary>
        /// Set only by the Persist Security Info key. When true, the getter writes the password
        /// into ConnectionString, and AssertOpen and AssertClosed put that string into their
        /// exception messages.
        /// </summary>
        bool persistSecurityInfo;

        TurboDBPasswordNeededEventHandler passwordNeeded;
        /// <summary>
        /// Replaced on every BeginDbTransaction; code in this assembly can also set it through
        /// CurrentTransaction.
        /// </summary>
        TurboDBTransaction currentTransaction;
        TurboDBLogEvent eventLogged;
        #region Construction and destruction

        public TurboDBConnection()
        {
            // GetCallingAssembly returns the assembly whose code called this constructor, so the
            // license is read from the application's resources. Only a call that finds
            // licenseRetrieved false reads anything.
            RetrieveLicense(Assembly.GetCallingAssembly());
        }

        /// <summary>
        /// Lets callers inside this assembly name the assembly that holds the license resource.
        /// Called from here, GetCallingAssembly in the public constructor would report this
        /// assembly instead.
        /// </summary>
        internal TurboDBConnection(Assembly callingAssembly)
        {
            RetrieveLicense(callingAssembly);
        }

        public TurboDBConnection(string dataSource)
        {
            RetrieveLicense(Assembly.GetCallingAssembly());
            SetDataSource(dataSource);      // sets databaseName
        }

        #endregion
        #region Public Methods


        // Sets the password
        public void SetPassword(string password)
        {
            this.password = password;
        }

        // Creates a database with the name specified in the connection string's "DataSource" key,
        // by using the current encryption type. Should be called before calling Open.
        public void CreateDatabase()
        {
            AssertClosed();
            
            if (databaseName == null || databaseName == "")
                throw new InvalidOperationException("No database specified");

            // The session is created outside the pool, used for the single create call and closed
            // at once, so the connection is still closed afterwards and Open must follow.
            session = new LocalSession();
            // Uses the password and the encryption chosen through EncryptionType. A later Open
            // overwrites encryptionType with the algorithm read from the catalog.
            session.CreateDatabase(databaseName,
                EncryptionTypeToEncryptionAlgorithm(this.encryptionType), password);

            session.Close();
            session = null;
        }

        public void CreateDatabase(TurboDBDatabaseType databaseType)
        {
            // Any other type is refused before the connection state is even checked.
            if (databaseType != TurboDBDatabaseType.SingleFile)
                throw new ArgumentException("TurboDB Managed only supports single-file databases", "databaseType");
            CreateDatabase();
        }


        // Compresses the database
        public void CompressDatabase()
        {
            AssertOpen();

            session.CompressDatabase();
        }


        // Checks database integrity and repairs any errors found according to the options passed
        public void RepairDatabase(RepairOptions options)
        {
            AssertOpen();

            session.RepairDatabase(options);
        }

        // Static method, closes the log
        static public void CloseLog()
        {
            Log.CloseLog();
        }

        // Closes the pooled session of the database
        public void CloseDatabase()
        {
            // The connection must be closed so that its own pooled session is already returned.
            // The key passed here is databaseName plus the readOnly and exclusive flags, the
            // same values Open connects with.
            AssertClosed();

            if ( !String.IsNullOrEmpty(databaseName) )
            ConnectionPool.TheConnectionPool.CloseSession( databaseName, readOnly, exclusive );

        }

        // Checks all tables in the database
        public void CheckDatabase()
        {
            AssertOpen();

            session.MainCatalog.CheckDatabase();
        }

        // Gets path to database
        public override string DataSource
        {
            get { return databaseName; }
        }

        public EncryptionType EncryptionType
        {
            get { return encryptionType; }
            set { encryptionType = value; }
        }

        // Gets the TurboDB version string
        public override string ServerVersion
        {
            // Pads the version and release to two digits and the build to three, so Version 3,
            // Release 1 and Build 7 give "03.01.007".
            get { return String.Format("{0:00}.{1:00}.{2:000}", TurboDBVersion.Version, TurboDBVersion.Release, TurboDBVersion.Build); }
        }

        public override ConnectionState State
        {
            get { return state; }
        }

        //  Sets a new path to the database. The database must be closed.
        public void SetDataSource(string dataSource)
        {
            // The state is not checked, so a change while open only alters the reported name and
            // the key for a later Open or CloseDatabase; the open session stays on the old file.
            databaseName = dataSource;
        }

        //  Sets the connection timeout value
        public void SetConnectionTimeout(int value)
        {
            // The stored value goes to the pool's Connect in Open; it does not change what the
            // ConnectionTimeout property returns.
            timeOut = value;
        }

        // Gets a list of all table names
        public string[] GetTableNames()
        {
            AssertOpen();

            // The catalog's list is copied into a new array, so changes to the returned array do
            // not reach that list.
            List<string> list = session.MainCatalog.GetTableNames();
            string[] str = new string[list.Count];
            for (int i = 0; i < str.Length; i++)
                str[i] = list[i];
            return str;
        }

        public override void ChangeDatabase(string databaseName)
        {
            // The state is read before Close because Close always leaves the connection Closed.
            // Only a connection that was open is reopened, with all other settings kept. If that
            // Open fails, the connection stays closed and keeps the new name.
            bool wasOpen = State == ConnectionState.Open;

            // Close the database, because a change or reopen is not supported
            Close();

            this.databaseName = databaseName;

            if (wasOpen)
                Open();
        }

        #endregion
        #region Overridden Properties

        public override string ConnectionString {
            get {
                // DataSource C:\db\a.dat with exclusive true, readOnly false and timeOut 20 gives
                // DataSource="C:\db\a.dat";Exclusive=True. Flags are written as True, which
                // Convert.ToBoolean reads back, and false flags and the default timeout are left
                // out.
                StringBuilder connectionString = new StringBuilder();
                connectionString.Append(String.Format("{0}=\"{1}\"",
                    connStrDataSourceName, databaseName));
                if ( exclusive )
                    connectionString.Append(String.Format(";{0}={1}", connStrExclusiveName, exclusive.ToString()));
                if ( readOnly ) 
                    connectionString.Append(String.Format(";{0}={1}", connStrReadOnlyName, readOnly.ToString()));
                if ( timeOut != 20 )
                    connectionString.Append(String.Format(";{0}={1}", connStrTimeOutName, timeOut.ToString()));
                // The setter clears password when the Password key is missing. Without this flag,
                // a string read here and assigned again therefore loses the password.
                if ( persistSecurityInfo )
                    connectionString.Append(String.Format(";{0}=\"{1}\"",connStrPassword, password));
                
                Log.LogTrace("Getting connection string for {0}", databaseName);

                return connectionString.ToString();
            }
            set {
                // Every assignment starts from defaults, so keys left out of the new string do not
                // keep values from an earlier string. temporaryDirectory and persistSecurityInfo
                // are not reset here and do keep their previous values.
                databaseName = "";
                exclusive = false;
                readOnly = false;
                timeOut = 20;
                password = "";

                int pos = 0;
                string part;
                // SplitSeparatedList hands one ';'-separated part per call to part and advances
                // pos; the loop ends when it returns false.
                while (value.SplitSeparatedList(';', '"', ref pos, out part)) {
                  
                    // Only the first '=' splits name from value, so Password=a=b gives name
                    // Password and value a=b; a part without '=' is rejected.
                    int equalsPos = part.IndexOf('=');
                    if (equalsPos < 0)
                        throw new ArgumentException(String.Format("Invalid parameter '{0}' in connection string: = expected.", part));

                    string paramName = part.Substring(0, equalsPos);
                    // A value that starts with '"' loses its first and last characters, so
                    // DataSource="C:\x.dat" yields C:\x.dat.
                    string paramValue = part.Substring(equalsPos + 1);

                    // Remove enclosing "
                    if (paramValue.Length > 0 && paramValue[0] == '\"')
                        paramValue = paramValue.Substring(1, paramValue.Length - 2);

                    // Names compare case-insensitively with the invariant culture, so datasource
                    // and DATASOURCE both match. Unknown names throw ArgumentException, and
                    // Convert.ToBoolean or ToInt32 throw FormatException on values like yes or 2x.
                    // Fields assigned from earlier parts keep their new values when a later part
                    // fails.
                    if (String.Compare(paramName, connStrDataSourceName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        databaseName = paramValue;
                    else if (String.Compare(paramName, connStrExclusiveName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        exclusive = System.Convert.ToBoolean(paramValue);
                    else if (String.Compare(paramName, connStrReadOnlyName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        readOnly = System.Convert.ToBoolean(paramValue);
                    else if (String.Compare(paramName, connStrTempDirName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        temporaryDirectory = paramValue;
                    else if (String.Compare(paramName, connStrPassword, StringComparison.InvariantCultureIgnoreCase) == 0)
                        password = paramValue;
                    else if (String.Compare(paramName, connStrTimeOutName, StringComparison.InvariantCultureIgnoreCase) == 0)
                        timeOut = System.Convert.ToInt32(paramValue);
                    else if(String.Compare(paramName,connStrSavePassword,StringComparison.InvariantCultureIgnoreCase)==0)
                        persistSecurityInfo = System.Convert.ToBoolean(paramValue);
                    else
                        throw new ArgumentException("Unknown parameter name", paramName);
               }
            }
        }

        #endregion

        #region Overridden Methods

        // Opens the database using the parameters of the connection string
        public override void Open()
        {
            // Use temporary directory for session caches. If no other directory is specified,
            // then use the directory where the database file is located.
            if (String.IsNullOrEmpty(temporaryDirectory))
                temporaryDirectory = Path.GetDirectoryName(databaseName);

            // The log directory is set only while Log.LogFileDirectory is still null, so the first
            // Open that gets here decides it. DataSource C:\data\shop.dat gives C:\data for both
            // directories, while a bare shop.dat gives an empty string.
            if (Log.LogFileDirectory == null) {
                if (String.IsNullOrEmpty(temporaryDirectory))
                    Log.LogFileDirectory = Path.GetDirectoryName(databaseName);
                else
                    Log.LogFileDirectory = temporaryDirectory;
            }

            Log.LogTrace("Opening connection {0}", databaseName);


            // Retrieve license
            if (license == null)
                RetrieveLicense(Assembly.GetCallingAssembly());
            // Check license (and legacy use)
            CheckLicense();

            // The state and the name are checked after the license but before the pool is asked
            // for a session.
            if (State != ConnectionState.Closed)
                throw new InvalidOperationException("Connection is already open");
            
            if (databaseName == null || databaseName == "")
                throw new InvalidOperationException("No database specified");

            // Repeats until OnStateChange has set the state to Open. A TurboDBEncryptionException
            // goes to PasswordNeeded handlers with the object's name. With no handler, or when the
            // handler leaves Retry false, it is rethrown; otherwise Connect runs again with the
            // handler's password. Other exceptions leave the loop.
            do {
                try {
                    // The session obtained here goes back to the pool through Disconnect in Close.
                    session = ConnectionPool.TheConnectionPool.Connect(databaseName, password, 
                        readOnly, exclusive, cacheSizeMB, timeOut);
                    session.TemporaryDirectory = temporaryDirectory;

                    // encryptionType is replaced with what the catalog reports, so after Open it
                    // describes the opened file rather than the value set beforehand.
                    this.encryptionType = EncryptionAlgorithmToEncryptionType(session.MainCatalog.EncryptionAlgorithm);
                    OnStateChange(ConnectionState.Open);
                    Log.LogTrace("Opened connection");
                } catch ( TurboDBEncryptionException encEx ) {
                    TurboDBPasswordNeededEventArgs be = new TurboDBPasswordNeededEventArgs( encEx.ObjectName );
                    if ( passwordNeeded == null )
                        throw;
                    OnPasswordNeeded( be );
                    if ( !be.Retry )
                        throw;
                    else
                        this.password = be.Password;
                }

            } while (state != ConnectionState.Open);
        }

        // state change event
        public override event StateChangeEventHandler StateChange
        {
            add
            {
                // Lock-free subscribe: Interlocked.CompareExchange publishes the combined delegate
                // only if stateChange still holds the delegate read before. If another thread
                // changed it meanwhile, the loop combines again with the newer value, so
                // concurrent subscriptions are not lost.
                StateChangeEventHandler oldHandler, newHandler, curHandler;
                curHandler = stateChange;
                do
                {
                    oldHandler = curHandler;
                    newHandler = (StateChangeEventHandler)Delegate.Combine(oldHandler, value);
                    curHandler = Interlocked.CompareExchange(ref stateChange, newHandler, oldHandler);
                } while (curHandler != oldHandler);
            }

            remove
            {
                // Same compare-and-swap retry as add, using Delegate.Remove; removing a handler
                // that is not subscribed leaves the list as it was.
                StateChangeEventHandler oldHandler, newHandler, curHandler;
                curHandler = stateChange;
                do
                {
                    oldHandler = curHandler;
                    newHandler = (StateChangeEventHandler)Delegate.Remove(oldHandler, value);
                    curHandler = Interlocked.CompareExchange(ref stateChange, newHandler, oldHandler);
                } while (curHandler != oldHandler);
            }
        }

        // Closes the TurboDB session.
        public override void Close()
        {
            // session is null once closed, so repeated Close calls skip the pool. OnStateChange
            // raises StateChange only on a real change, so closing a closed connection raises
            // nothing.
            if (session != null) {

                Log.LogTrace("Closing connection {0}", databaseName);

                ConnectionPool.TheConnectionPool.Disconnect(session);
                session = null;
            }

            OnStateChange(ConnectionState.Closed);
        }

        // Gets the database attached to this connection
        public override string Database
        {
            get
            {
                return databaseName;
            }
        }

        // Gets the connection timeout
        public override int ConnectionTimeout
        {
            get
            {
                // Always reports 30 seconds; the TimeOut value from the connection string is kept
                // separately and passed to the pool by Open.
                return 30;
            }
        }

        #endregion

        #region ICloneable Members

        public object Clone()
        {
            // Only DataSource is copied. Password, flags, cache size and timeout get the field
            // defaults, and the clone starts closed.
            return new TurboDBConnection(DataSource);
        }

        #endregion
        #region Internal Methods and Properties

        internal static DbType MapTurboDBTypeToDbType(TurboDBType turboDBType)
        {
            // String, Memo and Enum map to AnsiString, the link and wide types to String, and
            // unlisted types such as Unknown fall back to Binary. The mapping does not round-trip:
            // Memo gives AnsiString, which MapDbTypeToTurboDBType turns into String.
            switch (turboDBType) {
                case TurboDBType.String: case TurboDBType.Memo: case TurboDBType.Enum: return DbType.AnsiString;
                case TurboDBType.Link: case TurboDBType.Relation: case TurboDBType.WideString:
                case TurboDBType.WideMemo: return DbType.String;
                case TurboDBType.AutoInc: case TurboDBType.Integer: return DbType.Int32;
                case TurboDBType.Blob: return DbType.Binary;
                case TurboDBType.Boolean: return DbType.Boolean;
                case TurboDBType.Byte: return DbType.Byte;
                case TurboDBType.Date: return DbType.Date;
                case TurboDBType.DateTime: return DbType.DateTime;
                case TurboDBType.Float: return DbType.Double;
                case TurboDBType.Guid: return DbType.Guid;
                case TurboDBType.LargeInt: return DbType.Int64;
                case TurboDBType.SmallInt: return DbType.Int16;
                case TurboDBType.Time: return DbType.Time;
                default: return DbType.Binary;
            }
        }

        internal static TurboDBType MapDbTypeToTurboDBType(DbType dbType)
        {
            // Unsigned types move to the next wider signed type, so UInt16 becomes Integer and
            // UInt32 becomes LargeInt. Currency, Decimal and VarNumeric all become Float, a
            // double. Xml and any unlisted DbType, such as UInt64 or Object, throw
            // TurboDBException.
            switch (dbType) {
                case DbType.AnsiString: case DbType.AnsiStringFixedLength: return TurboDBType.String;
                case DbType.Binary: return TurboDBType.Blob;
                case DbType.Boolean: return TurboDBType.Boolean;
                case DbType.Byte: return TurboDBType.Byte;
                case DbType.Currency: return TurboDBType.Float;
                case DbType.Date: return TurboDBType.Date;
                case DbType.DateTime: return TurboDBType.DateTime;
                case DbType.Decimal: case DbType.Double: case DbType.Single: case DbType.VarNumeric: return TurboDBType.Float;
                case DbType.Guid: return TurboDBType.Guid;
                case DbType.Int16: case DbType.SByte: return TurboDBType.SmallInt;
                case DbType.Int32: case DbType.UInt16: return TurboDBType.Integer;
                case DbType.Int64: case DbType.UInt32: return TurboDBType.LargeInt;
                case DbType.String: case DbType.StringFixedLength: return TurboDBType.WideString;
                case DbType.Time: return TurboDBType.Time;
                case DbType.Xml: default: throw new TurboDBException("Cannot map this DbType to TurboDBType");
            }
        }

        internal static Type MapTurboDBTypeToType(TurboDBType turboDBType)
        {
            // Every text-like type gives string, Date, Time and DateTime all give DateTime, and
            // unlisted types give byte[].
            switch (turboDBType) {
                case TurboDBType.String: case TurboDBType.Memo: case TurboDBType.Enum:
                case TurboDBType.Link: case TurboDBType.Relation: case TurboDBType.WideString:
                case TurboDBType.WideMemo: return typeof(string);
                case TurboDBType.AutoInc: case TurboDBType.Integer: return typeof(int);
                case TurboDBType.Blob: return typeof(Byte[]);
                case TurboDBType.Boolean: return typeof(bool);
                case TurboDBType.Byte: return typeof(byte);
                case TurboDBType.Date: case TurboDBType.Time: case TurboDBType.DateTime: return typeof(DateTime);
                case TurboDBType.Float: return typeof(double);
                case TurboDBType.Guid: return typeof(Guid);
                case TurboDBType.LargeInt: return typeof(long);
                case TurboDBType.SmallInt: return typeof(short);
                default: return typeof(byte[]);
            }
        }

        internal static TurboDBType MapTypeToTurboDBType(Type type)
        {
            // DBNull maps to Unknown, and unlisted types such as decimal, char or ulong throw.
            // DateTime always maps to DateTime here; TurboDBParameter.Value picks Time itself for
            // year-1 values.
            if (type == typeof(System.DBNull)) return TurboDBType.Unknown;
            if (type == typeof(string)) return TurboDBType.String;
            if (type == typeof(bool)) return TurboDBType.Boolean;
            if (type == typeof(byte)) return TurboDBType.Byte;
            if (type == typeof(sbyte) || type == typeof(short)) return TurboDBType.SmallInt;
            if (type == typeof(ushort) || type == typeof(int)) return TurboDBType.Integer;
            if (type == typeof(uint) || type == typeof(long)) return TurboDBType.LargeInt;
            if (type == typeof(byte[])) return TurboDBType.Blob;
            if (type == typeof(System.DateTime)) return TurboDBType.DateTime;
            if (type == typeof(float) || type == typeof(double)) return TurboDBType.Float;
            if (type == typeof(System.Guid)) return TurboDBType.Guid;
            throw new TurboDBException(String.Format("Cannot map type {0} to a TurboDB data type", type.Name));
        }

        internal LocalSession Session
        {
            get { return session; }
        }

        internal TurboDBTransaction CurrentTransaction
        {
            get { return currentTransaction; }
            set { currentTransaction = value; }
        }

        #endregion
        #region Event Methods

        /// <summary>
        /// The old state is kept to build the event arguments. Handlers run synchronously on the
        /// calling thread, and only when the state actually differs.
        /// </summary>
        internal void OnStateChange(ConnectionState newState)
        {
            ConnectionState oldState = state;
            state = newState;
            if (stateChange != null && oldState != newState) {
                StateChangeEventArgs scea = new StateChangeEventArgs(oldState, newState);
                stateChange(this, scea);
            }
        }

        #endregion
        #region Construction of Database Access Objects

        /// <summary>
        /// The session starts the transaction first; then a TurboDBTransaction wrapping this
        /// connection is stored as currentTransaction and returned, replacing any earlier one.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel il)
        {
            AssertOpen();
            session.BeginTransaction();
            currentTransaction = new TurboDBTransaction( this );
            return currentTransaction;
        }

        public TurboDBCommand CreateCommand()
        {
            Log.LogTrace("Entering TurboDBConnection.CreateCommand()");

            return new TurboDBCommand(this);
        }

        protected override DbCommand CreateDbCommand()
        {
            Log.LogTrace("Entering TurboDBConnection.CreateDbCommand()");
            return new TurboDBCommand(this);
        }

        #endregion

        // Destroys the TurboDBConnection object
        protected override void Dispose(bool disposing)
        {
            // Close runs only on explicit disposal, handing the pooled session back; when
            // disposing is false, no managed objects are touched.
            if (disposing)
                Close();

            base.Dispose(disposing);
        }

        Fenviria.Utilities.EncryptionAlgorithm EncryptionTypeToEncryptionAlgorithm(EncryptionType encryptionType)
        {
            // AES and Rijndael both map to the Rijndael algorithm and Simple maps to Protection;
            // any other value, such as Unknown, throws.
            switch (encryptionType) {
                case EncryptionType.AES: return Fenviria.Utilities.EncryptionAlgorithm.Rijndael;
                case EncryptionType.Default: return Fenviria.Utilities.EncryptionAlgorithm.Default;
                case EncryptionType.Fast: return Fenviria.Utilities.EncryptionAlgorithm.Fast;
                case EncryptionType.None: return Fenviria.Utilities.EncryptionAlgorithm.None;
                    case EncryptionType.Rijndael: return Fenviria.Utilities.EncryptionAlgorithm.Rijndael;
                    case EncryptionType.Simple: return Fenviria.Utilities.EncryptionAlgorithm.Protection;
                default: throw new TurboDBException("'{0}' is not a valid encryption type.", null, encryptionType.ToString());
            }
        }

        EncryptionType EncryptionAlgorithmToEncryptionType(Fenviria.Utilities.EncryptionAlgorithm encryptionAlgorithm)
        {
            // Reverse mapping: Rijndael reads back as AES, never as Rijndael, and Blowfish,
            // Classic or any other algorithm give Unknown.
            switch (encryptionAlgorithm) {
                case Fenviria.Utilities.EncryptionAlgorithm.Blowfish: return EncryptionType.Unknown;
                case Fenviria.Utilities.EncryptionAlgorithm.Classic: return EncryptionType.Unknown;
                case Fenviria.Utilities.EncryptionAlgorithm.Default: return EncryptionType.Default;
                case Fenviria.Utilities.EncryptionAlgorithm.Fast: return EncryptionType.Fast;
                case Fenviria.Utilities.EncryptionAlgorithm.None: return EncryptionType.None;
                case Fenviria.Utilities.EncryptionAlgorithm.Protection: return EncryptionType.Simple;
                case Fenviria.Utilities.EncryptionAlgorithm.Rijndael: return EncryptionType.AES;
                default: return EncryptionType.Unknown;
            }
        }

        private void RaisePasswordNeeded(string tableName, out string password, out bool retry)
        {
            TurboDBPasswordNeededEventArgs e = new TurboDBPasswordNeededEventArgs(tableName);
            if (this.passwordNeeded != null)
                passwordNeeded(this, e);
            password = e.Password;
            retry = e.Retry;
        }

        /// <summary>
        /// Retrieves the license from the calling assembly (only once per process for all sessions)
        /// </summary>
        private void RetrieveLicense(Assembly callingAssembly) {
            // Only the first call reads the license resource from the given assembly. The static
            // result, possibly null, is shared by all later connections, and licenseChecked is
            // cleared so the next Open checks it.
            if (!licenseRetrieved) {
                license = FenviriaLicense.ReadFromResource(callingAssembly, "TurboDB Managed", 3949310290);
                licenseRetrieved = true;
                licenseChecked = false;
            }
        }


        /// <summary>
        /// Checks the license of the component within its current context.
        /// </summary>
        private void CheckLicense() {
            // After one successful check, every later Open returns here at once.
            if (licenseChecked)
                return;

            /* Check license */
            if (license == null) {


                throw new Exception("NO LICENSE\r\n\r\n" +
                    "This application was compiled without license information for TurboDB Managed. " +
                    "You must add the resource file 'TurboDBManagedLicense.resx' to the assembly that " +
                    "references the TurboDB Managed Provider assembly and compile your application again. " + 
                    "For more information, please look up the topic on licensing in the online help for TurboDB Managed.");
            }
            

            license.Evaluate("TurboDB Managed");
            
            if (license.ProductCode != "TM3")
                throw new Exception("The fenviria license information found is not for TurboDB Managed.");

            /* Check license edition */
            switch (license.Edition) {
                case 0:
                    // A trial installed on day D runs through day D+30 and throws from day D+31,
                    // since Today must be later than InstallDate plus 30 days.
                    if (DateTime.Today > license.InstallDate.AddDays(30)) {
                        throw new Exception(String.Format("TRIAL EDITION\r\n\r\n" +
                            "This application uses the trial edition of {0}. The evaluation period has now expired.", "TurboDB Managed"));
                    }
                    break;
            }

            // Reached only when nothing above threw, so a failed check is repeated on every Open.
            licenseChecked = true;
        }

        /// <summary>
        /// The message includes ConnectionString, which contains the password only when Persist
        /// Security Info is true; AssertOpen builds its message the same way.
        /// </summary>
        void AssertClosed()
        {
            if (State != ConnectionState.Closed)
                throw new InvalidOperationException(String.Format("Connection '{0}' must be closed to execute this operation.", ConnectionString));
        }

        void AssertOpen()
        {
            if (State != ConnectionState.Open)
                throw new InvalidOperationException(String.Format("Connection '{0}' must be open to execute this operation.", ConnectionString));
        }

        #region Protected Methods

        // Forwards the password needed event
        private void OnPasswordNeeded( TurboDBPasswordNeededEventArgs e )
        {
            // Handlers fill in Password and Retry on the event arguments, and Open reads both
            // after this call returns.
            if ( passwordNeeded != null )
                passwordNeeded( this, e );
        }

        #endregion


    }
}
