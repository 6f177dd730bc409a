using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Security;

namespace PSConsoleTest
{
    public enum WorkModeEnum { ImportSession, InvokeCommand }

    public class EMCConfig
    {
        public string serverComputerName;
        public string credentialsUserName;
        public string credentialsUserPassword;
        public WorkModeEnum workMode;
        public string Databases;
        public string Servers;
        public string AuthKind;
    }

    /// <summary>
    /// Exchange Management Shell connection: a local PowerShell runspace and, unless in debug mode,
    /// the Exchange remote session, imported (ImportSession) or invoked (InvokeCommand)
    /// </summary>
    public class EMCConnector
    {
        public static bool _isDebug;

        private Runspace _runspace;
        private EMCConfig _cfg;
        private bool _hasSession;

        public void OpenScriptEngine(EMCConfig cfg)
        {
            _cfg = cfg;
            _runspace = RunspaceFactory.CreateRunspace();
            _runspace.Open();
            if (_isDebug)
                return;

            string credential = "";
            if (!string.IsNullOrEmpty(cfg.credentialsUserName))
            {
                var password = new SecureString();
                foreach (char c in Program.InputOptions.Decrypt(cfg.credentialsUserPassword))
                    password.AppendChar(c);
                _runspace.SessionStateProxy.SetVariable("credential",
                    new PSCredential(Program.InputOptions.Decrypt(cfg.credentialsUserName), password));
                credential = " -Credential $credential";
            }
            Run("$session = New-PSSession -ConfigurationName Microsoft.Exchange -ConnectionUri 'http://" +
                Program.EscapeSingleQuoted(cfg.serverComputerName) + "/PowerShell/' -Authentication " + cfg.AuthKind +
                credential, true);
            _hasSession = true;
            if (cfg.workMode == WorkModeEnum.ImportSession)
                Run("Import-PSSession $session -AllowClobber -DisableNameChecking | Out-Null", true);
        }

        public Collection<PSObject> ExecuteScript(string script, string localPipeline)
        {
            if (_hasSession && _cfg.workMode == WorkModeEnum.InvokeCommand)
                return Run("Invoke-Command -Session $session -ScriptBlock {" + script + "}" + localPipeline);
            return Run(script + localPipeline);
        }

        public string GetDatabaseFilter()
        {
            return OrFilter("Database", _cfg.Databases);
        }

        public string GetServerFilter()
        {
            return OrFilter("ServerName", _cfg.Servers);
        }

        public void CloseScriptEngine()
        {
            if (_hasSession)
                Run("Remove-PSSession $session");
            _hasSession = false;
            _runspace.Close();
        }

        private static string OrFilter(string property, string list)
        {
            var parts = list.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(v => property + " -eq '" + Program.EscapeSingleQuoted(v.Trim()) + "'");
            return parts.Any() ? "(" + string.Join(" -or ", parts) + ")" : "";
        }

        /// <summary>
        /// Run a script in the runspace; errors are logged and, when the script must succeed, the first is thrown
        /// </summary>
        private Collection<PSObject> Run(string script, bool mustSucceed = false)
        {
            using (var ps = PowerShell.Create())
            {
                ps.Runspace = _runspace;
                ps.AddScript(script);
                var result = ps.Invoke();
                foreach (var error in ps.Streams.Error)
                    Program.Log("PowerShell error: " + error);
                if (mustSucceed && ps.HadErrors)
                    throw ps.Streams.Error[0].Exception;
                return result;
            }
        }
    }
}
