namespace Fenviria.TurboDBManaged.Ddex.Properties
{
	/// <summary>
	/// The strings of Resources.resx.
	/// </summary>
	internal class Resources
	{
		private static global::System.Resources.ResourceManager resourceMan;

		internal static global::System.Resources.ResourceManager ResourceManager
		{
			get
			{
				if (resourceMan == null)
					resourceMan = new global::System.Resources.ResourceManager("Fenviria.TurboDBManaged.Ddex.Properties.Resources", typeof(Resources).Assembly);
				return resourceMan;
			}
		}

		/// <summary>
		/// The invariant name the installer registers the provider under.
		/// </summary>
		internal static string Provider_InvariantName
		{
			get { return ResourceManager.GetString("Provider_InvariantName"); }
		}
	}
}
