using System.Collections.Generic;

namespace ProfileUnity.Report
{
    /// <summary>
    /// What a report shows: its name, what it is about, and its sections in the order they are rendered.
    /// </summary>
    internal interface IReportData
    {
        string ReportName { get; }
        string SubjectName { get; }
        List<ReportSection> Data { get; }
        bool Confidential { get; }
    }
}
