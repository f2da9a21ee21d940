using System.Data.Common;
using System.Security.Permissions;
using System.Reflection;
using System;
using System.Security;

namespace Fenviria.TurboDBManaged {
  public sealed class TurboDBFactory : DbProviderFactory, IServiceProvider {
    public static readonly TurboDBFactory Instance;
    private static Type dbProviderServicesType;
    private static object turbodbServices = null;

    static TurboDBFactory() {
      Instance = new TurboDBFactory();
      dbProviderServicesType = Type.GetType("System.Data.Common.DbProviderServices, System.Data.Entity, Version=3.5.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089", false);
    }
    public TurboDBFactory() {
      Fenviria.Utilities.Log.LogTrace("Creating TurboDBFactory object", 0);
    }

    public override bool CanCreateDataSourceEnumerator {
      get { return true; }
    }
    public override DbCommand CreateCommand() {
      return new TurboDBCommand();
    }
    public override DbCommandBuilder CreateCommandBuilder() {
      return new TurboDBCommandBuilder();
    }
    public override DbConnection CreateConnection() {
      Fenviria.Utilities.Log.LogTrace("Creating connection", 0);
      return new TurboDBConnection(Assembly.GetCallingAssembly());
    }
    public override DbConnectionStringBuilder CreateConnectionStringBuilder() {
      Fenviria.Utilities.Log.LogTrace("Entering TurboDBFactor.CreateConnectionStringBuilder", 0);
      return new TurboDBConnectionStringBuilder();
    }
    public override DbDataAdapter CreateDataAdapter() {
      return new TurboDBDataAdapter();
    }
    public override DbDataSourceEnumerator CreateDataSourceEnumerator() {
      return new TurboDBDataSourceEnumerator();
    }
    public override DbParameter CreateParameter() {
      return new TurboDBParameter();
    }
    public override CodeAccessPermission CreatePermission(PermissionState state) {
      return null;
    }

    public Object GetService(Type serviceType) {
      if (dbProviderServicesType != null && serviceType == dbProviderServicesType) {
        return GetTurboDBProviderServicesInstance();
      }

      return null;
    }

#if !(WindowsCE || SILVERLIGHT)

    [ReflectionPermissionAttribute(SecurityAction.Assert, MemberAccess = true)]
#endif
    private Object GetTurboDBProviderServicesInstance() {
      if (turbodbServices == null) {
        string entityAssemblyName;
        try {
          entityAssemblyName = this.GetType().Assembly.FullName.Replace(this.GetType().Assembly.GetName().Name, "Fenviria.TurboDB.Managed.Entity");
        } catch {
          entityAssemblyName = "";
        }

        Type turbodbServicesType = Type.GetType("Fenviria.TurboDBManaged.TurboDBProviderServices, " + entityAssemblyName, false);
        if (turbodbServicesType != null) {
          FieldInfo fi = turbodbServicesType.GetField("Instance", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Instance);
          turbodbServices = fi.GetValue(null);
        }
      }
      return turbodbServices;
    }

  } // class TurboDBFactory
} // Namespace Fenviria.TurboDBManaged
