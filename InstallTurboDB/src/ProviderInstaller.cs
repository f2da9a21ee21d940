/*
 * Adds, updates or removes a provider entry under configuration/system.data/DbProviderFactories in
 * the machine.config files of runtime versions 2 and 4, 32- and 64-bit. LoadAssembly must run
 * first: it classifies the assembly by name, and that classification selects every string written.
 * Each public operation probes the four config paths. For each file that exists, it sets
 * workingXMLFileName, loads the XML, saves a tick-stamped backup and writes the edited document
 * back over the original.
 */
using System;
using System.Xml.XPath;
using System.Xml;
using System.Reflection;
using System.IO;


namespace InstallTurboDB
{
    public class ProviderInstaller
    {
        /// <summary>
        /// Set by LoadAssembly. Invalid makes both public operations return false at once and every
        /// name method return an empty string.
        /// </summary>
        private enum TurboDBType
        {
            invalid,
            native,
            managed,
            managedcf
        }

        /// <summary>
        /// Reset at the start of each LoadAssembly call, so a failed or unrecognized load also
        /// disables the previous assembly.
        /// </summary>
        private TurboDBType turboDBType = TurboDBType.invalid;


        public Assembly TurboDB;

        /// <summary>
        /// Expands %WinDir% into a config path. For example, version 4 with Framework64 true gives
        /// %WinDir%\Microsoft.NET\Framework64\v4.0.30319\CONFIG\machine.config, and false gives the
        /// plain Framework folder.
        /// </summary>
        private string xmlFileName(int FrameworkMainVersion, bool Framework64)
        {

            string filename = "";

            string vers;

            switch (FrameworkMainVersion)
            {
                case 2:
                    vers = "v2.0.50727";
                    break;
                case 4:
                    vers = "v4.0.30319";
                    break;
                default:
                    vers = "";
                    break;

            }


            filename = Environment.ExpandEnvironmentVariables(String.Format(@"%WinDir%\Microsoft.NET\Framework{0}\{1}\CONFIG\machine.config", 
                Framework64?"64":"", vers) );

            return filename;
        }

        /// <summary>
        /// Returns true whenever Assembly.LoadFrom succeeds, even for an unrecognized name, so only
        /// the install methods' check of the type guards against such an assembly.
        /// </summary>
        public bool LoadAssembly(String AssemblyName)
        {
            turboDBType = TurboDBType.invalid;
            try
            {
                TurboDB = Assembly.LoadFrom(AssemblyName);

                // Name matching ignores case, so "FenviRia" and "Fenviria" spellings both match. An
                // assembly that loads but matches none of the three prefixes still returns true
                // with the type left invalid.
                if (TurboDB.FullName.StartsWith("Fenviria.TurboDB.Managed20.Provider", true, null))
                {
                    turboDBType = TurboDBType.managed;
                }
                if (TurboDB.FullName.StartsWith("FenviRia.TurboDB.Native20.Provider", true, null))
                {
                    turboDBType = TurboDBType.native;
                }
                if (TurboDB.FullName.StartsWith("Fenviria.TurboDB.CF20.Provider", true, null))
                {
                    turboDBType = TurboDBType.managedcf;
                }

                return true;
            }
            catch
            {
                TurboDB = null;
                return false;
            }


        }

        /// <summary>
        /// Creates system.data and DbProviderFactories under configuration when they are missing.
        /// It then adds the entry with four empty attributes, which setProviderValues fills and
        /// expects to be present.
        /// </summary>
        private void addProviderNode(XmlDocument xmlDoc)
        {

            XmlNode providerNode = getProviderNode(xmlDoc);

            if (providerNode == null)
            {
                // need to backup xml file
                xmlDoc.Save(this.xmlBackupFileName());


                // Without a configuration root, providerNode stays null, setProviderValues does
                // nothing and the unchanged document is still saved.
                XmlNode configNode = xmlDoc.SelectSingleNode("configuration");
                if (configNode != null)
                {
                    XmlNode systemNode = configNode.SelectSingleNode("system.data");
                    if (systemNode == null)
                    {
                        systemNode = xmlDoc.CreateNode(XmlNodeType.Element, "system.data", "");
                        configNode.AppendChild(systemNode);
                    }

                    XmlNode dbfactoryNode = systemNode.SelectSingleNode("DbProviderFactories");

                    if (dbfactoryNode == null)
                    {
                        dbfactoryNode = xmlDoc.CreateNode(XmlNodeType.Element, "DbProviderFactories", "");
                        systemNode.AppendChild(dbfactoryNode);
                    }


                    providerNode = xmlDoc.CreateNode(XmlNodeType.Element,
                        "add", "");

                    providerNode.Attributes.SetNamedItem(xmlDoc.CreateAttribute("name"));
                    providerNode.Attributes.SetNamedItem(xmlDoc.CreateAttribute("invariant"));
                    providerNode.Attributes.SetNamedItem(xmlDoc.CreateAttribute("description"));
                    providerNode.Attributes.SetNamedItem(xmlDoc.CreateAttribute("type"));

                    dbfactoryNode.AppendChild(providerNode);
                }
                setProviderValues(providerNode);

                xmlDoc.Save(workingXMLFileName);
            }


        }

        /// <summary>
        /// Overwrites the four values of the existing entry in place, keeping its position and any
        /// other attributes; nothing is saved when no entry matches.
        /// </summary>
        private void replaceProviderNode(XmlDocument xmlDoc)
        {

            XmlNode providernode = getProviderNode(xmlDoc);

            if (providernode != null)
            {
                // need to backup xml file
                xmlDoc.Save(xmlBackupFileName());

                setProviderValues(providernode);

                xmlDoc.Save(workingXMLFileName);
            }


        }

        /// <summary>
        /// If an existing entry lacks one of these attributes, GetNamedItem returns null and the
        /// assignment throws. The caller turns that into false, after the backup has already been
        /// written.
        /// </summary>
        private void setProviderValues(XmlNode node)
        {

            if (node != null)
            {
                node.Attributes.GetNamedItem("name").Value = providername();
                node.Attributes.GetNamedItem("invariant").Value = providerinvariantname();
                node.Attributes.GetNamedItem("description").Value = providerdescription();
                node.Attributes.GetNamedItem("type").Value = providerfactory();
            }
        }

        /// <summary>
        /// Entries are identified by the invariant attribute alone, and only the first match is
        /// returned, so further duplicates are left as they are.
        /// </summary>
        private XmlNode getProviderNode(XmlDocument xmlDoc)
        {
            return xmlDoc.SelectSingleNode("configuration/system.data/DbProviderFactories/add[@invariant=\"" + providerinvariantname() + "\"]");
        }

        /// <summary>
        /// Handles one file, loading it with whitespace preserved so that the saved file differs
        /// only in the entry. Any exception, such as a file that cannot be read or written or
        /// malformed XML, gives false instead of propagating.
        /// </summary>
        private bool installTurboDBProvider(int FrameworkMainVersion, bool ForFramework64)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.PreserveWhitespace = true;

                workingXMLFileName = xmlFileName(FrameworkMainVersion,ForFramework64);

                xdoc.Load(workingXMLFileName);
                if (getProviderNode(xdoc) == null)
                {
                    addProviderNode(xdoc);
                }
                else
                {
                    replaceProviderNode(xdoc);
                }

                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// The &amp;= keeps false once any file fails while still trying the remaining ones; if
        /// none of the four files exist, the result stays true.
        /// </summary>
        public bool installTurboDBProvider()
        {

            // returns true if successful !
            bool result = true;


            if (turboDBType == TurboDBType.invalid)
            {
                return false;
            }


            // try for Net20
            if (File.Exists(xmlFileName(2,false)))
            {
                result &= installTurboDBProvider(2,false);
            }


            if (File.Exists(xmlFileName(2, true)))
            {
                result &= installTurboDBProvider(2, true);
            }

            // try for Net40
            if (File.Exists(xmlFileName(4, false)))
            {
                result &= installTurboDBProvider(4, false);
            }


            if (File.Exists(xmlFileName(4, true)))
            {
                result &= installTurboDBProvider(4, true);
            }

            return result;



        }

        /// <summary>
        /// Only the add element is detached; an emptied DbProviderFactories or system.data element
        /// stays in the file.
        /// </summary>
        private void removeProviderNode(XmlDocument xmlDoc)
        {
            XmlNode providerNode = getProviderNode(xmlDoc);
            if (providerNode != null)
            {
                // need to backup xml file
                xmlDoc.Save(xmlBackupFileName());

                providerNode.ParentNode.RemoveChild(providerNode);
                xmlDoc.Save(workingXMLFileName);
            }


        }

        /// <summary>
        /// A file without a matching entry is left unsaved and still counts as success.
        /// </summary>
        private bool uninstallTurboDBProvider(int FrameworkMainVersion, bool ForFramework64)
        {
            try
            {
                XmlDocument xdoc = new XmlDocument();
                xdoc.PreserveWhitespace = true;

                workingXMLFileName = xmlFileName(FrameworkMainVersion, ForFramework64);

                xdoc.Load(workingXMLFileName);
                removeProviderNode(xdoc);


                return true;
            }
            catch
            {
                return false;
            }

        }

        /// <summary>
        /// Because entries are found by invariant name, the loaded assembly must be of the same
        /// kind as the one installed for its entry to be removed.
        /// </summary>
        public bool uninstallTurboDBProvider()
        {
            // returns true if successful !
            bool result = true;


            if (turboDBType == TurboDBType.invalid)
            {
                return false;
            }


            // try for Net20
            if (File.Exists(xmlFileName(2, false)))
            {
                result &= uninstallTurboDBProvider(2, false);
            }


            if (File.Exists(xmlFileName(2, true)))
            {
                result &= uninstallTurboDBProvider(2, true);
            }

            // try for Net40
            if (File.Exists(xmlFileName(4, false)))
            {
                result &= uninstallTurboDBProvider(4, false);
            }


            if (File.Exists(xmlFileName(4, true)))
            {
                result &= uninstallTurboDBProvider(4, true);
            }

            return result;
        }


        public String provider()
        {
            switch (turboDBType)
            {
                case TurboDBType.managed:
                    return "Fenviria.TurboDB.Managed20.Provider";
                case TurboDBType.managedcf:
                    return "Fenviria.TurboDB.CF20.Provider";
                case TurboDBType.native:
                    return "FenviRia.TurboDB.Native20.Provider";
                default:
                    return "";
            }


        }

        public String providerdescription()
        {
            switch (turboDBType)
            {
                case TurboDBType.managed:
                    return ".NET Framework Data Provider for TurboDB Managed";
                case TurboDBType.managedcf:
                    return ".NET Compact Framework Data Provider for TurboDB Managed";
                case TurboDBType.native:
                    return ".NET Framework Data Provider for TurboDB";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Builds the assembly-qualified type: the factory class, a comma, then the loaded
        /// assembly's full name with version, culture and key token. The managed and compact kinds
        /// share the factory class.
        /// </summary>
        public String providerfactory()
        {


            switch (turboDBType)
            {
                case TurboDBType.managed:
                    return "Fenviria.TurboDBManaged.TurboDBFactory, " + TurboDB.FullName;
                case TurboDBType.managedcf:
                    return "Fenviria.TurboDBManaged.TurboDBFactory, " + TurboDB.FullName;
                case TurboDBType.native:
                    return "FenviRia.TurboDB.TurboDBFactory, " + TurboDB.FullName;
                default:
                    return "";
            }


        }

        /// <summary>
        /// This value is both written and used as the search key, so changing it leaves entries
        /// written under the old value unfound.
        /// </summary>
        public String providerinvariantname()
        {
            switch (turboDBType)
            {
                case TurboDBType.managed:
                    return "Fenviria.TurboDBManaged";
                case TurboDBType.managedcf:
                    return "Fenviria.TurboDBCompact";
                case TurboDBType.native:
                    return "FenviRia.TurboDB";
                default:
                    return "";
            }

        }


        public String providername()
        {
            switch (turboDBType)
            {
                case TurboDBType.managed:
                    return "fenviria TurboDB Managed Data Provider";
                case TurboDBType.managedcf:
                    return "fenviria TurboDB Compact Framework Data Provider";
                case TurboDBType.native:
                    return "fenviria TurboDB Data Provider";
                default:
                    return "";

            }
        }

        /// <summary>
        /// Appends a dot and DateTime.Now.Ticks to the working file name, giving a distinct name
        /// per save; with no working file it falls back to temp plus ticks in the current
        /// directory.
        /// </summary>
        private String xmlBackupFileName()
        {
            if (String.IsNullOrEmpty(workingXMLFileName))
            {
                return "temp" + DateTime.Now.Ticks.ToString();
            }
            else
                return workingXMLFileName + "." + DateTime.Now.Ticks.ToString();
        }


        /// <summary>
        /// Shared state: set before each file is loaded, then read by the backup name and the final
        /// save in the node helpers.
        /// </summary>
        String workingXMLFileName;
    }
}
