/*
 * End-to-end tests that drive the built report program through ReportRun and check the result
 * files it writes. Each test chains calls in a fixed order: it creates a fresh temporary folder,
 * writes one options file per chapter and one input file per numbered section, then calls Start,
 * and only after that reads the results. Results come back as name/value dictionaries or as
 * columns, so each test compares fields such as Count, A0 or Q1 against the contents of the shared
 * exchange.json data file. Failure tests instead read the exception file and check that result
 * files are absent.
 */
using System.IO;
using System.Text.Json.Nodes;
using Xunit;

namespace ExchangeReport.Tests
{
    /// <summary>
    /// Each test owns a separate ReportRun folder, so tests share no files except the read-only
    /// data file.
    /// </summary>
    public class ReportTests
    {
        /// <summary>
        /// Database distinguished name reused both as an expected output value and as an option
        /// value in the filter test.
        /// </summary>
        private const string Db2 = "CN=DB2,CN=Databases,CN=Exchange,DC=contoso,DC=com";

        [Fact]
        public void DatabaseListNamesEachDatabaseWithItsServer()
        {
            // General ends with a newline, so tests can append further option lines to it
            // directly, as the WorkMode and Database tests do.
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "cmd_get_db_list").Start(1);

            var result = run.Result("000", 0);
            Assert.Equal("2", result["Count"]);
            // Fields are numbered per row, so D1 and S1 belong to the second of the two rows that
            // Count reports.
            Assert.Equal(new[] { "DB1", Db2, "EXCH2" }, new[] { result["N0"], result["D1"], result["S1"] });
        }

        [Fact]
        public void MailboxStatisticsSizeInboxAndSentItemsAndLeaveAProgressFile()
        {
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc30").Start(1);

            var result = run.Result("000", 0);
            Assert.Equal("4", result["Count"]);
            // Sizes are shown as a rounded unit plus the exact byte count, e.g. 5,120 bytes = 5 ×
            // 1024 = 5 KB.
            Assert.Equal(new[] { "ann@contoso.com", "5 KB (5,120 bytes)", "3", "2 KB (2,048 bytes)", "1" },
                new[] { result["A0"], result["IS0"], result["IC0"], result["SS0"], result["SC0"] });
            // An empty SS2 shows that a missing sent-items size yields a blank value rather than a
            // zero.
            Assert.Equal(new[] { "300 B (300 bytes)", "" }, new[] { result["IS2"], result["SS2"] });
            // The progress file is named by the run prefix and must still exist after the program
            // exits.
            Assert.True(File.Exists(run.Folder + "-2_-2_1_1.progress_" + ReportRun.Prefix));
        }

        [Fact]
        public void SizeAndQuotaTakeTheDatabaseQuotaOnlyForDefaults()
        {
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc31").Start(1);

            var result = run.Result("000", 0);
            // Non-whole sizes keep three decimals: 7,268 / 1024 = 7.0977, shown as 7.098 KB.
            Assert.Equal(new[] { "7.098 KB (7,268 bytes)", "2 GB (2,147,483,648 bytes)", "1", "3" },
                new[] { result["S0"], result["Q0"], result["D0"], result["C0"] });
            // Rows where D is 1 and rows where D is 0 carry different quotas; the test name ties D
            // to use of the database default.
            Assert.Equal(new[] { "1 GB (1,073,741,824 bytes)", "0" }, new[] { result["Q1"], result["D1"] });
            Assert.Equal("5 GB (5,368,709,120 bytes)", result["Q3"]);
        }

        [Fact]
        public void DisabledMailboxesListOnlyTheDisabled()
        {
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc35").Start(1);

            // Column returns an empty list when Count is 0, so this checks both the filter and the
            // row count.
            Assert.Equal(new[] { "dave@contoso.com" }, run.Column("000", 0, "A"));
        }

        [Fact]
        public void OwaReportFollowsTheOwaFilter()
        {
            // Two sections of one chapter use the same report with opposite filters and are
            // written to result_000_0 and result_000_1.
            var run = new ReportRun().Options("000", ReportRun.General)
                .Section("000", 0, "emc36", "OWAFilter,6 = enabled")
                .Section("000", 1, "emc36", "OWAFilter,6 = disabled")
                .Start(1);

            Assert.Equal(new[] { "ann@contoso.com", "carol@contoso.com" }, run.Column("000", 0, "A"));
            Assert.Equal(new[] { "1", "1" }, run.Column("000", 0, "E"));
            Assert.Equal(new[] { "bob@contoso.com", "dave@contoso.com" }, run.Column("000", 1, "A"));
            Assert.Equal(new[] { "0", "0" }, run.Column("000", 1, "E"));
        }

        [Fact]
        public void ForwardingReportResolvesTheForwardingMailbox()
        {
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc37").Start(1);

            var result = run.Result("000", 0);
            Assert.Equal("3", result["Count"]);
            // F and S hold alternative forwarding targets, so only one is filled in each of the
            // first two rows.
            Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com", "", "1" },
                new[] { result["A0"], result["F0"], result["S0"], result["D0"] });
            Assert.Equal(new[] { "", "smtp:bob@fabrikam.com", "0" }, new[] { result["F1"], result["S1"], result["D1"] });
        }

        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void InboxRulesReportListsForwardingRulesInEachWorkMode(string workMode)
        {
            // The theory runs the whole program twice, once per WorkMode value, and expects
            // identical output.
            var run = new ReportRun().Options("000", ReportRun.General + "WorkMode,1 = " + workMode)
                .Section("000", 0, "emc38").Start(1);

            Assert.Equal(new[] { "To Bob", "Copy to Carol", "Away" }, run.Column("000", 0, "N"));
            var result = run.Result("000", 0);
            Assert.Equal(new[] { "ann@contoso.com", "Bob Stone" }, new[] { result["A0"], result["F0"] });
            Assert.Equal(new[] { "Carol White", "Ann Lee, Dave Black" }, new[] { result["FA1"], result["R2"] });
        }

        [Fact]
        public void MasksSelectMailboxesByAddress()
        {
            // Each section tests one mask form: exact address, wildcards, a semicolon-separated
            // list, a bare fragment and a bare domain, with results depending on the addresses in
            // the data file.
            var run = new ReportRun().Options("000", ReportRun.General)
                .Section("000", 0, "emc36", "Masks,6 = ann@contoso.com")
                .Section("000", 1, "emc36", "Masks,6 = *bob*")
                .Section("000", 2, "emc36", "Masks,6 = *@fabrikam.com")
                .Section("000", 3, "emc36", "Masks,6 = ann@fabrikam.com;dave@contoso.com")
                .Section("000", 4, "emc36", "Masks,6 = *")
                .Section("000", 5, "emc36", "Masks,6 = carol@fabrikam.com")
                .Section("000", 6, "emc36", "Masks,6 = bob")
                .Section("000", 7, "emc36", "Masks,6 = @fabrikam.com")
                .Start(1);

            Assert.Equal(new[] { "ann@contoso.com" }, run.Column("000", 0, "A"));
            Assert.Equal(new[] { "bob@contoso.com" }, run.Column("000", 1, "A"));
            Assert.Equal(new[] { "ann@contoso.com" }, run.Column("000", 2, "A"));
            Assert.Equal(new[] { "ann@contoso.com", "dave@contoso.com" }, run.Column("000", 3, "A"));
            Assert.Equal(4, run.Column("000", 4, "A").Count);
            // A mask that matches nothing gives Count 0, not a missing file.
            Assert.Empty(run.Column("000", 5, "A"));
            Assert.Equal(new[] { "bob@contoso.com" }, run.Column("000", 6, "A"));
            Assert.Equal(new[] { "ann@contoso.com" }, run.Column("000", 7, "A"));
        }

        [Fact]
        public void DatabaseAndServerOptionsNarrowTheMailboxes()
        {
            // Each chapter gets its own options file, and Start(2) makes the program process
            // chapters 000 and 001.
            var run = new ReportRun()
                .Options("000", ReportRun.General + "Database,6 = " + Db2).Section("000", 0, "emc36")
                .Options("001", ReportRun.General + "Server,6 = EXCH1").Section("001", 0, "emc36")
                .Start(2);

            Assert.Equal(new[] { "carol@contoso.com", "dave@contoso.com" }, run.Column("000", 0, "A"));
            Assert.Equal(new[] { "ann@contoso.com", "bob@contoso.com" }, run.Column("001", 0, "A"));
        }

        [Fact]
        public void MissingOptionsFailTheChapterAtInitingAndStopTheRun()
        {
            // Chapter 000 has no options file; the run stops there, so chapter 001 is never
            // reported even though its options exist.
            var run = new ReportRun().Section("000", 0, "emc35")
                .Options("001", ReportRun.General).Section("001", 0, "emc35")
                .Start(2);

            // The number before the bar is 0 in the missing-option and cancel tests but 1 when
            // debug mode is off.
            Assert.StartsWith("0|", File.ReadAllText(run.Folder + "exception_" + ReportRun.Prefix));
            Assert.False(File.Exists(run.Folder + "result_001_0"));
        }

        [Fact]
        public void ACancelFileStopsTheRunWithAnExceptionFile()
        {
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc35");
            // The cancel file is written before Start, so it already exists when the program
            // begins.
            File.WriteAllText(run.Folder + "cancel", "");
            run.Start(1);

            Assert.StartsWith("0|", File.ReadAllText(run.Folder + "exception_" + ReportRun.Prefix));
            Assert.False(File.Exists(run.Folder + "result_000_0"));
        }

        [Fact]
        public void WithoutAReachableExchangeServerTheChapterFailsAtConnecting()
        {
            // With debug off no debug.txt is written.
            var run = new ReportRun().Options("000", ReportRun.General).Section("000", 0, "emc35").Start(1, debug: false);

            Assert.StartsWith("1|", File.ReadAllText(run.Folder + "exception_" + ReportRun.Prefix));
            Assert.False(File.Exists(run.Folder + "result_000_0"));
        }

        [Fact]
        public void UnreadAndAttachmentStatisticsReadEachMailboxInbox()
        {
            // In debug mode the program lists the local processes as mailboxes: give one the program's own name
            var data = JsonNode.Parse(File.ReadAllText(ReportRun.DataFile));
            // Editing a copy placed in the report folder, and passing it through dataFile, leaves
            // the shared data file unchanged for other tests.
            data["Mailboxes"][0]["Name"] = "ExchangeReport";
            var run = new ReportRun();
            File.WriteAllText(run.Folder + "exchange.json", data.ToJsonString());
            run.Options("000", ReportRun.General).Section("000", 0, "ews_unread").Section("000", 1, "ews_attachment_stat")
                .Start(1, dataFile: run.Folder + "exchange.json");

            // The row is looked up by name rather than assumed; if it is absent, IndexOf returns
            // -1 and the lookup of key C-1 throws.
            int unread = run.Column("000", 0, "A").IndexOf("ExchangeReport");
            Assert.Equal("2", run.Result("000", 0)["C" + unread]);
            int stat = run.Column("000", 1, "A").IndexOf("ExchangeReport");
            Assert.Equal(new[] { "3", "3328" }, new[] { run.Result("000", 1)["C" + stat], run.Result("000", 1)["S" + stat] });
        }

        [Fact]
        public void AttachmentExtensionStatisticsTotalOverTheListedMailboxes()
        {
            // Count and ItemN lines list the mailboxes to total over, including a bare name and an
            // address that may match nothing.
            var run = new ReportRun()
                .Options("000", ReportRun.General + "Count,1 = 3\nItem0,6 = ann@contoso.com\nItem1,6 = bob\nItem2,6 = nobody@contoso.com")
                .Section("000", 0, "ews_attachment_ext_stat").Start(1);

            // E, C and S are parallel columns giving each extension with its attachment count and
            // total size.
            Assert.Equal(new[] { "pdf", "jpg", "txt" }, run.Column("000", 0, "E"));
            Assert.Equal(new[] { "2", "1", "1" }, run.Column("000", 0, "C"));
            Assert.Equal(new[] { "3072", "1024", "256" }, run.Column("000", 0, "S"));
        }
    }
}
