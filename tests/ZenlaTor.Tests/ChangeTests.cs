using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace ZenlaTor.Tests
{
    public class ChangeTests
    {
        /// <summary>
        /// In one run: a cache file left by an earlier run is uploaded at start and deleted; a stream that
        /// is not valid XML leaves an error entry naming GetQuery while the other rows are written; and, before the
        /// 60-second tick, a rewritten configuration.dat is reloaded and a file created in the watched share folder is queued
        /// </summary>
        [Fact]
        public void ResumesLogsErrorsAndFollowsConfigurationAndFolderChanges()
        {
            using (var scan = new ScanEnvironment())
            {
                var leftOver = @"\\" + scan.Server + @"\Finance\old.txt";
                Directory.CreateDirectory(Path.Combine(scan.Run.Folder, "cache"));
                File.WriteAllText(Path.Combine(scan.Run.Folder, "cache", "left.dag"),
                    "<ps><fp>" + leftOver + "</fp><lmdt>NULL</lmdt><lat>2026_12_01_10_00_00_AM</lat><p><n>Passport</n><rl>2</rl><c>1</c></p></ps>" + Environment.NewLine);
                var good = scan.Classify("good.txt", "<ps><p><n>Email</n><rl>1</rl><c>7</c></p></ps>");
                scan.Classify("bad.txt", "<ps><p><n>SSN</n><rl>3</rl>");

                scan.Run.Start();
                scan.WaitForUpload(2);
                Assert.Equal(new[] { new[] { good, "Email", scan.Server }, new[] { leftOver, "Passport", scan.Server } },
                    scan.Query("select FilePath, ClassificationType, FileServer from RiskAnalysis order by FilePath"));
                var log = XDocument.Load(Directory.GetFiles(Path.Combine(scan.Run.ProgramData, "SysazoAuditSuite", "ErrorLog", "ZenlaTor"), "*.log").Single());
                Assert.Contains(log.Root.Elements(), entry => entry.Name.LocalName.StartsWith("Error_") && entry.Element("Location").Value == "GetQuery");

                var newServer = "NEW" + scan.Server;
                scan.WriteConfiguration(newServer);
                Thread.Sleep(2000);
                var created = scan.Classify("created.txt", "<ps><p><n>Phone</n><rl>2</rl><c>3</c></p></ps>");
                ServiceRun.WaitFor(() => scan.Query("select count(*) from RiskAnalysis where FileServer = '" + newServer + "'")[0][0] == "1", 45, "the created file's row");
                Assert.Equal(created, scan.Query("select FilePath from RiskAnalysis where FileServer = '" + newServer + "'")[0][0]);
                Assert.Equal(new[] { new[] { newServer }, new[] { scan.Server } }, scan.Query("select FileServer from ServerDetails order by FileServer"));
            }
        }
    }
}
