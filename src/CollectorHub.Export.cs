/*
 * Validates the collected browser snapshots and failure records, then writes the chosen formats
 * and an always-present JSON report into a hidden work folder inside the target folder. Write is
 * the only entry point. It checks arguments, checks CSV shape through ValidateSnapshots, sums
 * record counts, deduplicates IDs, builds the summary and file list, and then calls the writers.
 * The CSV writer and the hand-written JSON serializer both open files through NewWriter, which
 * refuses to overwrite. The work folder is renamed to its final name only after every file is
 * written; any failure removes the files it named and rethrows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CollectorHub
{
    /// <summary>
    /// One successful browser read. Write requires RecordCount to be non-negative. When CSV is
    /// selected, RecordCount must equal the number of CsvRows and each row must be as long as
    /// CsvHeaders.
    /// </summary>
    public sealed class BrowserExportSnapshot
    {
        public string BrowserId;
        public string BrowserName;
        public string CapturedAt;
        public string[] CsvHeaders;
        /// <summary>
        /// A null list is treated as empty by both validation and the CSV writer.
        /// </summary>
        public List<object[]> CsvRows = new List<object[]>();
        public Dictionary<string, object> Payload;
        public int RecordCount;
        /// <summary>
        /// Only entries matching the MsSecUid pattern reach the TXT file and its count; all other
        /// entries are dropped without error.
        /// </summary>
        public List<string> MsSecUids = new List<string>();
    }

    /// <summary>
    /// A browser whose read failed. Its name goes into the summary, and the full record goes into
    /// the JSON data file and the report.
    /// </summary>
    public sealed class ExportFailure
    {
        public string BrowserId;
        public string BrowserName;
        public string Error;
    }

    /// <summary>
    /// The paths in Files point into DirectoryPath, which exists only after the final move
    /// succeeds. The report file is always the last entry.
    /// </summary>
    public sealed class ExportResult
    {
        public string DirectoryPath;
        public List<string> Files = new List<string>();
        public string Summary;
        public bool HasFailures;
        public int RecordCount;
    }

    internal static class ExportFiles
    {
        /// <summary>
        /// Whole-string match for "MS" followed by at least one letter, digit, dot, underscore,
        /// tilde or hyphen. For example "MSab_1" passes, while "MS" alone or "xMSab" does not.
        /// </summary>
        private static readonly Regex MsSecUid = new Regex(@"\AMS[A-Za-z0-9._~-]+\z", RegexOptions.CultureInvariant);
        /// <summary>
        /// Sixteen or more digits and nothing else. The CSV writer uses it to mark long numeric
        /// values as text.
        /// </summary>
        private static readonly Regex LongNumber = new Regex(@"\A[0-9]{16,}\z", RegexOptions.CultureInvariant);

        /// <summary>
        /// All argument and data checks run before anything is created on disk. A null failures
        /// list counts as empty. The result is returned only after the completed folder has been
        /// moved into place.
        /// </summary>
        internal static ExportResult Write(
            string directory,
            IEnumerable<string> formats,
            IList<BrowserExportSnapshot> snapshots,
            IList<ExportFailure> failures)
        {
            if (String.IsNullOrWhiteSpace(directory))
            {
                throw new ArgumentException("请选择采集结果保存文件夹。", "directory");
            }
            if (formats == null)
            {
                throw new ArgumentNullException("formats");
            }
            if (snapshots == null)
            {
                throw new ArgumentNullException("snapshots");
            }

            // The set is case-insensitive and values are trimmed and lowered first, so " CSV " and
            // "csv" select the same format once.
            HashSet<string> selected = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in formats)
            {
                // A null entry becomes an empty string and is then rejected as unsupported.
                string value = (raw ?? "").Trim().ToLowerInvariant();
                if (value != "csv" && value != "json" && value != "txt")
                {
                    throw new ArgumentException("不支持的导出格式：" + value, "formats");
                }
                selected.Add(value);
            }
            if (selected.Count == 0)
            {
                throw new ArgumentException("请至少选择一种导出格式。", "formats");
            }

            failures = failures ?? new List<ExportFailure>();
            // Null elements are rejected here because every later step dereferences them without
            // checking.
            if (snapshots.Any(s => s == null) || failures.Any(f => f == null))
            {
                throw new ArgumentException("导出结果中包含无效窗口记录。");
            }
            // If every browser failed, no folder is created at all. With no snapshots and no
            // failures, the export still goes ahead and writes an empty successful export.
            if (snapshots.Count == 0 && failures.Count != 0)
            {
                throw new InvalidOperationException(
                    "所有浏览器的数据均读取失败，未生成导出结果。失败浏览器：" +
                    FailureNames(failures, failures.Count) +
                    "。请检查这些浏览器后重试。");
            }

            // Relative paths resolve against the process's current directory.
            string root = Path.GetFullPath(directory.Trim());
            if (File.Exists(root))
            {
                throw new ArgumentException("保存位置是文件，请选择文件夹。", "directory");
            }

            // When CSV is not selected, the returned header array is empty and never used.
            string[] headers = ValidateSnapshots(snapshots, selected.Contains("csv"));
            int recordCount = 0;
            foreach (BrowserExportSnapshot snapshot in snapshots)
            {
                // checked makes an overflowing total throw OverflowException instead of wrapping
                // to a negative count.
                recordCount = checked(recordCount + snapshot.RecordCount);
            }
            List<string> uniqueMsSecUids = new List<string>();
            // Ordinal comparison keeps case variants distinct, and first-seen order is kept across
            // snapshots. For example [MSa, MSb] then [MSb, MSc] gives MSa, MSb, MSc.
            HashSet<string> seenMsSecUids = new HashSet<string>(StringComparer.Ordinal);
            foreach (BrowserExportSnapshot snapshot in snapshots)
            {
                foreach (string id in snapshot.MsSecUids ?? new List<string>())
                {
                    if (id != null && MsSecUid.IsMatch(id) && seenMsSecUids.Add(id))
                    {
                        uniqueMsSecUids.Add(id);
                    }
                }
            }
            // One timestamp is shared by the folder name, every file name and each exportedAt
            // field, so they all agree.
            DateTimeOffset now = DateTimeOffset.Now;
            string stamp = now.ToString("yyyy-MM-dd_HH-mm-ss-fff", CultureInfo.InvariantCulture);
            string isoNow = now.ToString("o", CultureInfo.InvariantCulture);
            bool partial = failures.Count > 0;
            // Eight hex characters from a GUID keep two exports in the same millisecond from
            // colliding on the folder name.
            string folderName = "采集结果_" + stamp + "_" + Guid.NewGuid().ToString("N").Substring(0, 8) +
                (partial ? "_部分成功" : "");
            string destination = Path.Combine(root, folderName);
            // The work folder is created inside root so the final Directory.Move stays on one
            // volume, which that call requires.
            string work = Path.Combine(root, ".export-" + Guid.NewGuid().ToString("N"));

            // This list, in write order, feeds the result's Files, the report's files entry and
            // the cleanup in the catch block.
            List<string> names = new List<string>();
            if (selected.Contains("csv")) names.Add("采集数据_" + stamp + ".csv");
            if (selected.Contains("json")) names.Add("采集数据_" + stamp + ".json");
            if (selected.Contains("txt")) names.Add("MS_SEC_UID_" + stamp + ".txt");
            string reportFile = "导出报告_" + stamp + ".json";
            names.Add(reportFile);
            int emptySnapshotCount = snapshots.Count(s => s.RecordCount == 0);
            string summary = (partial ? "部分成功：" : "导出完成：") +
                "已读取 " + snapshots.Count + " 个浏览器，共 " + recordCount + " 条采集记录";
            if (emptySnapshotCount > 0)
            {
                summary += "（" + emptySnapshotCount + " 个浏览器无采集数据）";
            }
            if (selected.Contains("txt"))
            {
                summary += "，TXT 包含 " + uniqueMsSecUids.Count + " 个去重后的 MS 开头 SEC_UID";
            }
            if (partial)
            {
                summary += "；" + failures.Count + " 个浏览器读取失败：" + FailureNames(failures, 8) +
                    "，完整清单及详情见导出报告";
            }
            // Only reachable when there are also no failures, because the all-failed case already
            // threw.
            if (snapshots.Count == 0)
            {
                summary += "（没有可导出的浏览器）";
            }
            summary += "。";
            // Built before any file is written but returned only if every step below succeeds.
            ExportResult result = new ExportResult
            {
                DirectoryPath = destination,
                Files = names.Select(n => Path.Combine(destination, n)).ToList(),
                Summary = summary,
                HasFailures = partial,
                RecordCount = recordCount
            };

            Directory.CreateDirectory(root);
            // A leftover folder or file with this GUID name would otherwise receive files or block
            // cleanup, so the export stops instead.
            if (Directory.Exists(work) || File.Exists(work))
            {
                throw new IOException("导出临时目录已存在，请重新导出。");
            }
            Directory.CreateDirectory(work);
            try
            {
                if (selected.Contains("csv"))
                {
                    WriteCsv(Path.Combine(work, "采集数据_" + stamp + ".csv"), headers, snapshots);
                }
                if (selected.Contains("json"))
                {
                    WriteJsonFile(Path.Combine(work, "采集数据_" + stamp + ".json"), new Dictionary<string, object>
                    {
                        { "exportedAt", isoNow },
                        { "profiles", SnapshotData(snapshots) },
                        { "failures", FailureData(failures) }
                    });
                }
                if (selected.Contains("txt"))
                {
                    using (StreamWriter writer = NewWriter(Path.Combine(work, "MS_SEC_UID_" + stamp + ".txt"), false))
                    {
                        foreach (string id in uniqueMsSecUids)
                        {
                            writer.WriteLine(id);
                        }
                    }
                }
                string reportPath = Path.Combine(work, reportFile);
                Dictionary<string, object> report = new Dictionary<string, object>();
                report.Add("exportedAt", isoNow);
                // Three outcomes: partial whenever any browser failed; otherwise a zero-record
                // success is marked apart from an ordinary success.
                report.Add("status", partial ? "部分成功" : recordCount == 0 ? "成功（0 条数据）" : "成功");
                report.Add("successfulBrowserCount", snapshots.Count);
                report.Add("failedBrowserCount", failures.Count);
                report.Add("emptyBrowserCount", emptySnapshotCount);
                report.Add("originalRecordCount", recordCount);
                report.Add("uniqueMsSecUidCount", uniqueMsSecUids.Count);
                // Formats are listed in a fixed csv, json, txt order regardless of input order.
                report.Add("formats", new[] { "csv", "json", "txt" }.Where(f => selected.Contains(f)));
                report.Add("files", names);
                report.Add("profiles", SnapshotReport(snapshots));
                report.Add("failures", FailureData(failures));
                WriteJsonFile(reportPath, report);
                // Moving last means the timestamped folder appears only when complete. If the
                // destination already exists, Move throws and the catch removes the work folder.
                Directory.Move(work, destination);
                return result;
            }
            catch
            {
                // Only the files this export named are deleted, then the folder is removed
                // non-recursively, so any unexpected content keeps it. Cleanup errors are
                // swallowed so the original exception is what propagates.
                foreach (string name in names)
                {
                    try { File.Delete(Path.Combine(work, name)); } catch { }
                }
                try { Directory.Delete(work, false); } catch { }
                throw;
            }
        }

        /// <summary>
        /// Joins up to maximum labels, using the name, then the ID, then a placeholder. A count
        /// suffix is added when the list is cut short, so 10 failures with maximum 8 show eight
        /// labels followed by the total 10.
        /// </summary>
        private static string FailureNames(IList<ExportFailure> failures, int maximum)
        {
            string names = String.Join("、", failures.Take(maximum).Select(f =>
                !String.IsNullOrWhiteSpace(f.BrowserName) ? f.BrowserName :
                !String.IsNullOrWhiteSpace(f.BrowserId) ? f.BrowserId : "未命名浏览器"));
            return names + (failures.Count > maximum ? "等 " + failures.Count + " 个浏览器" : "");
        }

        /// <summary>
        /// Throws on the first inconsistency. The first snapshot's headers become the reference,
        /// and every later snapshot must match them exactly, ordinally and in order.
        /// </summary>
        private static string[] ValidateSnapshots(IList<BrowserExportSnapshot> snapshots, bool csvSelected)
        {
            string[] headers = null;
            foreach (BrowserExportSnapshot snapshot in snapshots)
            {
                if (snapshot.RecordCount < 0)
                {
                    throw new InvalidDataException("浏览器采集记录数无效：" + snapshot.BrowserName);
                }
                if (csvSelected)
                {
                    // A null row list counts as zero rows, so a snapshot with RecordCount 0 and no
                    // rows passes.
                    if ((snapshot.CsvRows == null ? 0 : snapshot.CsvRows.Count) != snapshot.RecordCount)
                    {
                        throw new InvalidDataException("浏览器 CSV 行数与采集记录数不一致，请重新读取后导出：" + snapshot.BrowserName);
                    }
                    if (snapshot.CsvHeaders == null || snapshot.CsvHeaders.Any(h => h == null))
                    {
                        throw new InvalidDataException("浏览器 CSV 列标题缺失：" + snapshot.BrowserName);
                    }
                    if (headers == null)
                    {
                        headers = snapshot.CsvHeaders;
                    }
                    if (!headers.SequenceEqual(snapshot.CsvHeaders, StringComparer.Ordinal))
                    {
                        throw new InvalidDataException("各浏览器的 CSV 列标题不一致，请统一插件版本后重试。");
                    }
                    foreach (object[] row in snapshot.CsvRows ?? new List<object[]>())
                    {
                        if (row == null || row.Length != headers.Length)
                        {
                            throw new InvalidDataException("浏览器 CSV 数据列数不一致：" + snapshot.BrowserName);
                        }
                    }
                }
            }
            // Returns an empty array when there are no snapshots or CSV is off, so the CSV writer
            // still gets a usable header array.
            return headers ?? new string[0];
        }

        /// <summary>
        /// FileMode.CreateNew throws if the file already exists, so nothing is ever overwritten.
        /// Lines end in CRLF, the buffer is 64 KB, and bom controls the UTF-8 byte order mark.
        /// </summary>
        private static StreamWriter NewWriter(string path, bool bom)
        {
            FileStream stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            return new StreamWriter(stream, new UTF8Encoding(bom), 65536) { NewLine = "\r\n" };
        }

        private static void WriteCsv(string path, string[] headers, IList<BrowserExportSnapshot> snapshots)
        {
            // Only the CSV gets a byte order mark, which lets spreadsheet programs detect UTF-8.
            // JSON and TXT are written without one.
            using (StreamWriter writer = NewWriter(path, true))
            {
                // Every row, header included, is prefixed with the browser name and ID columns, so
                // merged rows keep their source.
                WriteCsvRow(writer, new object[] { "来源浏览器", "浏览器ID" }.Concat(headers.Cast<object>()));
                foreach (BrowserExportSnapshot snapshot in snapshots)
                {
                    foreach (object[] row in snapshot.CsvRows ?? new List<object[]>())
                    {
                        WriteCsvRow(writer, new object[] { snapshot.BrowserName, snapshot.BrowserId }.Concat(row));
                    }
                }
            }
        }

        private static void WriteCsvRow(TextWriter writer, IEnumerable<object> row)
        {
            bool first = true;
            foreach (object value in row)
            {
                if (!first) writer.Write(',');
                first = false;
                // A null becomes an empty field. The invariant culture keeps decimals written with
                // a dot.
                string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
                string scan = text.TrimStart();
                // An apostrophe is prefixed when the trimmed text starts with = + - or @, when the
                // raw text starts with a tab or line break, or when it is a long digit string.
                // This keeps spreadsheets from evaluating or rounding it: "-5" becomes "'-5" and a
                // 17-digit ID gets the same prefix.
                if ((scan.Length > 0 && "=+-@".IndexOf(scan[0]) >= 0) ||
                    (text.Length > 0 && (text[0] == '\t' || text[0] == '\r' || text[0] == '\n')) ||
                    LongNumber.IsMatch(text.Trim()))
                {
                    text = "'" + text;
                }
                // Every field is quoted and inner quotes are doubled, so a"b is written as "a""b"
                // and commas or line breaks stay inside the field.
                writer.Write('"');
                writer.Write(text.Replace("\"", "\"\""));
                writer.Write('"');
            }
            writer.WriteLine();
        }

        private static void WriteJsonFile(string path, object value)
        {
            using (StreamWriter writer = NewWriter(path, false))
            {
                WriteJson(writer, value, 0);
                writer.WriteLine();
            }
        }

        /// <summary>
        /// The order of the type checks matters. String is tested before IEnumerable because
        /// strings are enumerable, and IDictionary before IEnumerable for the same reason. Nesting
        /// beyond 128 levels, non-string keys, NaN or infinity, and any other type all throw
        /// instead of writing partial output.
        /// </summary>
        private static void WriteJson(TextWriter writer, object value, int depth)
        {
            if (depth > 128)
            {
                throw new InvalidDataException("导出数据嵌套层级过深。");
            }
            if (value == null || value == DBNull.Value)
            {
                writer.Write("null");
                return;
            }
            string text = value as string;
            if (text != null)
            {
                WriteJsonString(writer, text);
                return;
            }
            if (value is char)
            {
                WriteJsonString(writer, value.ToString());
                return;
            }
            if (value is bool)
            {
                writer.Write((bool)value ? "true" : "false");
                return;
            }
            IDictionary dictionary = value as IDictionary;
            if (dictionary != null)
            {
                writer.Write('{');
                bool first = true;
                foreach (DictionaryEntry entry in dictionary)
                {
                    if (!(entry.Key is string))
                    {
                        throw new InvalidDataException("JSON 对象包含非文本键。");
                    }
                    if (!first) writer.Write(',');
                    first = false;
                    WriteJsonString(writer, (string)entry.Key);
                    writer.Write(':');
                    WriteJson(writer, entry.Value, depth + 1);
                }
                writer.Write('}');
                return;
            }
            IEnumerable list = value as IEnumerable;
            if (list != null)
            {
                writer.Write('[');
                bool first = true;
                foreach (object item in list)
                {
                    if (!first) writer.Write(',');
                    first = false;
                    WriteJson(writer, item, depth + 1);
                }
                writer.Write(']');
                return;
            }
            if (value is double)
            {
                double number = (double)value;
                if (Double.IsNaN(number) || Double.IsInfinity(number)) throw new InvalidDataException("导出数据包含无效数值。");
                // The "R" format round-trips, so reading the number back yields the same double.
                writer.Write(number.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is float)
            {
                float number = (float)value;
                if (Single.IsNaN(number) || Single.IsInfinity(number)) throw new InvalidDataException("导出数据包含无效数值。");
                writer.Write(number.ToString("R", CultureInfo.InvariantCulture));
                return;
            }
            if (value is byte || value is sbyte || value is short || value is ushort || value is int ||
                value is uint || value is long || value is ulong || value is decimal)
            {
                // Integer types and decimal are written with the invariant culture, with no
                // exponent or group separators.
                writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                return;
            }
            throw new InvalidDataException("导出数据包含不支持的 JSON 类型：" + value.GetType().Name);
        }

        private static void WriteJsonString(TextWriter writer, string value)
        {
            writer.Write('"');
            int copied = 0;
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (c == '"' || c == '\\' || c < 32 || Char.IsSurrogate(c))
                {
                    if (i > copied) writer.Write(value.Substring(copied, i - copied));
                    if (c == '"') writer.Write("\\\"");
                    else if (c == '\\') writer.Write("\\\\");
                    else writer.Write("\\u" + ((int)c).ToString("x4", CultureInfo.InvariantCulture));
                    copied = i + 1;
                }
            }
            if (copied < value.Length) writer.Write(value.Substring(copied));
            writer.Write('"');
        }

        /// <summary>
        /// Lazy iterators run only while the JSON is being written, so the snapshots must not
        /// change between building the dictionary and writing it.
        /// </summary>
        private static IEnumerable<object> SnapshotData(IList<BrowserExportSnapshot> snapshots)
        {
            foreach (BrowserExportSnapshot snapshot in snapshots)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item.Add("browserId", snapshot.BrowserId);
                item.Add("browserName", snapshot.BrowserName);
                item.Add("capturedAt", snapshot.CapturedAt);
                // A null Payload is written as JSON null.
                item.Add("data", snapshot.Payload);
                yield return item;
            }
        }

        private static IEnumerable<object> SnapshotReport(IList<BrowserExportSnapshot> snapshots)
        {
            foreach (BrowserExportSnapshot snapshot in snapshots)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item.Add("browserId", snapshot.BrowserId);
                item.Add("browserName", snapshot.BrowserName);
                item.Add("capturedAt", snapshot.CapturedAt);
                item.Add("recordCount", snapshot.RecordCount);
                // A browser that read successfully but had zero records is labelled as empty
                // rather than successful.
                item.Add("status", snapshot.RecordCount == 0 ? "空窗口" : "成功");
                yield return item;
            }
        }

        /// <summary>
        /// Used by both the data file and the report; each enumeration builds fresh dictionaries.
        /// </summary>
        private static IEnumerable<object> FailureData(IList<ExportFailure> failures)
        {
            foreach (ExportFailure failure in failures)
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item.Add("browserId", failure.BrowserId);
                item.Add("browserName", failure.BrowserName);
                item.Add("error", failure.Error);
                yield return item;
            }
        }
    }
}
