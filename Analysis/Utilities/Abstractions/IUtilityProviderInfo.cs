namespace BRASATEC.Analysis.Utilities.Abstractions
{
    public interface IUtilityProviderInfo
    {
        string Name { get; }
        UtilityType UtilityType { get; }
        bool SupportsFitStatistic { get; }
    }

    /// <summary>
    /// A provider that reads a file; FileFilter is the filter for a file dialog.
    /// </summary>
    public interface IUtilityProviderFileInfo : IUtilityProviderInfo
    {
        string FileFilter { get; }
    }
}
