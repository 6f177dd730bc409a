/*
 * Reads report jobs from option files in a report folder, runs Exchange Management Shell and EWS
 * queries for them, and writes the results back as text files in the same "name,n = value" line
 * layout that it reads. Main walks numbered chapters. ProcessOneChapter loads each chapter's
 * general options and its sorted input files into SectionTask objects, opens one EMCConnector,
 * adds up each task's progress step budget and dispatches on ReportName. The mailbox reports get
 * their rows through GetMailboxList, which builds a Get-Mailbox -Filter from masks plus database
 * and server filters. Progress, cancellation and failure are all signalled through files, using
 * the static folder and connection prefix fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Security;

namespace PSConsoleTest
{
    /// <summary>
    /// All state is static, so Main must set _logFilePath before the first Log call, and
    /// _paramReportFolder before any progress, cancel or option file is touched.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Declared in this order, the stages have the values Initing 0, Connecting 1, Executing 2
        /// and Closing 3. The numeric value is written at the start of the exception file, so
        /// reordering the members changes what that file reports.
        /// </summary>
        private enum ExecStage { Initing, Connecting, Executing, Closing }

        /// <summary>
        /// Holds one option file as a name-to-value map, with typed getters that fall back to a
        /// default when a key is absent.
        /// </summary>
        public class InputOptions
        {
            /// <summary>
            /// Count and Item are read by ReadMailboxList as "Count" and "Item0".."ItemN-1".
            /// Elsewhere, several of these same keys are looked up by literal strings such as
            /// "Masks" and "ReportName", so editing a value here does not change those lookups.
            /// </summary>
            public const string valCount = "Count";
            public const string valItem = "Item";

            public const string valVersion = "Version";
            public const string valServerHost = "ServerHost";
            public const string valUsername = "Username";
            public const string valPassword = "Password";

            public const string valMasks = "Masks";
            public const string valOWAFilter = "OWAFilter";
            public const string valReportName = "ReportName";

            public const string valWorkMode = "WorkMode";
            public const string valDatabase = "Database";
            public const string valServer = "Server";
            public const string valAuth = "Auth";

            /// <summary>
            /// Keys are case-sensitive, and each name may appear only once per file.
            /// </summary>
            private Dictionary<string, string> dictOptions;

            public InputOptions(string optionsFileName)
            {
                // The file is read as UTF-8, and each line is parsed into one entry.
                string[] opt = File.ReadAllLines(optionsFileName, new UTF8Encoding(false));
                dictOptions = new Dictionary<string, string>();

                foreach (var line in opt)
                {
                    // Only the first comma and the first '=' count. For "Masks,6 = *bob*", the
                    // comma is at 5 and '=' is at 8, so the name is "Masks" and the value starts
                    // at index 10 as "*bob*".
                    int commaPos = line.IndexOf(',');
                    int valPos = line.IndexOf('=');
                    // A line with no comma gives IndexOf -1, so Substring throws and the whole
                    // file fails to load.
                    var paramName = line.Substring(0, commaPos);
                    // The value skips the '=' and the single space after it. When nothing follows,
                    // the value is the empty string instead of an out-of-range Substring.
                    var val = (valPos + 2 < line.Length) ? line.Substring(valPos + 2) : "";
                    // A doubled "##" in the file stands for one literal '#'.
                    val = val.Replace("##", "#");

                    // Dictionary.Add throws on a repeated parameter name, so a duplicate line
                    // aborts the load.
                    dictOptions.Add(paramName, val);
                }
            }

            /// <summary>
            /// Плучить значения параметра по имени, строкового, с умолчанием
            /// </summary>
            /// <param name="paramName"></param>
            /// <returns></returns>
            public string QVS(string paramName, string def = "")
            {
                // A missing key returns def, while a present but empty value returns "".
                if (dictOptions.ContainsKey(paramName) == false)
                    return def;

                return dictOptions[paramName];
            }

            /// <summary>
            /// Плучить значения параметра по имени и индексу, строкового, с умолчанием
            /// </summary>
            /// <param name="paramName"></param>
            /// <returns></returns>
            public string QVSi(string paramName, int index, string def = "")
            {
                // The lookup key is the name with the index appended, so QVSi("Item", 3) reads the
                // entry "Item3".
                if (dictOptions.ContainsKey(paramName + index) == false)
                    return def;

                return dictOptions[paramName + index];
            }

            /// <summary>
            /// Плучить значения параметра по имени, 
            /// целочисленного, с умолчанием
            /// </summary>
            /// <param name="paramName"></param>
            /// <returns></returns>
            public long QVI(string paramName, long def = 0)
            {
                // Only a missing key yields the default. A present value that is not an integer
                // makes long.Parse throw a FormatException.
                if (dictOptions.ContainsKey(paramName) == false)
                    return def;

                return (long.Parse(dictOptions[paramName]));
            }

            /// <summary>
            /// Parses the value as a long and treats any non-zero number as true, so "0" is false
            /// and "2" is true. A missing key returns def.
            /// </summary>
            public bool QVB(string paramName, bool def = false)
            {
                if (dictOptions.ContainsKey(paramName) == false)
                    return def;

                return (long.Parse(dictOptions[paramName]) != 0);
            }

            /// <summary>
            /// Reads the stored hex text and returns its decoded form. A missing key decodes "" and
            /// returns "".
            /// </summary>
            internal string QVSCrypt(string paramName)
            {
                var secureStr = QVS(paramName, "");
                string value = "";
                // The local copy of the stored text is consumed by Decrypt, while value starts
                // empty because Decrypt appends to it.
                Decrypt(ref secureStr, ref value);
                return value;
            }


            /// <summary>
            /// Decrypts input string back into input clear text
            /// </summary>
            /// <param name="input">string to be decrypted</param>
            /// <param name="result">decrypted result</param>
            public static void Decrypt(ref string input, ref string result)
            {
                // Each character is encoded as 4 hex digits, and the XOR mask for the n-th
                // character is (ushort)(Math.Sin(n*n) * 0x8000), with n counted from 1. Input
                // whose length is not a multiple of 4 makes Substring throw on the last block.
                // Input is emptied as it is consumed, and decoded characters are appended to
                // whatever result already holds.
                int index = 1;
                while (input.Length > 0)
                {
                    // Convert the hex block
                    string part = input.Substring(0, 4);
                    // Convert.ToUInt16 with base 16 parses the 4-digit block, and throws on
                    // characters that are not hex digits.
                    ushort value = Convert.ToUInt16(part, 16);

                    // Scramble using our random numbers
                    value ^= (ushort)(Math.Sin(index * index) * 0x8000);

                    // Save the character
                    result += new string((char)value, 1);

                    // Roll the index, remove part
                    index++;
                    // Removing the consumed block is what ends the loop once the input is empty.
                    input = input.Remove(0, 4);
                }
            }

            /// <summary>
            /// Wrapper that starts from an empty result and leaves the caller's string untouched,
            /// since only the local parameter copy is consumed.
            /// </summary>
            public static string Decrypt(string input)
            {
                string result = "";
                Decrypt(ref input, ref result);
                return result;
            }
        }

        /// <summary>
        /// One input file of a chapter. resultFilePath is where the report writes, ith is the
        /// file's third '_' field, and reportName selects the handler.
        /// </summary>
        private class SectionTask
        {
            public string resultFilePath;
            public InputOptions inputOptions;
            public string reportName;
            public string mailboxMasks;
            public string ith;
        }

        /// <summary>
        /// Set per chapter from the presence of debug.txt in the working directory, and copied to
        /// both connectors.
        /// </summary>
        private static bool _isDebug;

        /// <summary>
        /// The chapter's report.options_ file. It is replaced for each chapter and read by
        /// ReadEMCConfig, ReadEWSConfig and ReadMailboxList.
        /// </summary>
        private static Program.InputOptions _generalOptions;
        /// <summary>
        /// Used by plain string concatenation with file names, so it must end with a path
        /// separator.
        /// </summary>
        private static string _paramReportFolder;
        /// <summary>
        /// Suffix that ties input, progress and exception files to this process run.
        /// </summary>
        private static string _connectionPrefix;
        private static string _logFilePath;

        private static ExecStage _stage;
        /// <summary>
        /// _totalSteps is the summed step budget of the chapter's reports, and _steps is the budget
        /// already used by finished reports. NotifyProgress adds them to a report's local step
        /// number.
        /// </summary>
        private static int _totalSteps, _steps;


        /// <summary>
        /// Lists mailbox databases with their distinguished name and server. It writes Count first,
        /// then N, D and S lines per database with index k.
        /// </summary>
        private static void OnGetDBList(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            string cmd = "Get-MailboxDatabase|Select-Object Name,DistinguishedName,Server";
            var result = emc.ExecuteScript(cmd, "");
        
            Log("Processing received databases.. count: " + result.Count);

            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
            {
                // The count line comes first because the result count is known before the rows are
                // written.
                file.WriteLine("Count,1 = {0}", result.Count);

                int k = 0;
                foreach (var db in result)
                {
                    // Members[...].Value.ToString() throws if a database row lacks the property or
                    // has a null value.
                    string name = db.Members["Name"].Value.ToString();
                    string dn = db.Members["DistinguishedName"].Value.ToString();
                    string sv = db.Members["Server"].Value.ToString();
                    Log("== {0} ===================", k);
                    Log("Name:{0} Server:{1} DN:{2}", name, sv, dn);

                    // Checked once per row, so a cancel file stops the report between databases
                    // and leaves a partly written result file.
                    CheckCancel();

                    file.WriteLine("{0}{1},6 = {2}", "N", k, name);
                    file.WriteLine("{0}{1},6 = {2}", "D", k, dn);
                    file.WriteLine("{0}{1},6 = {2}", "S", k, sv);
                    k++;
                }
            }
        }

        /// <summary>
        /// Budget of 2 matches the two stepX values (1 and 2) that OnMailboxstatReport passes to
        /// NotifyProgress. The budget and the calls must change together.
        /// </summary>
        private static int StepsOf_OnMailboxstatReport() { return 2; }

        /// <summary>
        /// Per-mailbox Inbox and Sent Items size and item count. Mailboxes come from the task
        /// masks, and one folder-statistics query runs per mailbox.
        /// </summary>
        private static void OnMailboxstatReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            string consoleString =
                "Get-MailboxFolderStatistics '(!)'|Select-Object FolderType,FolderandSubFolderSize, ItemsinFolderandSubfolders";

        Log(System.DateTime.Now + ":Getting all mailboxes...");
            // Step 1 of 2 covers the single mailbox query, reported as iteration 1 of 1.
            NotifyProgress(1, 2, 1, 1);
            // Only PrimarySmtpAddress is selected, so each row has one column. The query is capped
            // at 1000 mailboxes.
            string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks, "PrimarySmtpAddress", 
                "", "", 1000);

            Log(System.DateTime.Now + ":Getting statistics for each address and writing to file");

            // Create a file to read your comma separated data 
            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", input.Length);

                int k = 0;
                foreach (var row in input)
                {
                    // Step 2 reports the mailbox index as iteration k+1 of the total, for example
                    // the third of 40 mailboxes gives iteration 3 of 40.
                    NotifyProgress(2, 2, k+1, input.Length);

                    // Run command for each email address
                    string address = row[0];

                    Log("Getting statistics for address: " + address);

                    CheckCancel();

                    // Start empty, so a mailbox without an Inbox or SentItems row still gets IS,
                    // IC, SS and SC lines with empty values.
                    string inbox_size = "", inbox_count = "";
                    string sent_items_size = "", sent_items_count = "";

                    // The address is escaped before it replaces the '(!)' placeholder, because the
                    // command puts it inside single quotes.
                    var result_json = emc.ExecuteScript(consoleString.Replace("(!)", EscapeSingleQuoted(address)),"");
                    
                    Log("Processing received statistics.. count: " + result_json.Count);

                    foreach (var result in result_json)
                    {
                        string folder_type = result.Members["FolderType"].Value.ToString();
                        string size = result.Members["FolderandSubFolderSize"].Value.ToString();
                        string amount = result.Members["ItemsinFolderandSubfolders"].Value.ToString();
                        Log("FolderType: " + folder_type);
                        // Folder types other than Inbox and SentItems are ignored. If a type
                        // appears more than once, the last row wins.
                        switch (folder_type)
                        {
                            case "Inbox": inbox_size = size; inbox_count = amount; break;
                            case "SentItems": sent_items_size = size; sent_items_count = amount; break;
                        }
                    }

                    file.WriteLine("{0}{1},6 = {2}", "A", k, address);
                    file.WriteLine("{0}{1},6 = {2}", "IS", k, inbox_size);
                    file.WriteLine("{0}{1},6 = {2}", "IC", k, inbox_count);
                    file.WriteLine("{0}{1},6 = {2}", "SS", k, sent_items_size);
                    file.WriteLine("{0}{1},6 = {2}", "SC", k, sent_items_count);
                    k++;
                }
            }
            Log(System.DateTime.Now + ":Done retrieving statistics and saving to file");
        }

        /// <summary>
        /// Budget of 2, for the mailbox query as step 1 and the per-mailbox work as step 2.
        /// </summary>
        private static int StepsOf_OnMailboxSizeAndQuotaReport() { return 2; }

        /// <summary>
        /// Writes per-mailbox total size, effective send quota, whether that quota is the database
        /// default, and folder count. Database quotas are cached per database name for the length
        /// of this call.
        /// </summary>
        private static void OnMailboxSizeAndQuotaReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            /*
             * For mailbox size
             */
            string MailboxSizeCmdTemplate = "Get-MailboxStatistics '(!)'|Select-Object TotalItemSize";
            // Used only for mailboxes that use database quota defaults, and run once per distinct
            // database thanks to the cache below.
            string DatabaseSizeCmdTemplate = "Get-MailboxDatabase -Identity '(!)'|Select-Object ProhibitSendQuota";

            // Counts folder-statistics rows, so C is the number of folders in the mailbox, not the
            // number of items.
            string TotalItemCountCmdTemplate = "(Get-MailboxFolderStatistics '(!)'|Select-Object FolderType).Count";

            /* 
             * EXAMPLES
             * to get all emails with domain example.org
             * -Filter {EmailAddresses -like "*@example.org"  or PrimarySmtpAddress -like "*@example.org"}
             * to get one emails
             * -Filter {EmailAddresses -like "*bob@example.org"  or PrimarySmtpAddress -like "*@example.org"}
             * to get all  emails  containing 'bob'
             * -Filter {EmailAddresses -like "*bob*"   or PrimarySmtpAddress -like "*@example.org"}
             */

            Log(System.DateTime.Now + ":Getting all mailboxes...");
            NotifyProgress(1, 2, 1, 1);
            // The four selected fields fix the column order read below: row[0] is the address,
            // row[1] UseDatabaseQuotaDefaults, row[2] Database and row[3] ProhibitSendQuota.
            string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks,
                "PrimarySmtpAddress,UseDatabaseQuotaDefaults,Database,ProhibitSendQuota",
                "", "", 1000);

            Log(System.DateTime.Now + ":Getting quota information for each address and writing to file");

            // Maps a database name to its ProhibitSendQuota text, so mailboxes sharing a database
            // cost one query between them.
            Dictionary<string, string> databaseQuotaCache = new Dictionary<string, string>();

            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", input.Length);
                Log("Got {0} mailboxes", input.Length);

                int k = 0;
                foreach (var row in input)
                {
                    string address = row[0];
                    string param_default = row[1];
                    string param_db = row[2];
                    string param_quota = row[3];

                    Log("== {0} ===================", k);

                    Log("Address:{0}  IsDefault:{1}  Database:{2}  Quota:{3}", address, param_default, param_db, param_quota);

                    string total_size = "";
                    string real_q = "";
                    string is_default = param_default;
                    int count = 0;

                    Log("Getting count of folders in mailbox");
                    // Each mailbox takes three progress iterations out of input.Length*3. With 4
                    // mailboxes, mailbox k=1 reports iterations 4, 5 and 6 of 12.
                    NotifyProgress(2, 2, k*3+1, input.Length*3);
                    // Any failure in the folder count query or its parsing leaves count at 0,
                    // instead of aborting the report.
                    try
                    {
                        var count_result = emc.ExecuteScript(TotalItemCountCmdTemplate.Replace("(!)", EscapeSingleQuoted(address)), "");
                        count = int.Parse(count_result[0].ToString());
                    }
                    catch { }
                    Log("COUNT=" + count);

                    Log("Getting statistics for address(TotalItemSize): " + address);

                    CheckCancel();

                    NotifyProgress(2, 2, k*3+2, input.Length*3);

                    var result_json = emc.ExecuteScript(MailboxSizeCmdTemplate.Replace("(!)", EscapeSingleQuoted(address)), "");
                    Log("Got mailbox statistics, count: " + result_json.Count);

                    // If several rows come back, the last TotalItemSize wins. With no rows, S is
                    // written empty.
                    foreach (var result in result_json)
                    {
                        total_size = result.Members["TotalItemSize"].Value.ToString();
                    }

                    // Attempt to save hit on db
                    Log("Processing quota, param_default is: " + param_default);
                    NotifyProgress(2, 2, k * 3 + 3, input.Length * 3);
                    // The comparison ignores case, so "True" and "true" both select the database
                    // quota. Every other value, including "", counts as a custom quota.
                    if (param_default.ToLower().Equals("true"))
                    {
                        is_default = "1";
                        Log("Default quota. Taking size for database");
                        // On a miss, TryGetValue sets real_q to null. It stays null, and is cached
                        // and written as an empty value, if the database query returns no rows.
                        var cachedResult = databaseQuotaCache.TryGetValue(param_db, out real_q);
                        Log("Known for {0} database? {1}",param_db, cachedResult);
                        if(!cachedResult)
                        {
                            Log("Not known. Getting database ProhibitSendQuota for " + param_db);
                            var result_json_db = emc.ExecuteScript(DatabaseSizeCmdTemplate.Replace("(!)", EscapeSingleQuoted(param_db)), "");
                            Log("Got answer, count:" + result_json_db.Count);
                            foreach (var result in result_json_db)
                            {
                                real_q = result.Members["ProhibitSendQuota"].Value.ToString();
                            }
                            // Each database name is added only after a miss, so Add never meets a
                            // duplicate key.
                            databaseQuotaCache.Add(param_db, real_q);
                        }
                    }
                    else
                    {
                        Log("Custom quota. Taking from mailbox");
                        real_q = param_quota;
                        is_default = "0";
                    }

                    // Save
                    Log("Address:{0}  Size:{1}  Quota:{2}  Default:{3}", address, total_size, real_q, is_default);

                    file.WriteLine("{0}{1},6 = {2}", "A", k, address);
                    file.WriteLine("{0}{1},6 = {2}", "S", k, total_size);
                    file.WriteLine("{0}{1},6 = {2}", "Q", k, real_q);
                    file.WriteLine("{0}{1},6 = {2}", "D", k, is_default);
                    // C is the folder count from the first query, 0 when that query failed.
                    file.WriteLine("{0}{1},6 = {2}", "C", k, count);
                    k++;
                }
            }
            Log(System.DateTime.Now + ":Done retrieving statistics and saving to file");
        }

        /// <summary>
        /// Budget of 1, because the single query is the only progress step.
        /// </summary>
        private static int StepsOf_OnDisabledMailboxesReport() { return 1; }

        /// <summary>
        /// Lists only the addresses of mailboxes whose IsMailboxEnabled is false, combined with the
        /// task masks.
        /// </summary>
        private static void OnDisabledMailboxesReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            Log(System.DateTime.Now + ":Getting all disabled mailboxes...");
            NotifyProgress(1, 1, 1, 1);

            // The custom filter is ANDed with the mask filter inside DoGetMailboxList.
            string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks,
                "PrimarySmtpAddress",
                "IsMailboxEnabled -eq $False");

            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", input.Length);

                Log("Got {0} mailboxes", input.Length);
                int k = 0;
                foreach (var row in input)
                {
                    string address = row[0];
                    Log("== {0} ===================", k);
                    Log("Address:{0}", address);

                    CheckCancel();

                    file.WriteLine("{0}{1},6 = {2}", "A", k, address);
                    k++;
                }
            }
        
            Log(System.DateTime.Now + ":Done retrieving statistics and saving to file");
        }


        /// <summary>
        /// Budget of 1, for a single combined query.
        /// </summary>
        private static int StepsOf_OnOwaEnabledMailboxesReport() { return 1; }

        /// <summary>
        /// Writes each mailbox address with E set to 1 or 0 for OWA access. The OWAFilter option
        /// chooses enabled only, disabled only, or all.
        /// </summary>
        private static void OnOwaEnabledMailboxesReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            // Reads the task's own option file, not the general options. Values other than exactly
            // "enabled" or "disabled" apply no OWA filter.
            string param_owa = task.inputOptions.QVS("OWAFilter", "");
            string owa_filter = (param_owa.Equals("enabled")) ? "$_.OWAEnabled -eq $True" :
                                (param_owa.Equals("disabled")) ? "$_.OWAEnabled -eq $False" : "";
            // The mailboxes are piped into Get-CASMailbox, so the later Select-Object reads
            // OWAEnabled from CAS mailbox objects. The Where clause is appended only when a filter
            // was chosen.
            string extra = "|Get-CASMailbox" + ((!string.IsNullOrEmpty(owa_filter)) ? "|Where {" + owa_filter + "}" : "");
                                

            Log(System.DateTime.Now + ":Getting mailboxes with OWAEnabled " + param_owa);
            NotifyProgress(1, 1, 1, 1);

            // Issue: For -enabled filter OWAEnabled property of CASMailbox MUST be read with Get-CasMailbox.
            // Proper filtering can not be done with a PowerShell command because Filter string parser does not support filtering by nested objects and advanced functions calling. 
            // Therefore additional filtering pipeline is added.
            string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks,
                "PrimarySmtpAddress,OWAEnabled","",extra);

            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)) )
            {
                file.WriteLine("Count,1 = {0}", input.Length);

                Log("Got {0} mailboxes", input.Length);

                int k = 0;
                foreach (var row in input)
                {
                    string address = row[0];
                    // Lower-cased so that the "true" check below ignores case. An empty value,
                    // when the property is missing, maps to 0.
                    string isOWAEnabled = row[1].ToLower();
                    Log("Address:{0}  OWAEnabled:{1}", address, isOWAEnabled);
                    CheckCancel();

                    file.WriteLine("{0}{1},6 = {2}", "A", k, address);
                    file.WriteLine("{0}{1},6 = {2}", "E", k, (isOWAEnabled.Equals("true")) ? "1" : "0");
                    k++;
                }
            }
            Log(System.DateTime.Now + ":Done retrieving statistics and saving to file");
        }


        /// <summary>
        /// Budget of 2, for the mailbox query and the per-mailbox resolution loop.
        /// </summary>
        private static int StepsOf_OnMailboxForwardingReport() { return 2; }

        /// <summary>
        /// Lists mailboxes that forward mail. F holds the resolved forwarding mailbox, S the
        /// forwarding SMTP address, and D is 1 when mail is also delivered to the mailbox.
        /// </summary>
        private static void OnMailboxForwardingReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            Log(System.DateTime.Now + ":Getting mailboxes forwarding...");
            NotifyProgress(1, 2, 1, 1);
            // The filter keeps a mailbox when either forwarding property is set. Column order is
            // address, ForwardingAddress, ForwardingSmtpAddress, DeliverToMailboxAndForward.
            string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks,
                "PrimarySmtpAddress,ForwardingAddress,ForwardingSmtpAddress,DeliverToMailboxAndForward",
                "(ForwardingAddress -ne $null) -or (ForwardingSmtpAddress -ne $null)");

            using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", input.Length);

                Log("Got {0} mailboxes", input.Length);
                int k = 0;
                foreach (var row in input)
                {
                    NotifyProgress(2, 2, k+1, input.Length);
                    string address = row[0];
                    string fwdAddr = row[1];
                    string fwdSmtp = row[2];
                    bool Deliv = row[3].ToLower().Equals("true");

                    // ForwardingAddress is an object identity, so a Get-Mailbox lookup turns it
                    // into a primary SMTP address. If the lookup returns nothing usable, the raw
                    // identity text is kept.
                    if (!string.IsNullOrEmpty(fwdAddr))
                    {
                        var fwdAddrRes = emc.ExecuteScript("Get-Mailbox -Identity '" +
                            EscapeSingleQuoted(fwdAddr) + "' -ResultSize 1|Select-Object PrimarySmtpAddress", "");
                        foreach (var mbx in fwdAddrRes)
                        {
                            var prm = mbx.Members["PrimarySmtpAddress"];
                            // Both checks are needed because the member can be missing, or present
                            // with a null value.
                            if (prm != null)
                                if (prm.Value != null)
                                    fwdAddr = prm.Value.ToString();
                        }
                    }

                    Log("== {0} ===================", k);
                    Log("Address:{0} Forwarding address:{1} Forwarding SMTP:{2}  Deliver:{3}", address, fwdAddr, fwdSmtp, Deliv);
                    CheckCancel();

                    file.WriteLine("{0}{1},6 = {2}", "A", k, address);
                    file.WriteLine("{0}{1},6 = {2}", "F", k, fwdAddr);
                    file.WriteLine("{0}{1},6 = {2}", "S", k, fwdSmtp);
                    file.WriteLine("{0}{1},6 = {2}", "D", k, (Deliv) ? "1" : "0");
                    k++;
                }
            }
            Log(System.DateTime.Now + ":Done retrieving and saving to file");
        }

        /// <summary>
        /// Turns a list of "display [target]" entries into a comma-separated list of display parts.
        /// It splits on ']', drops blank pieces, keeps the text before '[', removes double quotes
        /// and trims. For example, "\"Ann\" [x]" yields "Ann". Null or empty input returns "".
        /// </summary>
        private static string ExtractAddressesFromList(string list)
        {
            if (string.IsNullOrEmpty(list))
                return "";

            string result = "";
            Log("list: " + list);
            string[] addresses = list.Split(new char[] { ']'});
            foreach(string v in addresses)
            {
                if(!string.IsNullOrEmpty(v.Trim()))
                {
                    Log("addr: " + v);
                    // A separator is added only once result already holds an entry, so there is no
                    // leading ", ".
                    result = result + (!string.IsNullOrEmpty(result) ? ", " : "") + v.Split(new char[] {'['})[0].Replace("\"","").Trim();
                }
            }
            return result;
        }

        /// <summary>
        /// Doubles every single-quote character, both ASCII and the typographic variants that
        /// PowerShell also treats as quote marks inside '...' strings, so the value stays one
        /// literal. For example, O'Neil becomes O''Neil. A null value throws on value.Length.
        /// </summary>
        internal static string EscapeSingleQuoted(string value)
        {
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // The quote is appended once here and once more by the unconditional Append below.
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B')
                    sb.Append(c);
                sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Reads a member as text, returning "" when the member is missing or its value is null, so
        /// callers can sum lengths without null checks.
        /// </summary>
        private static string GetValue(System.Management.Automation.PSObject obj, string memberName)
        {
            var member = obj.Members[memberName];
            if ((member != null) && (member.Value != null))
            {
                return member.Value.ToString();
            }
            return "";
        }

        /// <summary>
        /// Budget of 2 for InvokeCommand mode. ImportSession mode reports only step 1, so its
        /// second step is never shown.
        /// </summary>
        private static int StepsOf_OnMailboxInboxForwardRulesReport() { return 2; }

        /// <summary>
        /// Lists inbox rules that forward, forward as attachment or redirect, one row per rule with
        /// A, N, F, FA and R lines. The query strategy depends on the work mode.
        /// </summary>
        private static void OnMailboxInboxForwardRulesReport(EMCConnector emc, EMCConfig cfg, SectionTask task)
        {
            //
            // Execute report
            //
            Log(System.DateTime.Now + ":Executing OnMailboxInboxForwardRules ...");

            // In InvokeCommand mode, the rules are fetched with one Get-InboxRule call per mailbox
            // and filtered here. The other mode pushes the whole search into a single remote
            // pipeline.
            if (cfg.workMode == WorkModeEnum.InvokeCommand)
            {
                // InvokeCommand mode
                Log("Getting all needed mailboxes with {0} mask..", task.mailboxMasks);
                NotifyProgress(1, 2, 1, 1);
                string[][] input = GetMailboxList(emc, cfg, task.mailboxMasks,
                    "PrimarySmtpAddress");

                Log("Got {0} mailboxes..", input.Length);

                int total_counter = 0;

                // Create a file to read your comma separated data 
                using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
                {
                    // n drives progress per mailbox, while total_counter numbers the written rows
                    // across all mailboxes.
                    int n = 1;
                    foreach (var row in input)
                    {
                        NotifyProgress(2, 2, n, input.Length);
                        n++;
                        CheckCancel();

                        string address = row[0];

                        Log("Processing {0} mailbox, getting inbox rules..", address);
                        var response = emc.ExecuteScript("Get-InboxRule -Mailbox '" + EscapeSingleQuoted(address) + "' -WarningAction SilentlyContinue " +
                            "| Select-Object Name, ForwardTo, ForwardAsAttachmentTo, RedirectTo",
                            "| Select-Object Name, ForwardTo, ForwardAsAttachmentTo, RedirectTo");

                        Log("Got {0} rules, processing..", response.Count);

                        foreach (var res in response)
                        {
                            CheckCancel();
                            string name = GetValue(res, "Name");
                            string fwd_to = GetValue(res, "ForwardTo");
                            string ata_to = GetValue(res, "ForwardAsAttachmentTo");
                            string rdi_to = GetValue(res, "RedirectTo");

                            Log("Processing {0}th rule '{1}'..", total_counter + 1, name);

                            // Only rules with at least one non-empty target are written, so
                            // mailboxes without forwarding rules add no rows.
                            if (fwd_to.Length + ata_to.Length + rdi_to.Length > 0)
                            {
                                Log("Address:{0} Name:{1} ForwardTo:{2} AsAttachTo:{3} RedirectTo:{4}", address, name, fwd_to, ata_to, rdi_to);

                                fwd_to = ExtractAddressesFromList(fwd_to);
                                ata_to = ExtractAddressesFromList(ata_to);
                                rdi_to = ExtractAddressesFromList(rdi_to);

                                file.WriteLine("{0}{1},6 = {2}", "A", total_counter, address);//0
                                file.WriteLine("{0}{1},6 = {2}", "N", total_counter, name);   //1
                                file.WriteLine("{0}{1},6 = {2}", "F", total_counter, fwd_to); //2
                                file.WriteLine("{0}{1},6 = {2}", "FA", total_counter, ata_to);//3
                                file.WriteLine("{0}{1},6 = {2}", "R", total_counter, rdi_to); //4

                                total_counter++;
                            }
                        }
                    }
                    // Count is written after the rows, because the number of matching rules is
                    // known only once every mailbox has been scanned.
                    file.WriteLine("Count,1 = {0}", total_counter);
                }
            }
            else
            {
                // ImportSession mode. Basically simple core version
                string extra = "| Select Identity, PrimarySmtpAddress" +
                               "| Where {Get-InboxRule -Mailbox $_.Identity " +
                               " | Select -First 1}" +
                               "| ForEach {$psa = $_.PrimarySmtpAddress;" +
                               "Get-InboxRule -Mailbox $_.Identity | Where {$_.ForwardTo -or $_.ForwardAsAttachmentTo -or $_.RedirectTo}" +
                               "| Select Name, ForwardTo, ForwardAsAttachmentTo, RedirectTo, @{Name='Address'; Expression={$psa}}}";

                NotifyProgress(1, 1, 1, 1);
                // The field list names rule properties, not mailbox ones, because the extra
                // pipeline has already turned mailboxes into rule objects. row[4] is the Address
                // property added above.
                string[][] data = GetMailboxList(emc, cfg, task.mailboxMasks,
                    "Name,ForwardTo,ForwardAsAttachmentTo,RedirectTo,Address", "", extra);

                // Create a file to read your comma separated data 
                using (var file = new StreamWriter(task.resultFilePath, false, new UTF8Encoding(false)))
                {
                    file.WriteLine("Count,1 = {0}", data.Length);

                    Log("Got {0} mailboxes", data.Length);

                    int n = 0;
                    foreach (var row in data)
                    {
                        string name = row[0];
                        string fwd_to = row[1];
                        string ata_to = row[2];
                        string rdi_to = row[3];
                        string psa = row[4];

                        fwd_to = ExtractAddressesFromList(fwd_to);
                        ata_to = ExtractAddressesFromList(ata_to);
                        rdi_to = ExtractAddressesFromList(rdi_to);

                        Log("== {0} ===================", n);
                        Log("Address:{0} Name:{1} ForwardTo:{2} AsAttachTo:{3} RedirectTo:{4}", psa, name, fwd_to, ata_to, rdi_to);

                        CheckCancel();
                        file.WriteLine("{0}{1},6 = {2}", "A", n, psa);
                        file.WriteLine("{0}{1},6 = {2}", "N", n, name);
                        file.WriteLine("{0}{1},6 = {2}", "F", n, fwd_to);
                        file.WriteLine("{0}{1},6 = {2}", "FA", n, ata_to);
                        file.WriteLine("{0}{1},6 = {2}", "R", n, rdi_to);
                        n++;
                    }
                }
                Log(System.DateTime.Now + ":Done retrieving and saving to file");
            }
        }

        /// <summary>
        /// Report progress, stepX of ofStepsX iteration in iteration of ofIterations
        /// both can be from argument or calculated
        /// </summary>
        /// <param name="stepX"></param>
        /// <param name="ofStepsX"></param>
        /// <param name="iteration"></param>
        /// <param name="ofIterations"></param>
        private static void NotifyProgress(int stepX, int ofStepsX, int iteration, int ofIterations)
        {
            // Positive stepX values are local to the current report and are shifted by _steps,
            // with _totalSteps as the total. The negative values -1 and -2 pass through unchanged
            // to mark opening and closing. For example, with _steps 2 and _totalSteps 5,
            // NotifyProgress(2, 2, 3, 10) names the file "4_5_3_10.progress_P" for prefix P.
            int step = stepX;
            int stepsOf = ofStepsX;
            // Special modes, override 
            if (stepX >= 1)
            {
                step = _steps + stepX;
                stepsOf = _totalSteps;
            }

            try
            {
                // The progress state lives entirely in the file name, and the content is always
                // empty.
                var expectedFileName = string.Format("{0}_{1}_{2}_{3}.progress_{4}",
                    step, stepsOf, iteration, ofIterations, _connectionPrefix);
                var expectedFilePath = _paramReportFolder + expectedFileName;
                // Finds any progress file for this prefix. Renaming it keeps a single progress
                // file per connection, instead of creating a new one for each update.
                var existingFiles = Directory.GetFiles(_paramReportFolder, 
                    "*.progress_" + _connectionPrefix);
                if ((existingFiles != null) && (existingFiles.Length != 0))
                {
                    // Migh be locked. Try renaming
                    for (int i = 0; i < 10; i++)
                    {
                        try
                        {
                            File.Move(existingFiles[0], expectedFilePath);
                            break;
                        }
                        catch
                        {
                            // Может быть, начальный файл только что был открыт
                            System.Threading.Thread.Sleep(50);
                        }
                    }
                }
                else
                {
                    // The first call for a prefix creates the progress file.
                    File.WriteAllText(expectedFilePath, "");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Builds the EWS settings from the general options. Version "2007" selects
        /// Exchange2007_SP1, "2010" selects Exchange2010, and any other value, including none,
        /// selects Exchange2013. The user name and password are stored hex-encoded and decoded by
        /// QVSCrypt.
        /// </summary>
        private static EWSConfig ReadEWSConfig()
        {
            EWSConfig cfg = new EWSConfig();

            var version = _generalOptions.QVS("Version", "");
            cfg.serverVersion = version.Equals("2007") ? Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2007_SP1 :
                               (version.Equals("2010")) ? Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2010 :
                               Microsoft.Exchange.WebServices.Data.ExchangeVersion.Exchange2013;
            cfg.serverComputerName = _generalOptions.QVS(InputOptions.valServerHost, "");
            cfg.userName = _generalOptions.QVSCrypt(InputOptions.valUsername);
            cfg.userPassword = _generalOptions.QVSCrypt(InputOptions.valPassword);

            Log("EWS config: ");
            Log("Server: " + cfg.serverVersion + " " + cfg.serverComputerName);
            Log("User: " + cfg.userName);
            Log("-----");

            return cfg;
        }



        /// <summary>
        /// Unread message count per mailbox, over all mailboxes returned by EMSRetrieveMailboxes.
        /// Counts are gathered in the same order as the names, so index k pairs them when writing.
        /// </summary>
        static void OnEWSUnread(string paramReportPath, EWSConfig cfg)
        {
            List<string> mailboxList = new List<string>();
            // Opens and closes its own EMC connection, separate from the one ProcessOneChapter
            // holds open.
            EMSRetrieveMailboxes(mailboxList);

            var ewsConn = new EWSConnector();

            List<int> countList = new List<int>();

            foreach (var mailbox in mailboxList)
            {
                Log("Processing mailbox " + mailbox);
                countList.Add(ewsConn.GetUnreadCount(mailbox, cfg));
            }

            //
            // Create a file to read your comma separated data 
            using (var file = new StreamWriter(paramReportPath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", mailboxList.Count);
                // Echoes the count to standard output as well as to the result file.
                Console.Out.WriteLine("Count,1 = {0}", mailboxList.Count);

                for (int k = 0; k < mailboxList.Count; k++)
                {
                    file.WriteLine("{0}{1},6 = {2}", "A", k, mailboxList[k]);
                    file.WriteLine("{0}{1},6 = {2}", "C", k, countList[k]);
                }
            }

        }

        /// <summary>
        /// Attachment count and total attachment size per mailbox, collected into lists parallel to
        /// mailboxList and written as A, C and S lines.
        /// </summary>
        static void OnEWSAttachmentStat(string paramReportPath, EWSConfig cfg)
        {
            List<string> mailboxList = new List<string>();
            EMSRetrieveMailboxes(mailboxList);

            var ewsConn = new EWSConnector();

            List<int> countList = new List<int>();
            List<long> totalSizeList = new List<long>();

            foreach (var mailbox in mailboxList)
            {
                Log("Processing mailbox " + mailbox);
                int attachmentCount;
                long attachmentSize;
                ewsConn.GetAttachmentInfo(mailbox, out attachmentCount, out attachmentSize, cfg);
                countList.Add(attachmentCount);
                totalSizeList.Add(attachmentSize);
            }

            //
            // Create a file to read your comma separated data 
            using (var file = new StreamWriter(paramReportPath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", mailboxList.Count);
                Console.Out.WriteLine("Count,1 = {0}", mailboxList.Count);

                for (int k = 0; k < mailboxList.Count; k++)
                {
                    file.WriteLine("{0}{1},6 = {2}", "A", k, mailboxList[k]);
                    file.WriteLine("{0}{1},6 = {2}", "C", k, countList[k]);
                    file.WriteLine("{0}{1},6 = {2}", "S", k, totalSizeList[k]);
                }
            }
        }

        /// <summary>
        /// Attachment statistics grouped by extension for the mailboxes listed in the general
        /// options (Count and ItemN). The same three lists are passed to every call and written by
        /// index, so they must end up the same length.
        /// </summary>
        static void OnEWSAttachmentExtStat(string paramReportPath, EWSConfig cfg)
        {
            List<string> mailboxList = ReadMailboxList();

            List<string> extList = new List<string>();
            List<int> countList = new List<int>();
            List<long> totalSizeList = new List<long>();

            var ewsConn = new EWSConnector();
            foreach (var mailbox in mailboxList)
            {
                Log("Processing mailbox " + mailbox);
                ewsConn.GetAttachmentExtensionStat(mailbox, extList, countList, totalSizeList, cfg);
            }


            //
            // Create a file to read your comma separated data 
            using (var file = new StreamWriter(paramReportPath, false, new UTF8Encoding(false)))
            {
                file.WriteLine("Count,1 = {0}", extList.Count);
                Console.Out.WriteLine("Count,1 = {0}", extList.Count);

                // The extension rows are numbered by list position, regardless of which mailbox
                // each extension came from.
                for (int k = 0; k < extList.Count; k++)
                {
                    var s1 = String.Format("{0}{1},6 = {2}", "E", k, extList[k]);
                    var s2 = String.Format("{0}{1},6 = {2}", "C", k, countList[k]);
                    var s3 = String.Format("{0}{1},6 = {2}", "S", k, totalSizeList[k]);

                    file.WriteLine(s1);
                    file.WriteLine(s2);
                    file.WriteLine(s3);
                    Log(s1);
                    Log(s2);
                    Log(s3);
                }
            }
        }


        /// <summary>
        /// Cancellation is requested by creating a file named "cancel" in the report folder. The
        /// exception unwinds to ProcessOneChapter, which records it like any other failure and
        /// stops the remaining chapters.
        /// </summary>
        static public void CheckCancel()
        {
            if (File.Exists(_paramReportFolder + "cancel"))
            {
                throw new OperationCanceledException();
            }
        }

        /// <summary>
        /// Chooses the string.Format overload by the last non-null argument, so a message with no
        /// arguments is returned as-is and its braces stay literal. A null final argument drops its
        /// slot, and a placeholder left for it makes string.Format throw.
        /// </summary>
        static public string LogToStr(string msg, object o1 = null, object o2 = null, object o3 = null,
            object o4 = null, object o5 = null, object o6 = null)
        {
            string message;
            if (o6 != null)
                message = string.Format(msg, o1, o2, o3, o4, o5, o6);
            else if (o5 != null)
                message = string.Format(msg, o1, o2, o3, o4, o5);
            else if (o4 != null)
                message = string.Format(msg, o1, o2, o3, o4);
            else if (o3 != null)
                message = string.Format(msg, o1, o2, o3);
            else if (o2 != null)
                message = string.Format(msg, o1, o2);
            else if (o1 != null)
                message = string.Format(msg, o1);
            else
                message = msg;
            return message;
        }

        static public void Log(string msg, object o1 = null, object o2 = null, object o3 = null, 
            object o4 = null, object o5 = null, object o6 = null)
        {
            // Writes to both the console and the log file, appending "\n" with no carriage return.
            string message = LogToStr(msg,o1,o2,o3,o4,o5,o6);
            Console.WriteLine(message);
            // AppendAllText opens and closes the file on every call, so the log is complete up to
            // any crash.
            System.IO.File.AppendAllText(_logFilePath, message + '\n');
        }

        /// <summary>
        /// Writes only to the console, without a newline and without the log file.
        /// </summary>
        static public void LogAppend(string msg, object o1 = null, object o2 = null, object o3 = null,
            object o4 = null, object o5 = null, object o6 = null)
        {
            string message = LogToStr(msg, o1, o2, o3, o4, o5, o6);
            Console.Write(message);
        }

        static void Main(string[] args)
        {
            // args[1] is the chapter count, args[2] the connection prefix and args[3] the report
            // folder. Too few arguments throw here, before any log exists.
            int chaptersCount = int.Parse(args[1]);
            _connectionPrefix = args[2];
            
            //Main logic ...
            _logFilePath = 
                System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                    "LordaNix", "MD3Ent", "logs",
                    string.Format("exchconnect{0}-{1}.log", System.DateTime.Now.ToString("ddMMyyyy.HHmmss"),
                                   _connectionPrefix)
                );

            // Creates or empties the log file. File.WriteAllText does not create folders, so the
            // logs folder must already exist.
            System.IO.File.WriteAllText(_logFilePath, "");

            Log("Number of chapters: " + chaptersCount);
            Log("This connection prefix: " + _connectionPrefix);

            // The folder arrives with '|' in place of '\' and is used by concatenation, so it must
            // end with a separator.
            _paramReportFolder = args[3].Replace('|', '\\');

            for (int chapter = 0; chapter < chaptersCount; chapter++)
            {
                Log("Processing chapter: " + chapter);
                // Chapters are named with three digits, so chapter 7 becomes "007". The first
                // failing or cancelled chapter stops the loop.
                if (!ProcessOneChapter(chapter.ToString("D3"), _connectionPrefix))
                    break;
            }
            Console.Out.WriteLine("Exiting");
        }


        /// <summary>
        /// Runs every input file of one chapter over one shared EMC connection. It returns false
        /// after recording any exception into exception_ files, and Main then stops.
        /// </summary>
        static bool ProcessOneChapter(string chapPrefix, string connectionPrefix)
        {
            bool ok_run = true;
            SectionTask currentTask = null;
            _stage = ExecStage.Initing;
            try
            {
                CheckCancel();

                // Resolved against the working directory, not the report folder.
                _isDebug = (System.IO.File.Exists("debug.txt"));
                EMCConnector._isDebug = _isDebug;
                EWSConnector._isDebug = _isDebug;

                //
                // Read report options
                //
                var optionsGlobalFile = _paramReportFolder + "report.options_" + chapPrefix;
                Log("Folder: " + _paramReportFolder);
                Log("Options: " + optionsGlobalFile);
                // Get options sections(input_files) of report
                string[] inputFiles = Directory.GetFiles(_paramReportFolder, "input_" + chapPrefix + "_*_" + connectionPrefix);
                Array.Sort(inputFiles);
                Log("Input files for this chapter: " + inputFiles.Length);
                foreach (var f in inputFiles)
                {
                    Log(f);
                }
                //
                // Read all input sections
                //
                List<SectionTask> tasks = new List<SectionTask>();
                foreach (var invar in inputFiles)
                {
                    var fname = System.IO.Path.GetFileName(invar);
                    Log("Processing input file " + fname);
                    var task = new SectionTask();
                    // The third '_' field of the file name, so "input_007_02_P" gives ith "02" and
                    // the result file "result_007_02".
                    task.ith = fname.Split(new char[] { '_' })[2];
                    task.resultFilePath = _paramReportFolder + "result_" + chapPrefix + "_" + task.ith;
                    task.inputOptions = new Program.InputOptions(_paramReportFolder + fname);
                    task.reportName = task.inputOptions.QVS("ReportName", "");
                    task.mailboxMasks = task.inputOptions.QVS("Masks", "");
                    tasks.Add(task);
                }

                // Общие параметры читаем отдельно, из выглядящего отдельным от задач файла
                _generalOptions = new Program.InputOptions(optionsGlobalFile);

                //
                // Read server config
                //
                EMCConfig emc_cfg = ReadEMCConfig();

                
                var conn = new EMCConnector();

                //
                // Connect, execute, disconnect
                //
                Log("========================================================================");
                Log("[Opening script engine==>]");
                // -1 is not shifted by NotifyProgress, so the progress file shows the opening
                // phase as step -1 of -1.
                NotifyProgress(-1, -1, 1, 1);
                _stage = ExecStage.Connecting;
                conn.OpenScriptEngine(emc_cfg);
                try
                {
                    //
                    // Calculate steps is now performe only on estimats
                    //
                    _stage = ExecStage.Executing;
                    _totalSteps = 0;
                    // Only the emc reports have step budgets. cmd_get_db_list and the ews reports
                    // add nothing and report no stepped progress.
                    foreach(var task in tasks)
                    {
                        switch (task.reportName)
                        {
                            case "emc30": _totalSteps+=StepsOf_OnMailboxstatReport(); break;
                            case "emc31": _totalSteps+=StepsOf_OnMailboxSizeAndQuotaReport(); break;
                            case "emc35": _totalSteps+=StepsOf_OnDisabledMailboxesReport(); break;
                            case "emc36": _totalSteps+=StepsOf_OnOwaEnabledMailboxesReport(); break;
                            case "emc37": _totalSteps+=StepsOf_OnMailboxForwardingReport(); break;
                            case "emc38": _totalSteps+=StepsOf_OnMailboxInboxForwardRulesReport(); break;
                        }
                    }

                    //
                    // Execute all
                    //
                    _steps = 0;
                    // _steps grows only after a report finishes, so each report's local step
                    // numbers land inside its own slice of the total.
                    foreach(var task in tasks)
                    {
                        Log("========================================================================");
                        Log("Executing report: <<<< " + task.reportName + " >>>>");
                        // Recorded so that the exception handler can name the failing input file
                        // and report.
                        currentTask = task;
                        switch (task.reportName)
                        {
                            case "cmd_get_db_list":
                                OnGetDBList(conn, emc_cfg, task);
                                break;
                            case "emc30":
                                OnMailboxstatReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnMailboxstatReport();
                                break;

                            case "emc31":
                                OnMailboxSizeAndQuotaReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnMailboxSizeAndQuotaReport();
                                break;

                            case "emc35":
                                OnDisabledMailboxesReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnDisabledMailboxesReport();
                                break;

                            case "emc36":
                                OnOwaEnabledMailboxesReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnOwaEnabledMailboxesReport();
                                break;

                            case "emc37":
                                OnMailboxForwardingReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnMailboxForwardingReport();
                                break;

                            case "emc38":
                                OnMailboxInboxForwardRulesReport(conn, emc_cfg, task);
                                _steps += StepsOf_OnMailboxInboxForwardRulesReport();
                                break;

                            // The ews reports read their own configuration each time and do not
                            // use conn.
                            case "ews_unread":
                                OnEWSUnread(task.resultFilePath, ReadEWSConfig());
                                break;
                            case "ews_attachment_stat":
                                OnEWSAttachmentStat(task.resultFilePath, ReadEWSConfig());
                                break;
                            case "ews_attachment_ext_stat":
                                OnEWSAttachmentExtStat(task.resultFilePath, ReadEWSConfig());
                                break;
                        }
                    }
                }
                finally
                {
                    Log("========================================================================");
                    Log("[Closing script engine==>]");
                    NotifyProgress(-2, -2, 1, 1);
                    _stage = ExecStage.Closing;
                    conn.CloseScriptEngine();
                }
            }
            catch (Exception ex)
            {
                Log("Exception: " + ex);
                // Empty when the failure happened before any report started, for example while
                // reading options or connecting.
                var where = (currentTask == null) ? "" :
                    "[" + currentTask.ith + " " + currentTask.inputOptions.QVS("ReportName", "") + "]";
                var filepath = _paramReportFolder + "exception_" + connectionPrefix;
                // The short file holds the stage number, a '|', the task tag and the message. The
                // full file holds the stage name and the complete exception text.
                System.IO.File.WriteAllText(filepath, (int)_stage + "|" + where + ex.Message);
                filepath = _paramReportFolder + "exception_full_" + connectionPrefix;
                System.IO.File.WriteAllText(filepath, "Exchange Report: (" + _stage + ")" + where + ex.ToString());
                ok_run = false;
            }
            return ok_run;
        }

        /// <summary>
        /// Maps the general options onto EMCConfig. WorkMode 0 or absent selects ImportSession and
        /// any other number InvokeCommand. Auth 0 to 6 selects an authentication name, and other
        /// numbers leave AuthKind unassigned here.
        /// </summary>
        static private EMCConfig ReadEMCConfig()
        {
            EMCConfig emc_cfg = new EMCConfig();
            emc_cfg.serverComputerName = _generalOptions.QVS("ServerHost", "").ToLower().Trim();
            emc_cfg.credentialsUserName = _generalOptions.QVS("Username", "");
            emc_cfg.credentialsUserPassword = _generalOptions.QVS("Password", "");
            // QVI throws on a non-numeric WorkMode value, and the chapter then fails during
            // Initing.
            if (_generalOptions.QVI(InputOptions.valWorkMode,0) == 0)
                emc_cfg.workMode = WorkModeEnum.ImportSession;
            else
                emc_cfg.workMode = WorkModeEnum.InvokeCommand;

            emc_cfg.Databases = _generalOptions.QVS(InputOptions.valDatabase,"").Trim();
            emc_cfg.Servers = _generalOptions.QVS(InputOptions.valServer, "").Trim();
            switch (_generalOptions.QVI(InputOptions.valAuth, 0))
            {
                case 0: emc_cfg.AuthKind = "Default"; break;
                case 1: emc_cfg.AuthKind = "Basic"; break;
                case 2: emc_cfg.AuthKind = "Negotiate"; break;
                case 3: emc_cfg.AuthKind = "NegotiateWithImplicitCredential"; break;
                case 4: emc_cfg.AuthKind = "Credssp"; break;
                case 5: emc_cfg.AuthKind = "Digest"; break;
                case 6: emc_cfg.AuthKind = "Kerberos"; break;
            }


            var exchangeVersion = _generalOptions.QVS(InputOptions.valVersion, "");
            // Version "365" overrides the work mode, authentication, server and database options
            // read above.
            var isOffice365 = exchangeVersion == "365";
            if (isOffice365)
            {
                emc_cfg.workMode = WorkModeEnum.ImportSession;
                emc_cfg.AuthKind = "Basic";
                emc_cfg.Servers = "";
                emc_cfg.Databases = "";
            }

            Log("EMC config: ");
            Log("Server: " + emc_cfg.serverComputerName);
            Log("Server version : " + exchangeVersion);
            Log("Databases: " + emc_cfg.Databases);
            Log("Servers: " + emc_cfg.Servers);
            Log("Auth: " + emc_cfg.AuthKind);
            Log("-----");
            return emc_cfg;
        }

       
        /// <summary>
        /// Lists the primary SMTP address of every mailbox without a size limit, using its own
        /// connection that is closed before the results are read. In debug mode, local process
        /// names stand in as Address values.
        /// </summary>
        static private void EMSRetrieveMailboxes(List<string> mailboxList)
        {
            string cmd = @"$mailboxes = @(Get-Mailbox -ResultSize Unlimited)
$report = @()
foreach ($mailbox in $mailboxes)
{
    $mbObj = New-Object PSObject
    $mbObj | Add-Member -MemberType NoteProperty -Name ""Address"" -Value $mailbox.PrimarySmtpAddress
    $report += $mbObj
}
$report";
            if (_isDebug)
            {
                cmd = @"$mailboxes = Get-Process
$report = @()
foreach ($mailbox in $mailboxes)
{
    $mbObj = New-Object PSObject
    $mbObj | Add-Member -MemberType NoteProperty -Name ""Address"" -Value $mailbox.Name
    $report += $mbObj
}
$report";
            }

            ICollection<System.Management.Automation.PSObject> result_json = null;

            var conn = new EMCConnector();

            // Re-reads the EMC settings, which logs the configuration block again.
            EMCConfig emc_cfg = ReadEMCConfig();
            conn.OpenScriptEngine(emc_cfg);
            try
            {
                result_json = conn.ExecuteScript(cmd,"");
            }
            finally
            {
                // Closing in finally keeps the engine from staying open when the script throws. A
                // throw still leaves result_json null, but the exception propagates before the
                // loop below.
                conn.CloseScriptEngine();
            }

            foreach (var result in result_json)
            {
                mailboxList.Add(result.Members["Address"].Value.ToString());
            }
        }

        /// <summary>
        /// Reads Count, then Item0 to Item{Count-1}, from the general options. A missing item is
        /// added as "".
        /// </summary>
        static private List<string> ReadMailboxList()
        {
            var count = _generalOptions.QVI(InputOptions.valCount, 0);

            List<string> mailboxList = new List<string>();

            for (int i = 0; i < count; i++)
            {
                var param = _generalOptions.QVSi(InputOptions.valItem, i, "");
                mailboxList.Add(param);
                Log("Input paramater(mailbox): " + param);
            }
            return mailboxList;
        }

        static private void OnDefault()
        {
        }

        /// <summary>
        /// An empty mask or a lone "*" means no filtering at all.
        /// </summary>
        static private bool IsFilter(string mask)
        {
            return (!string.IsNullOrEmpty(mask)) && (!mask.Equals("*"));
        }

        static private string IfNotEmpty(string test, string value, string def = "")
        {
            return (string.IsNullOrEmpty(test)) ? def : value;
        }

        static private bool IsNotEmpty(string test)
        {
            return (!string.IsNullOrEmpty(test));
        }

        static private string IfTrue(bool test, string value, string def = "")
        {
            return (test) ? value : def;
        }

        /// <summary>
        /// Расширенное получение Get-Mailbox
        /// masks разделенное ';'
        ///   [email]@[domain] или [email] или [domain] (первую и вторую часть раздеяет @. Если нет, то первая коамнда)
        ///   
        /// eg. *bob*@example.com*;tom
        /// 
        /// </summary>
        static private string[][] DoGetMailboxList(EMCConnector emc, EMCConfig cfg, string masks, string fields,
            string customFilter, string extra, int limit)
        {
            // Stays empty when nothing below adds a condition, and then no -Filter clause is
            // emitted at all.
            string filter = "";

            // 
            // From masks
            //
            if (IsFilter(masks))
            {
                // Split aliases
                string[] aliases = masks.Split(new char[] { ';' });
                foreach (var alias in aliases)
                {
                    // Parse each individual mask
                    var parts = alias.Split(new char[] {'@'});
                    string name="", domain="";
                    // Only a mask with exactly one '@' is split into name and domain. A mask with
                    // none or several is used whole as the name.
                    if ((parts != null) && (parts.Length == 2) )
                    {
                        name = parts[0];
                        domain = parts[1];
                    }
                    else
                    {
                        name = alias;
                    }
                    // A bare name without wildcards, such as "ef", is widened to "ef@*", so it
                    // matches that local part at any domain.
                    if (IsNotEmpty(name) && !name.Contains("*"))
                        name = name + "@*";

                    // Mask is a filter
                    bool NameIsFilter = IsFilter(name);
                    bool DomainIsFilter = IsFilter(domain);
                    bool InnerAnd = NameIsFilter && DomainIsFilter;
                    // The smtp: prefix makes the name pattern match SMTP entries in
                    // EmailAddresses.
                    string part1 = IfTrue(NameIsFilter,
                        "EmailAddresses -like 'smtp:" + EscapeSingleQuoted(name) + "'", "");
                    string part2 = IfTrue(DomainIsFilter,
                        "EmailAddresses -like '*@" + EscapeSingleQuoted(domain) + "'", "");
                    string part = "(" + part1 + IfTrue(InnerAnd, " -and ") + part2 + ")";

                    filter = filter + IfNotEmpty(filter, " -or ") + part;
                }
            }

            //
            // From custom filter (say, OWA filter in some reports)
            //
            if (IsNotEmpty(customFilter))
            {
                if (IsNotEmpty(filter))
                {
                    // The custom filter is ANDed with the mask conditions, in parentheses so that
                    // their -or does not bind to it.
                    filter = "(" + filter + ") -and (" + customFilter + ")";
                }
                else
                {
                    filter = customFilter;
                }
            }

            //
            // From database filter
            //
            var dbFilter = emc.GetDatabaseFilter();
            if (IsNotEmpty(dbFilter))
            {
                if (IsNotEmpty(filter))
                {
                    filter = dbFilter + " -and (" + filter + ")";
                }
                else
                {
                    filter = dbFilter;
                }
            }

            //
            // From server filter
            //
            var svFilter = emc.GetServerFilter();
            if (IsNotEmpty(svFilter))
            {
                if (IsNotEmpty(filter))
                {
                    filter = svFilter + " -and (" + filter + ")";
                }
                else
                {
                    filter = svFilter;
                }
            }

            //
            // Run
            //
            string cmd = "Get-Mailbox -ResultSize " + limit + 
                                IfNotEmpty(filter, " -Filter {" + filter + "}") + extra +
                        @"|Select-Object " + fields;

            Log("Executing: " + cmd);
            var result = emc.ExecuteScript(cmd,"");

            Log(System.DateTime.Now + ":All mailboxes count " + result.Count);

            // Field names are split on ',' without trimming, so a list with spaces after the
            // commas would look up members such as " Database" and get "".
            string[] fieldNames = fields.Split(new char[] { ',' });
            var fcnt = fieldNames.Length;
            // One row per returned object. The columns follow the order of fields, with "" for a
            // missing member or a null value.
            var aliasList = new string[result.Count][];
            int k = 0;
            foreach (var alias in result)
            {
                aliasList[k] = new string[fcnt];
                for(int i=0; i<fcnt; i++)
                {
                    string val = "";
                    var member = alias.Members[fieldNames[i]];
                    if (member != null)
                    {
                        var v = member.Value;
                        if (v != null)
                        {
                            val = v.ToString();
                        }             
                    }
                    aliasList[k][i] = val;
                }
                k++;
            }

            return aliasList;
        }
        

        static void SaveMailboxListCache()
        {
        }

        /// <summary>
        /// Get the mailbox list matching masks, filter and extra pipeline, with the requested fields
        /// </summary>
        private static string[][] GetMailboxList(EMCConnector emc, EMCConfig cfg, string masks, string fields,
            string filter = "", string extra = "", int limit = 1000)
        {
            // The defaults give no custom filter, no extra pipeline and at most 1000 mailboxes.
            return DoGetMailboxList(emc, cfg, masks, fields, filter, extra, limit);
        }
    
    }
}
