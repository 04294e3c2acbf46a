/*
 * Calls ExportFiles.Write directly with hand-built snapshots to check the files of each format,
 * CSV quoting and guarding, the summary and folder name when some browsers failed, and the
 * refusals, which leave the root folder uncreated. Each test writes under its own temporary root,
 * deleted in Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace CollectorHub.Tests {
  public class ExportFilesTests : IDisposable {
    readonly string root = Path.Combine(Path.GetTempPath(), "hub-export-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { if (Directory.Exists(root)) Directory.Delete(root, true); }

    /// <summary>
    /// The record count is the row count, each row's first cell becomes its MS id, and the payload
    /// holds only the name.
    /// </summary>
    static BrowserExportSnapshot Snapshot(string name, string[] headers, params object[][] rows) {
      return new BrowserExportSnapshot { BrowserId = "id-" + name, BrowserName = name, CsvHeaders = headers, CsvRows = rows.ToList(), RecordCount = rows.Length,
        MsSecUids = rows.Select(r => Convert.ToString(r[0])).ToList(), Payload = new Dictionary<string, object> { { "id", name } } };
    }

    [Fact]
    public void WritesEveryFormatWithCsvGuardsAndDistinctMsIds() {
      var headers = new[] { "SEC_UID", "昵称" };
      var first = Snapshot("甲", headers, new object[] { "MSa", "=1+1" }, new object[] { "MSb", "引号\"与逗号,换行\n" }, new object[] { "12345678901234567", "-5" });
      var second = Snapshot("乙", headers, new object[] { "MSb", "@x" }, new object[] { "MS", " 普通" });
      // The duplicate and padded formats collapse to three; the four files are the CSV, the JSON,
      // the TXT and, last, a JSON file that carries the export status.
      var result = ExportFiles.Write(root, new[] { " CSV ", "json", "txt", "csv" }, new[] { first, second }, null);

      Assert.False(result.HasFailures);
      // Three rows plus two.
      Assert.Equal(5, result.RecordCount);
      Assert.Equal(4, result.Files.Count);
      Assert.EndsWith(".json", result.Files.Last());
      Assert.DoesNotContain("部分成功", result.DirectoryPath);
      var bytes = File.ReadAllBytes(result.Files[0]);
      // The CSV starts with a UTF-8 byte order mark.
      Assert.Equal(new byte[] { 239, 187, 191 }, bytes.Take(3));
      var csv = Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3);
      // The source browser name and id are prepended, every field is quoted, lines end in CRLF and
      // a leading = gets an apostrophe.
      Assert.StartsWith("\"来源浏览器\",\"浏览器ID\",\"SEC_UID\",\"昵称\"\r\n\"甲\",\"id-甲\",\"MSa\",\"'=1+1\"\r\n", csv);
      Assert.Contains("\"引号\"\"与逗号,换行\n\"", csv);
      // A long digit string, a leading minus and a leading @ get the apostrophe too; a leading
      // space does not.
      Assert.Contains("\"'12345678901234567\",\"'-5\"", csv);
      Assert.Contains("\"'@x\"", csv);
      Assert.Contains("\" 普通\"", csv);
      // The TXT lists MS ids one per line: the repeated MSb appears once, while the numeric id and
      // the bare MS are left out.
      Assert.Equal(new[] { "MSa", "MSb" }, File.ReadAllLines(result.Files[2]));
      Assert.Contains("\"profiles\":[{\"browserId\":\"id-甲\"", File.ReadAllText(result.Files[1]));
      Assert.Contains("TXT 包含 2 个", result.Summary);
      // No folder matching .export-* is left in the root.
      Assert.Empty(Directory.GetDirectories(root, ".export-*"));
    }

    [Fact]
    public void PartialExportNamesTheFailedBrowser() {
      var failure = new ExportFailure { BrowserId = "x", BrowserName = "丙", Error = "读取超时" };
      var result = ExportFiles.Write(root, new[] { "txt" }, new[] { Snapshot("甲", new[] { "SEC_UID" }) }, new[] { failure });

      Assert.True(result.HasFailures);
      // Any failure adds a suffix to the folder name and marks the status file.
      Assert.EndsWith("_部分成功", result.DirectoryPath);
      Assert.Contains("1 个浏览器读取失败：丙", result.Summary);
      // The snapshot without rows counts as a browser with no data.
      Assert.Contains("1 个浏览器无采集数据", result.Summary);
      Assert.Contains("\"status\":\"部分成功\"", File.ReadAllText(result.Files.Last()));
    }

    [Fact]
    public void AllFailedWritesNothing() {
      var failure = new ExportFailure { BrowserId = "x", Error = "e" };
      var error = Assert.Throws<InvalidOperationException>(() => ExportFiles.Write(root, new[] { "csv" }, new BrowserExportSnapshot[0], new[] { failure }));
      // With every browser failed nothing is written, and the failure is named by its id because
      // it has no name.
      Assert.Contains("失败浏览器：x", error.Message);
      Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void RefusesMismatchedHeadersOrRowCountsBeforeWriting() {
      var one = Snapshot("甲", new[] { "SEC_UID", "昵称" }, new object[] { "MSa", "a" });
      var otherHeaders = Snapshot("乙", new[] { "SEC_UID", "名称" }, new object[] { "MSb", "b" });
      var shortCount = Snapshot("丙", new[] { "SEC_UID", "昵称" }, new object[] { "MSc", "c" });
      shortCount.RecordCount = 2;
      var shortRow = Snapshot("丁", new[] { "SEC_UID", "昵称" }, new object[] { "MSd" });

      // Differing headers, a record count other than the row count, and a row shorter than the
      // headers are each refused with InvalidDataException before anything is written.
      Assert.Contains("列标题不一致", Assert.Throws<InvalidDataException>(() => ExportFiles.Write(root, new[] { "csv" }, new[] { one, otherHeaders }, null)).Message);
      Assert.Contains("行数", Assert.Throws<InvalidDataException>(() => ExportFiles.Write(root, new[] { "csv" }, new[] { shortCount }, null)).Message);
      Assert.Contains("列数", Assert.Throws<InvalidDataException>(() => ExportFiles.Write(root, new[] { "csv" }, new[] { shortRow }, null)).Message);
      Assert.Throws<ArgumentException>(() => ExportFiles.Write(root, new[] { "xml" }, new[] { one }, null));
      Assert.False(Directory.Exists(root));
      // Without CSV the headers are not compared.
      Assert.Equal(2, ExportFiles.Write(root, new[] { "txt" }, new[] { one, otherHeaders }, null).RecordCount);
    }
  }
}
