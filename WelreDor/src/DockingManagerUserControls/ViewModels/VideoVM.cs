/*
 * Drives a video panel. RefreshVideo sizes the slider from the current data accessor, fills the
 * phase list, takes a baseline frame for the phase, moves the slider to the phase peak and marks
 * the phase range on the slider. Each change to SliderValue or GainValue re-renders DisplayImage
 * through the handler set in the constructor. The render shows either the contrast view of the
 * current frame against the baseline or the raw view. Spots are kept both in a row/column grid,
 * for indexed access and walks over the selection, and in an observable list that is exposed
 * read-only.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WeltaDor;
using WelreDor.DockingManagerDataModels;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace WelreDor.DockingManagerUserControls.ViewModels;
public partial class VideoVM : ObservableObject
{
    private VideoControl? view;
    private List<SampleFlowPhase> flowPhases;
    private OpenCvSharp.Mat imgSubstract;

    private ObservableCollection<SampleSpotDisplayModel> sampleSpotsObservable = new();
    /// <summary>
    /// Indexed [Row, Col]; cells with no spot stay null.
    /// </summary>
    private SampleSpotDisplayModel[,]? sampleSpots;
    /// <summary>
    /// Created once around sampleSpotsObservable, so bindings keep seeing the later Clear and Add
    /// calls.
    /// </summary>
    private ReadOnlyObservableCollection<SampleSpotDisplayModel>? _sampleSpotsObservable;

    [ObservableProperty]
    private ObservableCollection<string> phases;
    [ObservableProperty]
    private string selectedPhase;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(GainValueText))]
    private int gainValue = 3;
    [ObservableProperty]
    private bool originalVideoIsChecked;

    [ObservableProperty]
    private double sliderMaximun;
    [ObservableProperty]
    private int sliderTickFrequency;
    [Obsolete("Call SliderValue Instead")]
    private int sliderValue;
    [ObservableProperty]
    private int sliderSelectionStart;
    [ObservableProperty]
    private int sliderSelectionEnd;
    [ObservableProperty]
    private int videoFPS = 8;
    [ObservableProperty]
    private BitmapSource displayImage = BitmapSource.Create(100, 100, 96, 96, System.Windows.Media.PixelFormats.Bgr24, BitmapPalettes.WebPaletteTransparent, new byte[30000], 300);

    public EventHandler<RefreshPlotEventArgs>? OnlySelectedSpots;

    public IEnumerable<SampleSpotDisplayModel> SampleSpotsSelectedEnumerable
    {
        get
        {
            if (sampleSpots is not null)
                for (var i = sampleSpots.GetLowerBound(0); i <= sampleSpots.GetUpperBound(0); i++)
                    for (var j = sampleSpots.GetLowerBound(1); j <= sampleSpots.GetUpperBound(1); j++)
                    {
                        var spot = sampleSpots[i, j];
                        if (spot is not null && spot.IsSelected)
                            yield return spot;
                    }
        }
    }

    public IEnumerable<SampleSpotDisplayModel> SampleSpotsEnumerable
    {
        get => SampleSpotsObservable;
        set
        {
            // An empty input clears the list and leaves a 0×0 grid instead of null.
            if (value.Count() == 0)
            {
                sampleSpotsObservable.Clear();
                this.sampleSpots = new SampleSpotDisplayModel[0, 0];
                return;
            }
            // The grid is sized from the largest indices, so spots at (0,0) and (2,3) give a 3×4
            // grid. Two spots at one position both enter the list, and the later one wins the grid
            // cell.
            var rows = value.Select(x => x.Row).Max() + 1;
            var cols = value.Select(x => x.Col).Max() + 1;
            var sampleSpots = new SampleSpotDisplayModel[rows, cols];
            sampleSpotsObservable.Clear();
            foreach (var spot in value)
            {
                sampleSpots[spot.Row, spot.Col] = spot;
                sampleSpotsObservable.Add(spot);
            }
            // The grid is built in a local and swapped in only at the end, so readers never see a
            // half-filled grid.
            this.sampleSpots = sampleSpots;
        }
    }

    public SampleSpotDisplayModel? this[int row, int col]
    {
        get => sampleSpots?[row, col];
        // Writes are ignored while no grid exists; indices outside the grid throw.
        set { if (sampleSpots is not null) sampleSpots[row, col] = value!; }
    }

    public ReadOnlyObservableCollection<SampleSpotDisplayModel> SampleSpotsObservable
    {
        get => _sampleSpotsObservable ??= new(sampleSpotsObservable);
    }
    

    public VideoVM()
    {
        this.PropertyChanged += (s, e) =>
        {
            // OriginalVideoIsChecked is not watched here, so the OriginalVideo command has to
            // re-render by hand.
            if (e.PropertyName == nameof(SliderValue) || e.PropertyName == nameof(GainValue))
            {
                IndexCastToVideo();
            }
        };
    }

    [RelayCommand]
    public void CopyImage()
    {
        Clipboard.SetImage(DisplayImage);
    }

    [RelayCommand]
    public void PhaseChanged()
    {
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null) return;
        if (SelectedPhase is null) return;
        // Matches by substring against the "Name Concentration" text built in LoadComboBox; the
        // first match wins.
        var phase = flowPhases
            .Where(it => SelectedPhase.Contains(it.Name) && SelectedPhase.Contains(it.ConcentrationAnyType))
            .FirstOrDefault();
        if (phase is null) return;
        // The baseline is set before SliderValue because setting the slider triggers a render that
        // uses it.
        SetImgSubstract(phase);
        SliderValue = (phase.T0 + phase.TPeak) / SliderTickFrequency * SliderTickFrequency;
        LimitSliderChanged();
    }

    [RelayCommand]
    private void RenameSpots(string renameType = "")
    {
        string? name = null;
        // The match is case-insensitive. Any other value, including the empty default, replaces
        // each selected name with the same text.
        switch (renameType.ToLower())
        {
            case "prefix":
                name = TextDialog.Ask("Add Prefix To Selected Spot Names:");
                // A null reply leaves every name unchanged.
                if (name != null)
                    foreach (var spot in SampleSpotsSelectedEnumerable)
                        spot.Name = name + spot.Name;
                break;
            case "postfix":
                name = TextDialog.Ask("Add Postfix To Selected Spot Names:");
                if (name != null)
                    foreach (var spot in SampleSpotsSelectedEnumerable)
                        spot.Name += name;
                break;
            default:
                name = TextDialog.Ask("Rename Spot Names:");
                if (name != null)
                    foreach (var spot in SampleSpotsSelectedEnumerable)
                        spot.Name = name;
                break;
        }
    }

    [RelayCommand]
    void OriginalVideo()
    {
        IndexCastToVideo();
    }
    [RelayCommand]
    void OnlyShowSelectedSpots()
    {
        OnlySelectedSpots?.Invoke(this, new RefreshPlotEventArgs(SampleSpotsSelectedEnumerable));
    }

    private void IndexCastToVideo()
    {
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null || imgSubstract is null) return;
        try
        {
            // The frame index is SliderValue / SliderTickFrequency, so with a tick of 120 a slider
            // value of 250 shows frame 2.
            using var img = accessor.LowQualityVideo[SliderValue / SliderTickFrequency];
            // The gain factor is 2^(GainValue-1), so the default 3 amplifies by 4.
            var mat = ContrastiveView.Compute(img, imgSubstract, (int)Math.Pow(2, GainValue - 1));

            if (OriginalVideoIsChecked)
            {
                var referenceImage = accessor?.LowQualityReferenceImage;
                // The raw view scales the frame back and adds the reference image, so a pixel of
                // 200 becomes 18 plus the reference pixel.
                OpenCvSharp.Mat unSubtractedImg = (img - OpenCvSharp.Scalar.All(128.0)) / 4 + referenceImage;
                DisplayImage = BitmapSource.Create(unSubtractedImg.Width, unSubtractedImg.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Gray8, BitmapPalettes.Gray256, unSubtractedImg.Data,
                    unSubtractedImg.Width * unSubtractedImg.Height, unSubtractedImg.Width);
            }
            else
            {
                DisplayImage = BitmapSource.Create(mat.Width, mat.Height, 96, 96,
                    System.Windows.Media.PixelFormats.Bgr24, null, mat.Data,
                    mat.Width * mat.Height * 3, mat.Width * 3);
            }
        }
        catch
        { }
    }

    public void RefreshVideo(SampleFlowPhase phase, ICollection<SampleFlowPhase> phases)
    {
        // The slider must be loaded first, because the later steps divide by SliderTickFrequency.
        LoadSlider();
        LoadComboBox(phase, phases);
        SetImgSubstract(phase);
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null) return;
        // With no phase, the slider starts at 0 and the baseline is frame 0.
        SliderValue = phase is null ? 0 : (phase.T0 + phase.TPeak) / SliderTickFrequency * SliderTickFrequency;
        LimitSliderChanged();
    }

    private void LoadSlider()
    {
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null) return;
        // At 8 FPS each frame spans 120 slider units; 100 frames then give a maximum of 12000.
        SliderTickFrequency = accessor.FPS * 15;
        SliderMaximun = accessor.LowQualityVideo.FrameCount * SliderTickFrequency;
    }

    private void SetImgSubstract(SampleFlowPhase phase)
    {
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null) return;
        if (phase is null)
        {
            imgSubstract = accessor.LowQualityVideo[0];
            return;
        }
        // The baseline is the frame at T0+TStart, using integer division.
        imgSubstract = accessor.LowQualityVideo[(phase.T0 + phase.TStart) / SliderTickFrequency];
    }

    private void LoadComboBox(SampleFlowPhase? phase, ICollection<SampleFlowPhase> phases)
    {
        flowPhases = phases.ToList();
        Phases = new(phases.Select(it => it.Name + " " + it.ConcentrationAnyType));
        if (phase is not null)
            SelectedPhase = phase.Name + " " + phase.ConcentrationAnyType;

    }

    private void LimitSliderChanged()
    {
        var accessor = LocalCache.CurrentDataAccessor;
        if (accessor?.LowQualityVideo is null) return;
        if (SelectedPhase is null) return;
        var phase = flowPhases
            .Where(it => SelectedPhase.Contains(it.Name) && SelectedPhase.Contains(it.ConcentrationAnyType))
            .FirstOrDefault();
        if (phase is null) return;
        // The marked range runs from T0 to T0+TReBase, scaled the same way as the slider position.
        SliderSelectionStart = phase.T0 / SliderTickFrequency * SliderTickFrequency;
        SliderSelectionEnd = (phase.T0 + phase.TReBase) / SliderTickFrequency * SliderTickFrequency;
    }

    public int SliderValue
    {
        get => sliderValue;
        // Change notices are raised for the tooltip as well, since it derives from this value.
        set
        {
            OnPropertyChanging(nameof(SliderTimeToolTip));
            OnPropertyChanging(nameof(SliderValue));
            sliderValue = value;
            OnPropertyChanged(nameof(SliderValue));
            OnPropertyChanged(nameof(SliderTimeToolTip));
        }
    }
    /// <summary>
    /// Each frame counts as 15 seconds: a value of 240 with a tick of 120 is frame 2, shown as
    /// 00:00:30.
    /// </summary>
    private string SliderTimeToolTip => new TimeSpan(0, 0, SliderValue / SliderTickFrequency * 15).ToString(@"hh\:mm\:ss");
    /// <summary>
    /// The default gain of 3 shows "×4".
    /// </summary>
    public string GainValueText => $"×{Math.Pow(2, GainValue - 1)}";
}
