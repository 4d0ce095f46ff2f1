// Stand-in for Telerik Reporting (a renderer, not served): the report base, the report book and
// the processor that renders a book. Rendering writes each report's name and the data it is bound
// to (fields, then one line per row; empty fields left out) as a plain UTF-8 text document,
// whatever format is asked.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Telerik.Reporting
{
    /// <summary>A report: its title and the data it is bound to.</summary>
    public class Report
    {
        public string Name { get; set; }
        public object DataSource { get; set; }
    }

    /// <summary>Reports gathered to be exported as one document.</summary>
    public class ReportBook
    {
        public List<Report> Reports { get; } = new List<Report>();
    }

    namespace Processing
    {
        public class RenderingResult
        {
            public byte[] DocumentBytes { get; set; }
        }

        public class ReportProcessor
        {
            public RenderingResult RenderReport(string format, ReportBook book, System.Collections.Hashtable deviceInfo)
            {
                var sb = new StringBuilder();
                foreach (var report in book.Reports)
                {
                    sb.AppendLine("== " + (report.Name ?? report.GetType().Name));
                    Write(sb, report.DataSource, "");
                }
                return new RenderingResult { DocumentBytes = Encoding.UTF8.GetBytes(sb.ToString()) };
            }

            private static void Write(StringBuilder sb, object data, string indent)
            {
                if (data == null) return;
                if (data is IEnumerable rows && !(data is string))
                {
                    foreach (var row in rows) sb.AppendLine(indent + "- " + Line(row));
                    return;
                }
                foreach (var p in data.GetType().GetProperties().Where(p => p.GetIndexParameters().Length == 0))
                {
                    var value = p.GetValue(data);
                    if (value == null) continue;
                    if (value is IEnumerable list && !(value is string))
                    {
                        sb.AppendLine(indent + p.Name + ":");
                        Write(sb, list, indent + "  ");
                    }
                    else if (!IsPlain(value)) { sb.AppendLine(indent + p.Name + ":"); Write(sb, value, indent + "  "); }
                    else sb.AppendLine(indent + p.Name + ": " + Text(value));
                }
            }

            private static string Line(object row) => IsPlain(row) ? Text(row)
                : string.Join("; ", row.GetType().GetProperties().Where(p => p.GetValue(row) != null).Select(p => p.Name + "=" + Text(p.GetValue(row))));

            private static bool IsPlain(object value) => value is string || value.GetType().IsPrimitive || value is DateTime || value is decimal || value.GetType().Name == "Bitmap";

            private static string Text(object value)
            {
                if (value == null) return "";
                if (value.GetType().Name == "Bitmap") return "[image " + value.GetType().GetProperty("Width").GetValue(value) + "x" + value.GetType().GetProperty("Height").GetValue(value) + "]";
                return Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }
}
