using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace ZenlaTor.Tests
{
    public class ScanTests
    {
        private const string RowsQuery = "select FilePath, ClassificationType, PropertyValue, FileServer, Reserved1 from RiskAnalysis order by FilePath, ClassificationType";

        /// <summary>
        /// The files of this server's share folder, and only those, become one RiskAnalysis row per pattern,
        /// with FileAccessRef and ServerDetails filled and no cache file left; a changed risk level updates its row;
        /// a cache file that the offline database did not take stays for the next start
        /// </summary>
        [Fact]
        public void ScansTheServersSharesAndUploadsOneRowPerPattern()
        {
            using (var scan = new ScanEnvironment())
            {
                var a = scan.Classify("a.txt", "<ps><p><n>SSN</n><rl>3</rl><c>2</c></p><p><n>Credit Card</n><rl>2</rl><c>1</c></p></ps>");
                var b = scan.Classify("sub/b.txt", "<ps><p><n>IBAN</n><rl>1</rl><c>4</c></p></ps>");
                var apostrophe = scan.Classify("o'neil.txt", "<ps><p><n>SSN</n><rl>2</rl><c>1</c></p></ps>");
                scan.Classify("plain.txt", null);
                scan.Classify("../Other/other.txt", "<ps><p><n>SSN</n><rl>3</rl><c>1</c></p></ps>");

                scan.Run.Start();
                scan.WaitForUpload(4);

                var expected = new[] { new[] { a, "Credit Card", "2" }, new[] { a, "SSN", "3" }, new[] { apostrophe, "SSN", "2" }, new[] { b, "IBAN", "1" } }
                    .Select(r => new[] { r[0], r[1], r[2], scan.Server, Md5(r[1] + r[0] + scan.Server) }).ToList();
                Assert.Equal(expected, scan.Query(RowsQuery));
                Assert.Equal("4", scan.Query("select count(*) from FileAccessRef where LastAccessedTime is not null")[0][0]);
                Assert.Equal(new[] { new[] { scan.Server } }, scan.Query("select FileServer from ServerDetails"));
                Assert.Equal(0, scan.Run.Stop());

                scan.Classify("a.txt", "<ps><p><n>SSN</n><rl>4</rl><c>2</c></p><p><n>Credit Card</n><rl>2</rl><c>1</c></p></ps>");
                scan.Run.Start();
                ServiceRun.WaitFor(() => scan.Query(RowsQuery)[1][2] == "4", 60, "the changed risk level");
                expected[1][2] = "4";
                Assert.Equal(expected, scan.Query(RowsQuery));
                Assert.Equal("4", scan.Query("select count(*) from FileAccessRef")[0][0]);

                scan.StopDatabase();
                scan.Classify("c.txt", "<ps><p><n>SSN</n><rl>1</rl><c>1</c></p></ps>");
                ServiceRun.WaitFor(() => scan.Run.Output.Contains("Method: SqlHelper"), 30, "the failed upload");
                Assert.Equal(0, scan.Run.Stop());
                Assert.Single(Directory.GetFiles(scan.Run.Folder, "*.dag", SearchOption.AllDirectories));
            }
        }

        private static string Md5(string input)
        {
            using (var md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(input)).Select(x => x.ToString("x2")));
        }
    }
}
