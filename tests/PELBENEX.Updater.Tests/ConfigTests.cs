/*
 * Checks the convert-config verb. It flattens a JSON config into key=value lines, keeps only the
 * keys it knows and converts each file once. It refuses a file that has no connection string, and
 * an unknown verb ends with exit code 1.
 */
using System.IO;
using Xunit;

namespace PELBENEX.Updater.Tests
{
    [Collection("program")]
    public class ConfigTests
    {
        [Fact]
        public void ConvertConfigWritesFlatDataOnce()
        {
            using (var box = new Box())
            {
                // Inside this verbatim string, "D:\\Data\\Documents" is JSON that decodes to
                // D:\Data\Documents, and "\\\\fs01" decodes to \\fs01. The C# literals in the
                // asserts below hold those same single-escaped paths.
                box.Write(@"C:\PELBENEX/PELBENEXWebConfiguration.json", @"{
  ""_readme"": ""how to fill this file"",
  ""ConnectionStrings"": {
    ""pelbenexCS"": {
      ""connectionString"": ""Data Source=127.0.0.1,14330;Initial Catalog=pelbenex;User ID=sa;Password=pw""
    }
  },
  ""AppSettings"": {
    ""DocumentBasePath"": ""D:\\Data\\Documents"",
    ""UserFilesBasePath"": ""\\\\fs01\\share\\users"",
    ""MaxUploadMb"": 20
  },
  ""WebUpdater"": {
    ""site"": ""Default Web Site""
  }
}");
                Assert.Equal(0, box.Run("convert-config").Code);
                string data = File.ReadAllText(box.Config("PELBENEXWebConfiguration.data"));
                Assert.Contains("pelbenexCS=Data Source=127.0.0.1,14330;Initial Catalog=pelbenex;User ID=sa;Password=pw\n", data);
                Assert.Contains("DocumentBasePath=D:\\Data\\Documents\n", data);
                Assert.Contains("UserFilesBasePath=\\\\fs01\\share\\users\n", data);
                // A nested section becomes a dotted prefix: WebUpdater.site comes from the
                // WebUpdater object.
                Assert.Contains("WebUpdater.site=Default Web Site\n", data);
                // MaxUploadMb and _readme are dropped. The log counts 4 keys: pelbenexCS,
                // DocumentBasePath, UserFilesBasePath and WebUpdater.site.
                Assert.DoesNotContain("MaxUploadMb", data);
                Assert.DoesNotContain("_readme", data);
                Assert.Contains("Config migrated: PELBENEXWebConfiguration.json -> PELBENEXWebConfiguration.data (4 keys", box.Log);

                // A line is added by hand, then convert-config runs again. Because the existing
                // .data must come through byte for byte, the JSON is not converted a second time.
                File.AppendAllText(box.Config("PELBENEXWebConfiguration.data"), "EmailIP=kept\n");
                Assert.Equal(0, box.Run("convert-config").Code);
                Assert.Equal(data + "EmailIP=kept\n", File.ReadAllText(box.Config("PELBENEXWebConfiguration.data")));
            }
        }

        [Fact]
        public void ConvertConfigWithoutConnectionStringFails()
        {
            using (var box = new Box())
            {
                box.Write(@"C:\PELBENEX/PDIOCRConfiguration.json", "{\n  \"AppSettings\": {\n    \"OcrLanguage\": \"deu\"\n  }\n}\n");
                var run = box.Run("convert-config");
                Assert.Equal(1, run.Code);
                Assert.Contains("Cannot convert", run.Console);
                // A failed conversion must leave no partial .data file behind.
                Assert.False(File.Exists(box.Config("PDIOCRConfiguration.data")));
            }
        }

        [Fact]
        public void UnknownVerbIsAUsageError()
        {
            using (var box = new Box())
            {
                var run = box.Run("update-everything");
                Assert.Equal(1, run.Code);
                Assert.Contains("FAILED", run.Console);
                Assert.Contains("Unknown argument 'update-everything'", run.Console);
            }
        }
    }
}
