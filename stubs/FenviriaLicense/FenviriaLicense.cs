// Stand-in for FenviriaLicense, the maker's licensing library, which can't be had.
// It always refuses: ReadFromResource finds no licence and a licence built in code has no key.
using System;
using System.Reflection;

namespace Fenviria.Utilities
{
    public enum Edition { Trial, Professional }

    public enum LicenseLevel { Design, Runtime }

    public class FenviriaLicense
    {
        private readonly string productCode;
        private readonly string userName;
        private readonly string companyName;

        public FenviriaLicense(string productCode, LicenseLevel level, string userName, string companyName)
        {
            this.productCode = productCode;
            this.userName = userName;
            this.companyName = companyName;
        }

        /// <summary>Finds no licence in any assembly.</summary>
        public static FenviriaLicense ReadFromResource(Assembly assembly, string product, long key)
        {
            return null;
        }

        public string LicenseKey { get { return null; } }
        public string ProductCode { get { return productCode; } }
        public string UserName { get { return userName; } }
        public string CompanyName { get { return companyName; } }
        public string SerialNumber { get { return null; } }
        public Edition Edition { get { return Edition.Trial; } }
        public DateTime InstallDate { get { return DateTime.MinValue; } }

        /// <summary>A licence without a key never passes.</summary>
        public void Evaluate(string product)
        {
            throw new Exception("NO LICENSE\r\n\r\nNo licence key for " + product + ".");
        }
    }
}
