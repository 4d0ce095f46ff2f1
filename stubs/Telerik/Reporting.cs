// Stand-in for Telerik Reporting (a renderer, not served): the report base and the report book
// that the services fill; the export lives with the book.
using System.Collections.Generic;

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
}
