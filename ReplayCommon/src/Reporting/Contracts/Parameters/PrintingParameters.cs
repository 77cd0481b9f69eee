namespace Replay.Reporting.Contracts.Parameters
{
    /// <summary>
    /// How a report document is laid out: its format, paper, orientation and font family.
    /// </summary>
    public class PrintingParameters
    {
        public ReportFormat ReportFormat { get; set; }

        public PaperKind PaperKind { get; set; }

        public PageOrientation PageOrientation { get; set; }

        public string Font { get; set; }
    }
}
