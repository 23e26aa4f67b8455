/*
 * Runs fix-uploads over four Documents rows. The first run is a report only and must change no
 * file and no row. The second run uses --apply, which moves each private document's file from its
 * creator's user folder into the document folder and sets IsPrivate to 0. A second test expects
 * exit code 1 when DocumentBasePath is absent.
 */
using System.IO;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    [Collection("program")]
    public class FixUploadsTests
    {
        [Fact]
        public void FixUploadsReportsThenMovesMisplacedPrivateFiles()
        {
            using (var box = new Box())
            {
                box.Start();
                string docs = Path.Combine(box.Dir, "docs"), users = Path.Combine(box.Dir, "users");
                box.WebConfig("DocumentBasePath=" + docs, "UserFilesBasePath=" + users);
                // Row 1 is private and its file is in a 2026 subfolder of user 7. Row 2 is
                // private, but docs already holds b2.pdf. Row 3 is private and has no file under
                // users/9. Row 4 is public. The report count of 3 covers rows 1 to 3.
                box.Sql("CREATE TABLE Documents (Id INT PRIMARY KEY, CreatedBy INT, Filename NVARCHAR(260), UserFilename NVARCHAR(260), IsPrivate BIT);" +
                        "INSERT INTO Documents VALUES (1, 7, 'a1.pdf', 'Offer.pdf', 1), (2, 7, 'b2.pdf', NULL, 1), (3, 9, 'c3.pdf', 'Gone.pdf', 1), (4, 7, 'd4.pdf', 'Public.pdf', 0);");
                box.Write("users/7/2026/a1.pdf", "a");
                box.Write("users/7/b2.pdf", "b");
                box.Write("docs/b2.pdf", "already there");
                box.Write("users/7/d4.pdf", "d");

                Assert.Equal(0, box.Run("fix-uploads").Code);
                Assert.Contains("fix-uploads: 3 private document(s) found (report only).", box.Log);
                // The path below the user folder is kept, so users/7/2026/a1.pdf goes to
                // docs/2026/a1.pdf. The file is therefore found below the user folder's top level.
                Assert.Contains("  move  Id 1 'Offer.pdf': " + users + "/7/2026/a1.pdf -> " + docs + "/2026/a1.pdf", box.Log);
                Assert.True(File.Exists(Path.Combine(users, "7", "2026", "a1.pdf")));
                Assert.Equal("1|1\n2|1\n3|1", box.Sql("SELECT Id, IsPrivate FROM Documents WHERE Id < 4"));

                Assert.Equal(0, box.Run("fix-uploads", "--apply").Code);
                Assert.Equal("a", File.ReadAllText(Path.Combine(docs, "2026", "a1.pdf")));
                Assert.False(File.Exists(Path.Combine(users, "7", "2026", "a1.pdf")));
                // An existing destination is not overwritten, and row 2 stays private, as does row
                // 3 with its missing file.
                Assert.Equal("already there", File.ReadAllText(Path.Combine(docs, "b2.pdf")));
                Assert.True(File.Exists(Path.Combine(users, "7", "d4.pdf")));
                Assert.Equal("1|0\n2|1\n3|1\n4|0", box.Sql("SELECT Id, IsPrivate FROM Documents"));
                Assert.Contains("  skip  Id 2: destination already exists (" + docs + "/b2.pdf)", box.Log);
                Assert.Contains("  MISS  Id 3 'Gone.pdf': 'c3.pdf' not found under " + users + "/9", box.Log);
                // The summary matches the rows: Id 1 converted, Id 2 skipped and Id 3 without a
                // file.
                Assert.Contains("fix-uploads: 1 converted, 1 skipped, 1 without a physical file.", box.Log);
            }
        }

        [Fact]
        public void FixUploadsWithoutDocumentBasePathFails()
        {
            using (var box = new Box())
            {
                // UserFilesBasePath is present, so the error can only come from the missing
                // DocumentBasePath.
                box.WebConfig("UserFilesBasePath=" + box.Dir);
                var run = box.Run("fix-uploads", "--apply");
                Assert.Equal(1, run.Code);
                Assert.Contains("Key 'DocumentBasePath' is missing (or still a placeholder)", run.Console);
            }
        }
    }
}
