namespace BRASATEC.Shared.ReportGrid.Abstractions
{
    /// <summary>
    /// A report laid out as rows of cells: Write fills the next cell of the current row and
    /// LineFeed ends rows.
    /// </summary>
    public interface IReportGrid
    {
        void Write(string text);

        void LineFeed(int count = 1);
    }
}
