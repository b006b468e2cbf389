// Stand-in for the PowerShell runtime with the Exchange 2007 Management Shell snap-in: only what ZetafaxExchangeInstaller
// calls. Each script is one command; the Exchange cmdlets keep the organisation in the file "exchange" in the folder
// STUB_HOME names (read at each call; unset, the current directory), one object a line: type<TAB>name<TAB>Param=Value...
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text;

namespace System.Management.Automation
{
    public class PSObject
    {
        public PSObject() { Properties = new PSMemberInfoCollection<PSPropertyInfo>(); }

        public PSMemberInfoCollection<PSPropertyInfo> Properties { get; private set; }
    }

    public class PSMemberInfoCollection<T> : Collection<T>
    {
    }

    public class PSPropertyInfo
    {
        public PSPropertyInfo(string name, object value) { Name = name; Value = value; }

        public string Name { get; private set; }

        public object Value { get; private set; }
    }
}

namespace System.Management.Automation.Runspaces
{
    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace() { return new Runspace(); }
    }

    public class Runspace
    {
        internal bool ExchangeSnapInAdded;

        /// <summary>
        /// Open and Close do nothing in this stub, unlike PowerShell, where a pipeline can only be
        /// invoked in a runspace that has been opened.
        /// </summary>
        public void Open() { }

        public void Close() { }

        public Pipeline CreatePipeline() { return new Pipeline(this); }
    }

    public class CommandCollection : Collection<string>
    {
        public void AddScript(string scriptContents) { Add(scriptContents); }
    }

    public class Pipeline : IDisposable
    {
        const string ExchangeSnapIn = "Microsoft.Exchange.Management.PowerShell.Admin";
        static readonly string[] ExchangeCmdlets = { "New-ForeignConnector", "Set-ForeignConnector", "Remove-ForeignConnector",
            "New-MailContact", "Remove-MailContact", "Get-OfflineAddressBook", "Update-OfflineAddressBook" };
        static readonly string[] IdentityParameters = { "Name", "Identity", "Confirm" };
        static readonly StringComparison IgnoreCase = StringComparison.OrdinalIgnoreCase;
        readonly Runspace runspace;

        internal Pipeline(Runspace runspace) { this.runspace = runspace; Commands = new CommandCollection(); }

        public CommandCollection Commands { get; private set; }

        // A failed script is a non-terminating error: its message goes to standard error and the next one runs.
        public Collection<PSObject> Invoke()
        {
            Collection<PSObject> output = new Collection<PSObject>();
            foreach (string script in Commands)
            {
                try { output = Run(script); }
                catch (Exception e) { output = new Collection<PSObject>(); Console.Error.WriteLine(e.Message); }
            }
            return output;
        }

        public void Dispose() { }

        Collection<PSObject> Run(string script)
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string command = Parse(script, parameters);
            if (string.Equals(command, "Add-PSSnapin", IgnoreCase))
            {
                string snapIn = parameters[""];
                if (!string.Equals(snapIn, ExchangeSnapIn, IgnoreCase))
                    throw new InvalidOperationException("The Windows PowerShell snap-in '" + snapIn + "' is not installed on this machine.");
                runspace.ExchangeSnapInAdded = true;
                return new Collection<PSObject>();
            }
            string cmdlet = Array.Find(ExchangeCmdlets, name => string.Equals(name, command, IgnoreCase));
            if (cmdlet == null || !runspace.ExchangeSnapInAdded)
                throw new InvalidOperationException("The term '" + command + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            return RunExchangeCmdlet(cmdlet.Split('-')[0], cmdlet.Split('-')[1], parameters);
        }

        static Collection<PSObject> RunExchangeCmdlet(string verb, string type, Dictionary<string, string> parameters)
        {
            string file = Path.Combine(Environment.GetEnvironmentVariable("STUB_HOME") ?? ".", "exchange");
            List<List<string>> organisation = File.Exists(file)
                ? File.ReadAllLines(file).Where(line => line.Length > 0).Select(line => line.Split('\t').ToList()).ToList()
                : new List<List<string>>();
            Collection<PSObject> output = new Collection<PSObject>();
            if (verb == "Get")
            {
                // Get returns every stored object of the type and ignores all parameters, unlike
                // Exchange's Get cmdlets, where -Identity narrows the result to one object.
                foreach (List<string> item in organisation.Where(item => item[0] == type))
                {
                    PSObject result = new PSObject();
                    result.Properties.Add(new PSPropertyInfo("Name", item[1]));
                    foreach (string field in item.Skip(2))
                        result.Properties.Add(new PSPropertyInfo(field.Split('=')[0], field.Substring(field.IndexOf('=') + 1)));
                    output.Add(result);
                }
                return output;
            }
            string name = parameters[verb == "New" ? "Name" : "Identity"];
            List<string> target = organisation.Find(item => item[0] == type && string.Equals(item[1], name, IgnoreCase));
            if (verb == "New")
            {
                if (target != null)
                    throw new InvalidOperationException("An object with the name '" + name + "' already exists.");
                target = new List<string> { type, name };
                organisation.Add(target);
            }
            else if (target == null)
                throw new InvalidOperationException("The operation couldn't be performed because object '" + name + "' couldn't be found.");
            if (verb == "Remove")
                organisation.Remove(target);
            else if (verb == "Update")
            {
                string updates = target.Skip(2).FirstOrDefault(field => field.StartsWith("Updates=", IgnoreCase));
                SetField(target, "Updates", (updates == null ? 1 : int.Parse(updates.Substring(8)) + 1).ToString());
            }
            else
            {
                foreach (KeyValuePair<string, string> parameter in parameters.Where(p => !IdentityParameters.Contains(p.Key, StringComparer.OrdinalIgnoreCase)))
                    SetField(target, parameter.Key, parameter.Value);
            }
            File.WriteAllLines(file, organisation.Select(item => string.Join("\t", item)));
            return output;
        }

        static void SetField(List<string> item, string parameter, string value)
        {
            int index = item.FindIndex(2, field => field.StartsWith(parameter + "=", IgnoreCase));
            if (index < 0)
                item.Add(parameter + "=" + value);
            else
                item[index] = parameter + "=" + value;
        }

        // Splits "Cmdlet -Name value -Switch -Flag:$False positional" into the cmdlet and its parameters (positional: "").
        static string Parse(string script, Dictionary<string, string> parameters)
        {
            string command = null, pending = null;
            int i = 0;
            while (true)
            {
                while (i < script.Length && char.IsWhiteSpace(script[i]))
                    i++;
                if (i == script.Length)
                    break;
                bool isParameter = command != null && (script[i] == '-' || script[i] == '\u2013');
                string token = ReadToken(script, ref i);
                if (command == null)
                    command = token;
                else if (isParameter)
                {
                    if (pending != null)
                        parameters[pending] = "True";
                    int colon = token.IndexOf(':');
                    pending = colon < 0 ? token.Substring(1) : null;
                    if (colon >= 0)
                        parameters[token.Substring(1, colon - 1)] = token.Substring(colon + 1);
                }
                else
                {
                    parameters[pending ?? ""] = token;
                    pending = null;
                }
            }
            if (pending != null)
                parameters[pending] = "True";
            return command;
        }

        // A quoted token (" “ ” „) takes ` as an escape and expands a $variable: none is set here, so it comes out empty.
        static string ReadToken(string script, ref int i)
        {
            const string quotes = "\"\u201C\u201D\u201E";
            int start = i;
            // Only double quotes start a string here: a single-quoted value, which PowerShell
            // reads as one literal string, is split at whitespace with its quotes kept.
            if (quotes.IndexOf(script[i]) < 0)
            {
                while (i < script.Length && !char.IsWhiteSpace(script[i]))
                    i++;
                return script.Substring(start, i - start);
            }
            StringBuilder value = new StringBuilder();
            // A doubled quote ends the string here, where PowerShell reads it as one literal quote
            // character.
            for (i++; i < script.Length && quotes.IndexOf(script[i]) < 0; i++)
            {
                // The backtick keeps the next character as it is, so `n gives n, where PowerShell
                // turns `n into a newline.
                if (script[i] == '`' && i + 1 < script.Length)
                    value.Append(script[++i]);
                else if (script[i] == '$' && i + 1 < script.Length && (char.IsLetterOrDigit(script[i + 1]) || script[i + 1] == '_'))
                {
                    while (i + 1 < script.Length && (char.IsLetterOrDigit(script[i + 1]) || script[i + 1] == '_'))
                        i++;
                }
                else
                    value.Append(script[i]);
            }
            if (i++ == script.Length)
                throw new InvalidOperationException("The string is missing the terminator: \".");
            return value.ToString();
        }
    }
}
