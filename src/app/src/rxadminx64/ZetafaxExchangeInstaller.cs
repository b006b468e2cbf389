/*
 * Custom installer step, run by the .NET setup framework, that connects the application to the
 * mail server. On install it finds the pickup folder from the registry and the drop folder from
 * the InstallDir parameter, and shares both through WMI. It then builds one PowerShell pipeline
 * that loads the management snap-in, creates and configures a foreign connector named after this
 * computer, adds a fax mail contact when the machine is in a domain, and updates each offline
 * address book. Uninstall runs a second pipeline that removes the contact and the connector.
 * Exceptions are logged through Context and not rethrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.Collections;
using System.Management;
using System.Windows.Forms;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Collections.ObjectModel;


namespace ZetafaxExchange
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil or a setup project's custom
    /// actions find and run this class.
    /// </summary>
    [RunInstaller(true)]
    public class ZetafaxExchangeInstaller : Installer
    {
        /// <summary>
        /// Subkey under the local-machine hive whose "path" value gives the pickup folder;
        /// GetPickupFolder reads it through the 64-bit view.
        /// </summary>
        const string ExchangeRegKey="Software\\Microsoft\\ExchangeServer\\V12\\Pickup";
        /// <summary>
        /// These two fallback paths are returned when the InstallDir parameter or the registry
        /// value cannot be read.
        /// </summary>
        const string DefaultDropLocation = "C:\\Program Files\\Zetafax Exchange 2007\\drop";
        const string DefaultPickupLocation="C:\\Program Files\\Microsoft\\Exchange Server\\V12\\TransportRoles\\Pickup";
        
        public override void Install(IDictionary stateSaver)
        {
            try
            {
                // The base call runs any nested installers before the folders are shared and the
                // scripts run.
                base.Install(stateSaver);

                Context.LogMessage("ZetafaxExchangeInstall: The 'Install' method has been called");

                //get folders for exchange connector
                string pickupFolder = GetPickupFolder();
                string dropFolder = GetDropFolder();

                //share the folders
                ShareFolder(pickupFolder,"pickup","Zetafax Exchange Pickup Folder");
                // The share names are fixed, so the connector setup below can build the drop UNC
                // path from the computer name alone; a failed share is only logged and install
                // carries on.
                ShareFolder(dropFolder, "drop", "Zetafax Exchange Drop Folder");

                //create powershell runspace
                Runspace runspace = RunspaceFactory.CreateRunspace();
                // The snap-in script is added first because the cmdlets added after it in the same
                // pipeline need it loaded.
                runspace.Open();
                Pipeline pipeline;
                using (pipeline = runspace.CreatePipeline())
                {
                    //powershell to create zetafax exchange connector
                    pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");
                    // Putting the computer name in the connector name lets Uninstall rebuild the
                    // same identity.
                    pipeline.Commands.AddScript(String.Format("New-foreignconnector –Name \"Zetafax Exchange Connector {0}\" –AddressSpaces \"fax:*\"",SystemInformation.ComputerName));
                    // With computer name SRV1 this gives \\SRV1\drop\, which is the share created
                    // above.
                    string dropLocation = String.Format("\\\\{0}\\{1}\\", SystemInformation.ComputerName, "drop");
                    pipeline.Commands.AddScript(String.Format("Set-foreignconnector –Identity \"Zetafax Exchange Connector {0}\" –DropDirectory \"{1}\" –DropDirectoryQuota 100MB", SystemInformation.ComputerName,dropLocation));


                    //powershell to create zetafax fax contact
                    string domain = GetDomainName();
                    // A workgroup machine gets an empty domain, so no contact is made; the domain
                    // and address-book names are escaped because they sit inside double-quoted
                    // script strings.
                    if (domain != String.Empty)
                    {
                        pipeline.Commands.AddScript(String.Format("New-MailContact –Name \"Zetafax\" –ExternalEmailAddress \"FAX:*\"  –Alias \"Zetafax\" –OrganizationalUnit \"{0}/Users\" -DisplayName \"Zetafax\" –FirstName \"Zetafax\"", EscapeForPowerShell(domain)));
                    }

                    //powershell to update offline address book
                    List<string> addressBookList = GetAddressBookList();
                    // GetAddressBookList runs its own runspace and pipeline before this pipeline
                    // is invoked, so this list is fixed at build time.
                    if (addressBookList.Count > 0)
                    {
                        foreach(string addrBook in addressBookList)
                        {
                            pipeline.Commands.AddScript(String.Format("Update-OfflineAddressBook -Identity \"{0}\"", EscapeForPowerShell(addrBook)));
                        }
                    }

                    //invoke powershell commands
                    pipeline.Invoke();
                }

                //clean up powershell and runspace
                pipeline = null;
                // The runspace is closed only after the using block has disposed of the pipeline.
                runspace.Close();
                runspace = null;
                
            }
            catch (Exception e)
            {
                // Any exception, including a cmdlet failing inside Invoke, skips the remaining
                // steps and is logged by message only; it is not rethrown, so Install returns
                // normally.
                Context.LogMessage(String.Format("ZetafaxExchangeInstall: {0}", e.Message));
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            try
            {
                // Removal scripts run in the same snap-in-first order as in Install.
                base.Uninstall(savedState);

                Context.LogMessage("ZetafaxExchangeUninstall: The 'Uninstall' method has been called");

                //create powershell runspace
                Runspace runspace = RunspaceFactory.CreateRunspace();
                runspace.Open();
                using(Pipeline pipeline= runspace.CreatePipeline())
                {
                    //powershell to remove zetafax exchange connector
                    pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");

                    //powershell to remove zetafax fax contact
                    pipeline.Commands.AddScript("Remove-MailContact -Identity \"Zetafax\" -Confirm:$False");
                    // The name is rebuilt from the current computer name, in the same form that
                    // Install created.
                    pipeline.Commands.AddScript(String.Format("Remove-foreignconnector –Identity \"Zetafax Exchange Connector {0}\" -Confirm:$False", SystemInformation.ComputerName));

                    //invoke powershell commands
                    pipeline.Invoke();
                }

                //clean up powershell and runspace
                runspace.Close();
                runspace = null;

            }
            catch (Exception e)
            {
                Context.LogMessage(String.Format("ZetafaxExchangeUninstall: {0}", e.Message));
            }

        }

        private string GetDropFolder()
        {
            try
            {
                // For example, InstallDir D:\App gives D:\App\drop; if the parameter is missing,
                // the indexer returns null, ToString throws, and the default path is used.
                return Path.Combine(Context.Parameters["InstallDir"].ToString(), "drop");
            }
            catch (Exception e)
            {
                Context.LogMessage("ZetafaxExchangeInstall: " + e.Message); 
            }
            return DefaultDropLocation;
        }

        private string GetPickupFolder()
        {
            string pickupFolder;
            try
            {
                // The value is read through the 64-bit view so that a 32-bit installer process
                // still finds it; an empty result means the key or value was absent.
                pickupFolder = RegKeyReaderX64.GetHKLMKeyValue(ExchangeRegKey, "path");
                if (pickupFolder != string.Empty)
                {
                    return pickupFolder;
                }
                else
                {
                    Context.LogMessage("ZetafaxExchangeInstall: Could not read registry key");
                }

            }
            catch (Exception e)
            {
                Context.LogMessage("ZetafaxExchangeInstall: Error reading registry key");
                Context.LogMessage("ZetafaxExchangeInstall: " + e.Message);
            }
            return DefaultPickupLocation;
         }

        private void ShareFolder(string path, string name, string description)
        {
            try
            { 
                Context.LogMessage("ZetafaxExchangeInstall: Attempting to share folder: " + path);

                // The share is created through the WMI Win32_Share.Create method, where Type 0
                // means a disk-drive share.
                ManagementClass managementClass = new ManagementClass("Win32_Share");
                ManagementBaseObject parameters = managementClass.GetMethodParameters("Create");
                parameters["Description"] = description;
                parameters["Name"] = name;
                parameters["Path"] = path;
                parameters["Type"] = 0;

                ManagementBaseObject result = managementClass.InvokeMethod("Create", parameters, null);
                // A ReturnValue of 0 means success; any nonzero code is only logged, and install
                // continues.
                if ((uint)result.Properties["ReturnValue"].Value != 0)
                {
                    Context.LogMessage("ZetafaxExchangeInstall: Error sharing folder: " + name);
                }
                else
                {
                    Context.LogMessage("ZetafaxExchangeInstall: Successfully shared folder: " + name);
                }
            }
            catch (Exception e)
            {
                Context.LogMessage("ZetafaxExchangeInstall: Error sharing folder: " + name);
                Context.LogMessage(e.Message);
            }
        }
        /// <summary>
        /// Returns the Domain of the first Win32_ComputerSystem instance whose PartOfDomain is
        /// true, or an empty string when none reports domain membership.
        /// </summary>
        private string GetDomainName()
        {
            SelectQuery query = new SelectQuery("Win32_ComputerSystem");
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(query))
            {
                foreach (ManagementObject computerSystem in searcher.Get())
                {
                    if ((computerSystem["partofdomain"] != null) && ((bool)computerSystem["partofdomain"]))
                    {
                        return computerSystem["domain"].ToString();
                    }
                }
            }
            return string.Empty;
        }
        /// <summary>
        /// Runs Get-OfflineAddressBook in a separate runspace and collects each result's Name
        /// property.
        /// </summary>
        private List<string> GetAddressBookList()
        {
            List<string> addressBookList = new List<string>();

            //create powershell runspace
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");
                pipeline.Commands.AddScript("Get-OfflineAddressBook");

                Collection<PSObject> results = pipeline.Invoke();

                //parse powershell commands
                foreach (PSObject obj in results)
                {
                    string addressbookName = string.Empty;
                    PSMemberInfoCollection<PSPropertyInfo> psInfo = obj.Properties;
                    foreach(PSPropertyInfo prop in psInfo)
                    {
                        switch (prop.Name)
                        {
                            case "IsDefault":
                                bool isDefault = Convert.ToBoolean(prop.Value);
                                break;
                            case "Name":
                                addressbookName = Convert.ToString(prop.Value);
                                break;
                        }
                    }
                    // Adds one entry per returned object, in pipeline order; an object without a
                    // Name property adds an empty string.
                    addressBookList.Add(addressbookName);
                }
            }

            //clean up powershell and runspace
            runspace.Close();
            runspace = null;
            
            return addressBookList;
        }

        /// <summary>
        /// Runs the same query as GetAddressBookList, but returns the Name of the first object
        /// whose IsDefault converts to true, or an empty string if no book is marked default.
        /// </summary>
        private string GetDefaultAddressBook()
        {
            string defaultAddressBook = string.Empty;

            //create powershell runspace
            Runspace runspace = RunspaceFactory.CreateRunspace();
            runspace.Open();
            using (Pipeline pipeline = runspace.CreatePipeline())
            {
                pipeline.Commands.AddScript("Add-PSSnapin Microsoft.Exchange.Management.PowerShell.Admin");
                pipeline.Commands.AddScript("Get-OfflineAddressBook");

                Collection<PSObject> results = pipeline.Invoke();

                //parse powershell commands
                foreach (PSObject obj in results)
                {
                    string addressbookName = string.Empty;
                    bool isDefault = false;
                    PSMemberInfoCollection<PSPropertyInfo> psInfo = obj.Properties;
                    foreach (PSPropertyInfo prop in psInfo)
                    {
                        switch (prop.Name)
                        {
                            case "IsDefault":
                                isDefault = Convert.ToBoolean(prop.Value);
                                break;
                            case "Name":
                                addressbookName = Convert.ToString(prop.Value);
                                break;
                        }
                    }
                    if (isDefault)
                    {
                        defaultAddressBook = addressbookName;
                        // This break leaves the loop over results, so later address books are not
                        // examined.
                        break;
                    } 
                }
            }

            //clean up powershell and runspace
            runspace.Close();
            runspace = null;

            return defaultAddressBook;
        }
        /// <summary>
        /// Writes the string form of each PowerShell result object to the install log.
        /// </summary>
        private void Log(Collection<PSObject> collection)
        {
            foreach (PSObject item in collection)            
                Context.LogMessage(String.Format("ZetafaxExchangeInstall: {0}", item.ToString()));
        }

        /// <summary>
        /// Puts a backtick, PowerShell's escape character, before each backtick, straight double
        /// quote, dollar sign and the three typographic double quotes, so the value stays literal
        /// inside a double-quoted string. For example, a"b$c becomes a`"b`$c. Null or empty input
        /// is returned unchanged.
        /// </summary>
        private static string EscapeForPowerShell(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            System.Text.StringBuilder escaped = new System.Text.StringBuilder(value.Length);
            foreach (char ch in value)
            {
                if (ch == '`' || ch == '"' || ch == '$' || ch == '\u201C' || ch == '\u201D' || ch == '\u201E')
                    escaped.Append('`');
                escaped.Append(ch);
            }
            return escaped.ToString();
        }

    }
}
