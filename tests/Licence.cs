using System.Reflection;
using Fenviria.TurboDBManaged;

namespace Tests
{
    /// <summary>Test setup only: marks TurboDBConnection's licence check as passed.</summary>
    internal static class Licence
    {
        public static void Pass()
        {
            typeof(TurboDBConnection).GetField("licenseChecked", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
        }
    }
}
