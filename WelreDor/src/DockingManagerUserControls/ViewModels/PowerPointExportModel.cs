/*
 * Holds one slide-export entry: the source documents, video and plot bytes keyed by string, and
 * phase names, and derives display strings from them. The mode and the tooltip depend on whether
 * exactly one document is held. The collections are plain, so RefreshToolTip must be called after
 * changing them for bound views to update.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using WelreDor.DockingManagerDataModels;

namespace WelreDor.DockingManagerUserControls.ViewModels;
public partial class PowerPointExportModel: ObservableObject
{
    [ObservableProperty]
    public int pageId;

    /// <summary>
    /// Exactly one document gives "Single"; zero or several give "Multi".
    /// </summary>
    public string FilesMode => Docs.Count == 1
        ? "Single" : "Multi";
    public int ModelType { get; set; }
    /// <summary>
    /// Only 2 maps to the two-part name; any other value, including 0, gives "FourPartModel".
    /// </summary>
    public string ModelTypeName => ModelType == 2
        ? "TwoPartModel" : "FourPartModel";

    /// <summary>
    /// For example, 3 videos with ModelType 4 gives "3/4".
    /// </summary>
    public string Componets => $"{Videos.Count}/{ModelType}";

    public string PhaseName { get; set; } = "";
    public List<ExperimentLayoutDocument> Docs { get; set; } = new();
    public Dictionary<string, byte[]> Videos { get; set; } = new();
    public Dictionary<string, byte[]> Plots { get; set; } = new();
    public List<string> Names { get; set; } = new();

    public string ToolTipMessage
    {
        get
        {
            // A single document lists every entry of Names, while several documents show only
            // PhaseName.
            if (Docs.Count == 1)
            {
                return $"Files\t:{string.Join(", ", Docs.Select(it => it.FileName))} \n" +
                    $"Phases\t:{string.Join(", ", Names)}";
            }
            else
            {
                return $"Files\t:{string.Join(",", Docs.Select(it => it.FileName))} \n" +
                    $"Phases\t:{PhaseName}";
            }
        }
    }

    public void RefreshToolTip()
    {
        OnPropertyChanged(nameof(ToolTipMessage));
        OnPropertyChanged(nameof(Componets));
        OnPropertyChanged(nameof(FilesMode));
    }
}
