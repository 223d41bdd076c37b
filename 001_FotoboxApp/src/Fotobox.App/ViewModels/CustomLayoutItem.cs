using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels
{
    /// <summary>Eine eigene Layout-Vorlage in der Layout-Liste: aktivieren,
    /// im Layout-Studio ändern, mit einem Klick ersetzen, löschen.</summary>
    public sealed partial class CustomLayoutItem : ObservableObject, IDisposable
    {
        readonly LayoutsViewModel _owner;
        readonly bool _loaded;
        Bitmap? _preview;

        public CustomLayoutItem(LayoutsViewModel owner, CustomLayout layout, bool enabled, bool available)
        {
            _owner = owner;
            Layout = layout.Copy();
            Available = available;
            Name = layout.Name;
            // Assigned to the field rather than the property, so building the item does not call
            // the owner's OnCustomEnabledChanged.
            _enabled = enabled;
            Strip = layout.UsesStrip;

            // Die Druckformate mit ungefähr derselben Seitenform — die
            // Entscheidung darüber, ob die Vorlage passt, trifft die Analyse.
            FormatChoices = layout.IsClassic
                ? [.. CustomLayoutAnalyzer.MatchingFormats(layout.Width, layout.Height)
                       .Select(f => new Choice<string>(f.Id, CustomLayout.FormatLabel(f, layout.Portrait)))]
                : [];
            // Ein Format, das schon nach nichts mehr aussieht (Altbestand) ist
            // dennoch auswählbar — sonst würde es stillschweigend geändert.
            if (FormatChoices.All(c => c.Value != layout.Format))
                FormatChoices = [new Choice<string>(layout.Format, CustomLayout.FormatLabel(layout.PrintFormat, layout.Portrait)), .. FormatChoices];
            // This cannot fail, because the format is prepended above whenever it was not among
            // the matches.
            SelectedFormat = FormatChoices.First(c => c.Value == layout.Format);
            // Set only after all properties are assigned, so the change handlers below do not
            // report the initial values back to the owner as edits.
            _loaded = true;
        }

        /// <summary>Die Vorlage; wird nach jeder Bearbeitung ersetzt.</summary>
        public CustomLayout Layout { get; private set; }

        public string Id => Layout.Id;
        /// <summary>False, wenn die Freistellung fehlt.</summary>
        public bool Available { get; }
        public bool Missing => !Available;

        [ObservableProperty] string _name;

        bool _enabled;
        /// <summary>Eine Vorlage, der eine Freistellung fehlt, bleibt aus — die
        /// Analyse verweigert sie ohne Optionsauswahl.</summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                // Setting the same value again sends no notifications and does not call the owner.
                if (_enabled == value) return;
                _enabled = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(CanToggle));
                _owner.OnCustomEnabledChanged(this);
            }
        }

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanToggle))]
        [NotifyPropertyChangedFor(nameof(Warning))]
        [NotifyPropertyChangedFor(nameof(HasWarning))]
        bool _fits = true;
        /// <summary>Ohne Platz für Foto und Text lässt sie sich nicht aktivieren.</summary>
        public bool CanToggle => (Fits && Available) || Enabled;

        [ObservableProperty] bool _strip;
        /// <summary>Wo die Freistellung liegt, steht im Design ausser Zweifel.</summary>
        public bool StripPossible => Layout.StripPossible;
        /// <summary>Nur, wo es eine Freistellung gibt und sich ihre Lage nicht
        /// ohne Zweifel ablesen liess, kann die Verwendung umgestellt werden.</summary>
        public bool CanChangeStrip => StripPossible && !Layout.StripRequired;

        /// <summary>Die Druckformate mit ungefähr derselben Seitenform.</summary>
        public IReadOnlyList<Choice<string>> FormatChoices { get; }
        /// <summary>
        /// With only one format there is nothing to choose, so HasFormatChoice is false.
        /// </summary>
        public bool HasFormatChoice => FormatChoices.Count > 1;
        [ObservableProperty] Choice<string> _selectedFormat;

        public string Summary => Layout.Summary;
        public string ReplaceLabel => Layout.HasDesign ? "Ersetzen …" : "Datei hinzufügen …";
        public string? Warning => _owner.CustomWarning(this);
        public bool HasWarning => Warning is not null;

        /// <summary>
        /// A missing cutout yields no image and no rendering. Otherwise the result is cached until
        /// Refresh.
        /// </summary>
        public Bitmap? Preview
            => !Available ? null : _preview ??= new(new MemoryStream(_owner.RenderPreview(Layout.ToTemplate(), 420)));

        /// <summary>Ersetzt die Vorlage (Layout-Studio) und aktualisiert die Anzeige.</summary>
        internal void Update(CustomLayout layout)
        {
            Layout = layout.Copy();
            OnPropertyChanged(nameof(Summary));
            OnPropertyChanged(nameof(ReplaceLabel));
            OnPropertyChanged(nameof(StripPossible));
            OnPropertyChanged(nameof(CanChangeStrip));
            Refresh();
        }

        /// <summary>Vorschau und Warnung neu erzeugen — nach Änderungen am Design.</summary>
        internal void Refresh()
        {
            // The old bitmap is disposed only after the change is raised, so the view lets go of
            // it first. Preview then renders a fresh one on its next read.
            var old = _preview;
            _preview = null;
            OnPropertyChanged(nameof(Preview));
            OnPropertyChanged(nameof(Warning));
            OnPropertyChanged(nameof(HasWarning));
            old?.Dispose();
        }

        [RelayCommand] void Remove() => _owner.RemoveCustomLayout(this);
        [RelayCommand] void Edit() => _owner.EditCustomLayout(this);

        public void Dispose() => _preview?.Dispose();

        partial void OnNameChanged(string value)
        {
            if (_loaded)
                _owner.OnCustomEdited(this, l => l.Name = (value ?? "").Trim());
        }

        partial void OnStripChanged(bool value)
        {
            if (_loaded)
                _owner.OnCustomEdited(this, l => l.Strip = value);
        }

        partial void OnSelectedFormatChanged(Choice<string>? value)
        {
            // The selection can be cleared to null; that is not passed on as a format change.
            if (_loaded && value is not null)
                _owner.OnCustomEdited(this, l => l.Format = value.Value);
        }
    }
}
