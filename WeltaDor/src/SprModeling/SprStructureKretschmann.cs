/*
 * Holds a layered optical structure made of a prism material, an ordered list of optical films and
 * a modifiable solution material, together with a wavelength. The IList members forward to a
 * private list and keep event subscriptions in step with it. Adding or inserting a film subscribes
 * to its ThicknessChanged, and removing or clearing unsubscribes. A thickness change on any held
 * film then raises OpticalBehaviorChanged with this structure, which is the only place that event
 * is raised.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace WeltaDor.SprModeling;

public class SprStructureKretschmann : IList<OpticalFilm>
{
    public OpticalFilm this[int index] { get => ((IList<OpticalFilm>)SPRFilms)[index]; set { SPRFilms[index].ThicknessChanged -= OpticalFilmThicknessChange; value.ThicknessChanged += OpticalFilmThicknessChange; ((IList<OpticalFilm>)SPRFilms)[index] = value; } }

    public string PrismMaterialName
    {
        get => PrismMaterial.Name;
        set
        {
            // Names that equal the current prism or are not keys of
            // OpticalMaterial.SupportedMaterials are ignored without an error, so PrismMaterial
            // keeps its old value.
            if (value != PrismMaterial.Name && OpticalMaterial.SupportedMaterials.TryGetValue(value, out var material))
            {
                PrismMaterial = material;
            }
        }
    }

    public float DeltaReflectiveUnit
    {
        // The value lives on the current SolutionMaterial instance, so assigning a new
        // SolutionMaterial also changes what this property returns.
        get => SolutionMaterial.Modification;
        set => SolutionMaterial.Modification = value;
    }

    public event Action<SprStructureKretschmann> OpticalBehaviorChanged;

    /// <summary>
    /// Both arguments are ignored; listeners receive the whole structure and must re-read what they
    /// need.
    /// </summary>
    private void OpticalFilmThicknessChange(OpticalFilm film, float thickness)
    {
        OpticalBehaviorChanged?.Invoke(this);
    }

    public OpticalMaterial PrismMaterial { get; set; } = OpticalMaterial.SupportedMaterials["P-SF67"];

    public float WaveLength { get; set; } = 660;

    public OpticalMaterialModified SolutionMaterial { get; set; } = new OpticalMaterialModified(OpticalMaterial.SupportedMaterials["H2O"]);

    private List<OpticalFilm> SPRFilms { get; set; } = new List<OpticalFilm>();

    public void Add(OpticalFilm item)
    {
        // The handler is attached before the film enters the list, so no film is ever in the list
        // without a subscription.
        item.ThicknessChanged += OpticalFilmThicknessChange;
        ((IList<OpticalFilm>)SPRFilms).Add(item);
    }

    public void Clear()
    {
        foreach (var film in SPRFilms)
        {
            // Each film is detached before the list is emptied, so films that were cleared no
            // longer raise events on this structure.
            film.ThicknessChanged -= OpticalFilmThicknessChange;
        }
        ((IList<OpticalFilm>)SPRFilms).Clear();
    }

    public void Insert(int index, OpticalFilm item)
    {
        item.ThicknessChanged += OpticalFilmThicknessChange;
        ((IList<OpticalFilm>)SPRFilms).Insert(index, item);
    }

    public bool Remove(OpticalFilm item)
    {
        // Detaching runs even when the item is not in the list, where it does nothing, and Remove
        // then returns false.
        item.ThicknessChanged -= OpticalFilmThicknessChange;
        return ((IList<OpticalFilm>)SPRFilms).Remove(item);
    }

    public void RemoveAt(int index)
    {
        // The film is read before removal, so an out-of-range index throws here before anything
        // has changed.
        SPRFilms[index].ThicknessChanged -= OpticalFilmThicknessChange;
        ((IList<OpticalFilm>)SPRFilms).RemoveAt(index);
    }

    public int Count => ((ICollection<OpticalFilm>)SPRFilms).Count;

    public bool IsReadOnly => false;

    public bool Contains(OpticalFilm item)
    {
        return ((ICollection<OpticalFilm>)SPRFilms).Contains(item);
    }

    public void CopyTo(OpticalFilm[] array, int arrayIndex)
    {
        ((ICollection<OpticalFilm>)SPRFilms).CopyTo(array, arrayIndex);
    }

    public IEnumerator<OpticalFilm> GetEnumerator()
    {
        return ((IEnumerable<OpticalFilm>)SPRFilms).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return ((IEnumerable)SPRFilms).GetEnumerator();
    }

    public int IndexOf(OpticalFilm item)
    {
        return ((IList<OpticalFilm>)SPRFilms).IndexOf(item);
    }
}
