using System;
using Microsoft.VisualStudio.Data;
using System.Diagnostics;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Adds Data view support information to a ADO.NET TurboDB 
	/// data source.
	/// </summary>
	/// <remarks> 
	/// The main function of this class is to load
	/// and return the Data view windows specified in that 
	/// TurboDB data source's DataView.xml file each time the 
	/// Visual Studio Data Explorer's Add Data View command is run.
	/// 
	/// To load a custom user control from its own assembly, specify the typeName
	/// attribute value as "public_class.public_method, assemblyname"(see example).
	/// Note the space after the comma followed by the assembly name. 
	/// 
	/// </remarks>
	/// <example> 
	/// Example data source DataView.xml file contents:
	/// <![CDATA[
	/// <?xml version="1.0" encoding="utf-8"?>
	/// <DataViewSupport>
	///		<DataViews>
	///			<DataView name="Tables" typeName="Fenviria.TurboDBManaged.Samples.ChatRoom.UI.Db.Table, Fenviria.TurboDBManaged.Samples.ChatRoom" />
	///			<DataView name="Client" typeName="Fenviria.TurboDBManaged.Samples.ChatRoom.UI.Db.Client, Fenviria.TurboDBManaged.Samples.ChatRoom" />
	///		</DataViews>
	/// </DataViewSupport>
	/// ]]>
	/// </example>
	internal class TurboDBDataViewSupport: DataViewSupport
	{
		/// <summary>
		/// TurboDBDataViewSupport class constructor.
		/// Passes in information specified in this TurboDB data source's DdexProvider.xml file.
		/// </summary>
        public TurboDBDataViewSupport()
            : base(typeof(TurboDBDataViewSupport).FullName + GetVSVersion(), typeof(TurboDBDataViewSupport).Assembly)
		{
		}

        /// <summary>
        /// Returns a string that is used to build the 
        /// 'TurboDBManaged.MachineName.VS2005' path where 
        /// the DataView.xml file locates. 
        /// </summary>
        /// <returns></returns>
        private static string GetVSVersion()
        {
            // The major file version of the host executable picks the suffix; version 8 gives
            // "VS2005" and every other version, older or newer, gives "VS2008".
            int majorVersion = FileVersionInfo.GetVersionInfo(
                Environment.GetCommandLineArgs()[0]).FileMajorPart;
            // The returned suffix is appended to the full type name, so the base class looks up
            // its DataView resources under a per-IDE name.
            if (majorVersion == 8)
                return "VS2005";
            else
                return "VS2008";
        } // GetVSVersion        
	}
}
