using Telerik.Reporting;
using Telerik.Reporting.Processing;

namespace InovarServices.ReportsHelpers
{
    /// <summary>The formats a report book is exported in.</summary>
    public enum DownloadContentType
    {
        PDF
    }

    public static class ReportsHelper
    {
        /// <summary>Binds the report to its data.</summary>
        public static void SetToReport(this Report report, object dataSource) => report.DataSource = dataSource;

        /// <summary>Renders every report of the book into one document.</summary>
        public static byte[] Export(this ReportBook book, DownloadContentType tipo = DownloadContentType.PDF)
            => new ReportProcessor().RenderReport(tipo.ToString(), book, null).DocumentBytes;
    }
}
