/*
 * Administers the photo task list: _all holds one item view model per stored task, and Visible is
 * the part of it that matches the search text and the selected category. Add, delete and restore
 * first go to _services.Tasks, then update _all, and then recompute the category lists, the filter
 * and the summary in that order. Items call back into their owner when toggled or deleted.
 * Failures while adding are shown in Message rather than thrown.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;
using System.ComponentModel;

namespace Fotobox.App.ViewModels;

public partial class TasksAdminViewModel : ViewModelBase
{
    /// <summary>
    /// Pseudo-category placed first in FilterCategories; selecting it turns category filtering off.
    /// </summary>
    public const string AllCategories = "Alle Kategorien";
    private readonly AppServices _services;
    /// <summary>
    /// Full mirror of the task store; Visible is always derived from it.
    /// </summary>
    private readonly List<TaskItemViewModel> _all = new();

    public TasksAdminViewModel(AppServices services)
    {
        _services = services;
        Reload();
    }

    [ObservableProperty]
    public partial IReadOnlyList<TaskItemViewModel> Visible { get; set; } = Array.Empty<TaskItemViewModel>();

    [ObservableProperty]
    public partial IReadOnlyList<string> FilterCategories { get; set; } = Array.Empty<string>();

    [ObservableProperty]
    public partial IReadOnlyList<string> NewCategories { get; set; } = Array.Empty<string>();

    [ObservableProperty]
    public partial string? SearchText { get; set; } = "";

    [ObservableProperty]
    public partial string? SelectedCategory { get; set; } = AllCategories;

    [ObservableProperty]
    public partial string NewText { get; set; } = "";

    [ObservableProperty]
    public partial string? NewCategory { get; set; } = "Eigene Aufgaben";

    [ObservableProperty]
    public partial string Summary { get; set; } = "";
    [ObservableProperty]
    public partial string Message { get; set; }

    public int MaxTextLength => 120;

    [RelayCommand]
    private void Add()
    {
        // Empty or whitespace-only text is refused before it reaches the store.
        if (string.IsNullOrWhiteSpace(NewText))
        {
            Message = "Bitte zuerst einen Text für die Aufgabe eingeben.";
            return;
        }

        try
        {
            PhotoTask added = _services.Tasks.Add(NewText, NewCategory);
            _all.Add(new TaskItemViewModel(this, added));
            NewText = "";
            Message = $"Hinzugefügt: „{added.Text}“";
            // Categories are refreshed before filtering because the new task may bring a new
            // category, and ApplyFilter reads SelectedCategory.
            RefreshCategories();
            ApplyFilter();
        }
        catch (ArgumentException ex)
        {
            // Messages of ArgumentException carry a " (Parameter '…')" suffix when a parameter
            // name is given; only the part before it is shown, so "Text too long (Parameter
            // 'text')" becomes "Text too long".
            Message = ex.Message.Split(" (Parameter")[0];
        }
    }

    internal void Delete(TaskItemViewModel item)
    {
        // The store is changed first; if that throws, _all and the view stay as they were.
        _services.Tasks.Delete(item.Task.Id);
        _all.Remove(item);
        Message = $"Gelöscht: „{item.Text}“";
        RefreshCategories();
        ApplyFilter();
    }

    [RelayCommand]
    private void RestoreDefaults()
    {
        int added = _services.Tasks.ImportDefaults();
        // ImportDefaults returns only a count, so the whole list is reloaded to pick up the new
        // tasks.
        Reload();
        Message = added == 0
            ? "Alle mitgelieferten Aufgaben sind bereits vorhanden."
            : $"{added} mitgelieferte Aufgaben wiederhergestellt.";
    }

    internal void SetActive(TaskItemViewModel item, bool active)
    {
        _services.Tasks.SetActive(item.Task.Id, active);
        // Active does not take part in filtering, so only the summary needs updating.
        UpdateSummary();
    }

    private void Reload()
    {
        _all.Clear();
        _all.AddRange(_services.Tasks.GetAll().Select(t => new TaskItemViewModel(this, t)));
        RefreshCategories();
        ApplyFilter();
    }

    private void RefreshCategories()
    {
        // Example: deleting the last task of a selected category drops that category here, and the
        // selection falls back to AllCategories.
        List<string> categories = _all
            .Select(t => t.Category)
            .Distinct()
            .Order(StringComparer.CurrentCulture)
            .ToList();

        string selected = SelectedCategory ?? AllCategories;
        FilterCategories = new[] { AllCategories }.Concat(categories).ToArray();
        // Assigning a different value fires OnSelectedCategoryChanged, which runs ApplyFilter.
        SelectedCategory = FilterCategories.Contains(selected) ? selected : AllCategories;

        string form = NewCategory ?? "Eigene Aufgaben";
        // "Eigene Aufgaben" is always offered for new tasks: first if no task uses it yet,
        // otherwise in its sorted place.
        NewCategories = categories.Contains("Eigene Aufgaben")
            ? categories
            : new[] { "Eigene Aufgaben" }.Concat(categories).ToArray();
        NewCategory = NewCategories.Contains(form) ? form : "Eigene Aufgaben";
    }

    private void ApplyFilter()
    {
        string search = (SearchText ?? "").Trim();
        string category = SelectedCategory ?? AllCategories;

        // The search is trimmed and case-insensitive under the current culture; an empty search
        // matches every task.
        Visible = _all
            .Where(t => category == AllCategories || t.Category == category)
            .Where(t => search.Length == 0 || t.Text.Contains(search, StringComparison.CurrentCultureIgnoreCase))
            .ToList();

        UpdateSummary();
    }

    private void UpdateSummary()
    {
        int active = _all.Count(t => t.Active);
        // Example: 10 tasks, 4 visible, 6 active gives "4 von 10 Aufgaben angezeigt, 6 aktiv".
        Summary = Visible.Count == _all.Count
            ? $"{_all.Count} Aufgaben, davon {active} aktiv"
            : $"{Visible.Count} von {_all.Count} Aufgaben angezeigt, {active} aktiv";
    }

    /// <summary>
    /// Any change to the search text or category refilters at once.
    /// </summary>
    partial void OnSearchTextChanged(string? value) => ApplyFilter();
    partial void OnSelectedCategoryChanged(string? value) => ApplyFilter();
}

public partial class TaskItemViewModel : ViewModelBase
{
    private readonly TasksAdminViewModel _owner;
    private readonly bool _initialized;

    public TaskItemViewModel(TasksAdminViewModel owner, PhotoTask task)
    {
        _owner = owner;
        Task = task;
        // Active vor _initialized setzen, damit der Änderungshook beim Laden
        // nichts speichert.
        Active = task.Active;
        _initialized = true;
    }

    public PhotoTask Task { get; }
    public string Text => Task.Text;
    public string Category => Task.Category;
    /// <summary>
    /// Joins only the flags that are set, so Custom plus NeedsProp gives "eigene · Requisite" and
    /// no flags give an empty string.
    /// </summary>
    public string Tags => string.Join(" · ", new[]
    {
        Task.Custom ? "eigene" : null,
        Task.Cheeky ? "frech" : null,
        Task.NeedsProp ? "Requisite" : null
    }.Where(t => t is not null));

    [ObservableProperty]
    public partial bool Active { get; set; }

    partial void OnActiveChanged(bool value)
    {
        if (_initialized)
        {
            // The owner saves the new state to the store and updates the summary.
            _owner.SetActive(this, value);
        }
    }

    [RelayCommand]
    private void Delete()
    {
        // The owner removes the task from the store and from its lists.
        _owner.Delete(this);
    }
}
