using System;
using System.ComponentModel.Design;

using Microsoft.VisualStudio.Data;
using Microsoft.VisualStudio.Data.AdoDotNet;

namespace Fenviria.TurboDBManaged.Ddex
{
	/// <summary>
	/// Adds the connection support related information that needed by VS
	/// </summary>
	/// <example>
	/// When the DDEX provider is loaded, the Visual Studio calls the 
	/// CreateDataSourceInformation to create the data source infromation to
	/// save the informaiton needed by the VS IDE. The D-DEX is created upon this 
	/// information. For example, the connection string data type fot TurboDB 
	/// Managed DDEX provider is "|mdpath|", which means that a single path 
	/// specified in the "mdpath" property should be accepted in the connection 
	/// UI. 
	/// </example>
	/// <remarks>
	/// When the VS loads a D-DEX provider, it calls the CreateDataSourceInformation
	/// method to create an DataSourceInformation object. This method calls the 
	/// AddProperty method to set the properties. Then the DataSourceInformaiton object
	/// returns a DataSourceInformation object that saves information needed by 
	/// VS behavior to VS, such as connection string, properties and so forth. For example,
	/// if this method sets the credential data type to 0, meaning that this operation is 
	/// not supported, and invalid argument of ReversedCredentialstyle property is sent 
	/// from the VS IDE (e.g. DDEX provider user), all other properties within that 
	/// DataSourceInformation object returned by the CreateDataSourceInformation method
	/// will be invalidated and not used. 
	/// 
	/// Custom connection dialog support
	/// This class supports custom connection dialog. To add the support, edit the  
	/// TurboDBProvider.xml file, which is located in TurboDBManaged.{machine-name} 
	/// directory in Documents and setting. Edit the DddexProvider.xml file in 
	/// that folder to support connection dialog boxes that are different from 
	/// default."<Provider></Provider>" node and set the appropriate properties. 
	/// Properties of the Provider node are:
	///    name:            "Use Custom Dialog"
	///    displayName:     The description you want to show in the combo box
	///    invariantName:   Match the "invariantName" property of the Provider 
	///                     node of base DDEX provider 
	///    sourceClass:     Match the "sourceClass" property of the Provider 
	///                     node of base DDEX provider 
	/// For documentations about TurboDBProviver.xml file elements, refer to
	/// MSDN library "Connecting DataView Manage DDEX Managed Provider" at 
	/// 
	/// http://msdn2.microsoft.com/en-us/library/ms181874.aspx
	/// 
	/// If you would like to revert back to the default node, install the 
	/// provider again, and the installer of the provider will replace the current
	/// </remarks>
	internal class TurboDBDataConnectionSupport : AdoDotNetConnectionSupport
	{
		/// <summary>
		/// Initializes a new instance of the TurboDBDataConnectionSupport  
		/// class using the provider's invariant name.
		/// </summary>
		public TurboDBDataConnectionSupport()
			: base(Fenviria.TurboDBManaged.Ddex.Properties.Resources.Provider_InvariantName)
		{
		}
		
		protected override DataSourceInformation CreateDataSourceInformation()
		{
			// Site is cast with "as", so a site that is not a DataConnection passes null to the
			// information object.
			return new TurboDBDataSourceInformation(Site as DataConnection);
		}

		protected override DataObjectIdentifierConverter CreateObjectIdentifierConverter()
		{
			// The converter reads quote characters from this connection's SourceInformation on
			// every call, so it needs the same connection.
			return new TurboDBDataObjectIdentifierConverter(Site as DataConnection);
		}

		/// <summary>
		/// TurboDB DDEX extension support for data view, this method returns an 
		/// instance of the custom DataViewSupport class you defined.
		/// </summary>
		/// <param name="serviceType">Service type to be requested by VS IDE</param>
		/// <returns></returns>
		/// <remarks>
		///	Caller: VS IDE, DDEX manager 
		///	This method will be called when:
		///		* when Visual Studio needs to have a DataViewSupport object 
		///		  to fulfill the Add Data View opertation 
		///	This method returns the object specified in the DataViewSupport.xml
		///	file at 
	    /// MSDN library "IDataviewSupport Interface" at 
		/// "http://msdn2.microsoft.com/en-us/library/aa720476.aspx".
		/// </remarks>
		private TurboDBDataViewSupport turboDBDataViewSupport = null;
		/// <summary>
		/// Each service is created lazily on first request and then cached, so repeated requests
		/// for a type return one shared instance per connection support object.
		/// </summary>
		private TurboDBDataObjectSupport turboDBDataObjectSupport = null;
		private TurboDBDataObjectIdentifierResolver turboDBDataObjectIdentifierResolver = null;

		/// <summary>
		/// Service types are matched by exact type equality; a request for a derived or interface
		/// type falls through to the base implementation.
		/// </summary>
		protected override object GetServiceImpl(Type serviceType)
		{
			object serviceInstance = null;
			if (serviceType == typeof(DataViewSupport))
			{
				if (turboDBDataViewSupport == null)
					turboDBDataViewSupport = new TurboDBDataViewSupport();
				serviceInstance = turboDBDataViewSupport;
			}
			else if (serviceType == typeof(DataObjectSupport))
			{
				if (turboDBDataObjectSupport == null)
					turboDBDataObjectSupport = new TurboDBDataObjectSupport();
				serviceInstance = turboDBDataObjectSupport;
			}
			else if (serviceType == typeof(DataObjectIdentifierResolver))
			{
				if (turboDBDataObjectIdentifierResolver == null)
					turboDBDataObjectIdentifierResolver = new TurboDBDataObjectIdentifierResolver(Site as DataConnection);
				serviceInstance = turboDBDataObjectIdentifierResolver;
			}
			else if (serviceType == typeof(DataConnectionSupport))
				serviceInstance = this;
			else
				serviceInstance = base.GetServiceImpl(serviceType);
			return serviceInstance;
		} // GetServiceImpl		
	} // class TurboDBDataConnectionSupport
}
