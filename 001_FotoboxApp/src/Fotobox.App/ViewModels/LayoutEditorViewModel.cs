using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Fotobox.App.Printing;
using Fotobox.Core;
using Fotobox.Core.Layouts;

namespace Fotobox.App.ViewModels
{
    /// <summary>
    /// Der Layouteditor: darauf ziehst du die Fotofelder und die Grafiken
    /// mit der Maus dorthin, wo sie stehen sollen.
    ///
    /// Hier wird nur Koordinatenarbeit gemacht (Treffer finden, einrasten,
    /// Maße begrenzen); das Bild entsteht wie immer im LayoutRenderer, mit
    /// echten Fotos.
    /// </summary>
    public sealed partial class LayoutEditorViewModel : ViewModelBase
    {
        public const int BoardSide = 1000;
        public const double BoardPadding = 26;

        /// <summary>
        /// Kleinste Außenkante, die ein Fotofeld haben darf (relativ).
        /// </summary>
        private const double MinFieldSize = 0.04;
        private const double MinGraphicWidth = 0.03;

        /// <summary>
        /// Größter Abbildungsfaktor des Entwurfs.
        /// </summary>
        private const double MaxDesignScale = 4d;

        /// <summary>
        /// Rastbreite beim Einrasten (Vorschau-Pixel).
        /// </summary>
        private const double SnapDistance = 9;

        private readonly AppServices _services;
        private readonly CustomLayout _start;
        private readonly IReadOnlyList<string> _photos;
        private readonly Action<CustomLayout> _save;
        private readonly Action _cancel;
        private readonly DispatcherTimer _renderTimer;
        private readonly bool _loaded;

        /// <summary>
        /// Versatz zwischen linkem und rechtem Streifen in Blattanteilen.
        /// </summary>
        private double _stripOffset;

        // Wird gesetzt, während der Editor den Streifenmodus selbst umschaltet
        // (beim Wechsel des Blatts oder der Aufteilung): der Wechsel baut die
        // Felder dann nicht noch einmal um.
        private bool _changingSheet;

        /// <summary>
        /// Was gerade gezogen wird und seine Lage beim Anfassen: Verschieben
        /// und Einrasten gehen immer von der Ausgangslage aus.
        /// </summary>
        private (LayoutElement Element, LayoutHandle Handle, RelRect Start)? _drag;

        private Bitmap? _preview;
        private Choice<string>? _selectedFormat;
        private Choice<bool>? _selectedOrientation;
        private (string, bool) _sheet;

        public System.Collections.Generic.List<string> CreatedFiles { get; } = [];

        public IReadOnlyList<Choice<bool>> Orientations { get; } = [
            new(false, "Quer"), new(true, "Hoch")];

        public ObservableCollection<LayoutElement> Elements { get; } = [];

        [ObservableProperty] private string? _name;

        [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection), nameof(SelectionTitle),
            nameof(SelectionSize), nameof(SelectionHasLayer), nameof(SelectionIsGraphic), nameof(SelectionIsDesign),
            nameof(CanRemoveSelection),
            nameof(SelectedBelowPhotos), nameof(SelectedScale), nameof(MinScale), nameof(MaxScale), nameof(ScaleLabel))]
        [NotifyCanExecuteChangedFor(nameof(RemoveSelectedCommand), nameof(BringForwardCommand), nameof(SendBackwardCommand))]
        private LayoutElement? _selected;
        [ObservableProperty] private bool _snapEnabled = true;
        [ObservableProperty] private double? _guideX;
        [ObservableProperty] private double? _guideY;
        [ObservableProperty] private string? _message;
        [ObservableProperty] private bool _isError;
        [ObservableProperty] private double _boardWidth;
        [ObservableProperty] private double _boardHeight;

        public LayoutEditorViewModel(AppServices services, CustomLayout start, bool isNew,
            IReadOnlyList<string> photos, Action<CustomLayout> save, Action cancel, string? hint = null,
            IReadOnlyList<string>? warnings = null)
        {
            _services = services;
            // Works on a copy, so edits never reach the caller's layout; BuildLayout starts from
            // this copy every time.
            _start = start.Copy();
            _photos = photos;
            _save = save;
            _cancel = cancel;
            IsNew = isNew;
            Hint = hint;
            // Joined with spaces; null when none were given or the list is empty.
            Warnings = warnings is { Count: > 0 } ? string.Join(" ", warnings) : null;

            Name = start.Label;
            Formats = PrintFormats.All.Select(f => new Choice<string>(f.Id, f.ShortLabel)).ToList();
            // An unknown format id falls back to the first format.
            SelectedFormat = Formats.FirstOrDefault(f => f.Value == start.Format) ?? Formats[0];
            SelectedOrientation = Orientations[start.Portrait ? 1 : 0];
            // Das zuletzt abgebildete Blatt: erst ein anderes Format oder eine
            // andere Ausrichtung baut um.
            _sheet = (Format.Id, IsPortrait);

            // Ein eigenes Streifenlayout behält seinen Versatz.
            _stripOffset = start.UsesStrip ? CustomLayoutPlacement.StripOffset(start) : CustomLayoutPlacement.StripOffset(start.PrintFormat);
            // Set while _loaded is still false, so OnStripModeChanged does not run StartStrip on
            // the loaded fields.
            StripMode = start.UsesStrip;
            UpdateBoardSize();
            Arrangements = CustomLayoutPlacement.Arrangements(Format, IsPortrait);

            var masters = CustomLayoutPlacement.Masters(start);
            if (masters.HasDesign)
            {
                // No stored area means the design covers the whole sheet.
                var area = masters.DesignArea?.ToRect() ?? new RelRect(0, 0, 1, 1);
                Design = new LayoutElement(this, LayoutElementKind.Design, area, masters.File, DesignAspect(masters))
                {
                    BelowPhotos = masters.DesignBelowPhotos,
                };
                Elements.Add(Design);
            }

            // Im Streifenlayout die Felder der rechten Hälfte je Streifenzeile:
            // sie gehören zum linken Feld derselben Zeile.
            var twins = start.UsesStrip
                ? start.Fields.Where(f => f.X + f.Width / 2 >= 0.5)
                              .GroupBy(f => f.StripRow)
                              .ToDictionary(g => g.Key, g => g.First().ToRect())
                : new System.Collections.Generic.Dictionary<int, RelRect>();

            // The field index is the key for the twin lookup. A field with no entry gets the
            // default rect as its twin.
            for (var i = 0; i < masters.Fields.Count; i++)
            {
                var rect = masters.Fields[i].ToRect();
                Elements.Add(new LayoutElement(this, LayoutElementKind.Field, rect, "", 0)
                {
                    Original = rect,
                    OriginalTwin = twins.GetValueOrDefault(i),
                });
            }

            foreach (var graphic in masters.Graphics)
            {
                Elements.Add(new LayoutElement(this, LayoutElementKind.Graphic, graphic.ToRect(), graphic.File,
                    GraphicAspect(graphic))
                {
                    BelowPhotos = graphic.BelowPhotos,
                });
            }

            Renumber();

            // The timer fires once: its Tick stops it before rendering, and Changed restarts it.
            _renderTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(40) };
            _renderTimer.Tick += (_, _) =>
            {
                _renderTimer.Stop();
                RenderNow();
            };
            // Set last, so the setters and Changed calls above neither rebuild the sheet nor
            // schedule renders. The preview is rendered once, directly.
            _loaded = true;
            RenderNow();
        }

        public bool IsNew { get; }
        public string Title => IsNew ? "Neues Layout gestalten" : "Layout bearbeiten";
        /// <summary>
        /// Mitgegebene Warnungen, zu einem Text verbunden.
        /// </summary>
        public string? Warnings { get; }

        public string? Hint { get; }
        public System.Collections.Generic.IReadOnlyList<Choice<string>> Formats { get; }
        public Choice<string> SelectedFormat
        {
            get => _selectedFormat!;
            set
            {
                // Null and an unchanged value return early, so the sheet is only rebuilt on a real
                // change.
                if (value is null || !SetProperty(ref _selectedFormat, value)) return;
                if (_loaded) SheetChanged();
            }
        }

        public Choice<bool> SelectedOrientation
        {
            get => _selectedOrientation!;
            set
            {
                if (value is null || !SetProperty(ref _selectedOrientation, value)) return;
                if (_loaded) SheetChanged();
            }
        }
        public Fotobox.Core.PrintFormat Format => PrintFormats.ById(SelectedFormat?.Value);
        public bool IsPortrait => SelectedOrientation?.Value ?? false;

        /// <summary>
        /// Fotostreifen: das Blatt wird in der Mitte geteilt, links wird
        /// gestaltet, rechts wiederholt die Software dieselben Stellen.
        /// </summary>
        public bool CanStrip => CustomLayoutPlacement.StripPossible(Format, IsPortrait);

        [ObservableProperty] private bool _stripMode;

        /// <summary>
        /// Die vorgeschlagenen Aufteilungen zum gewählten Blatt.
        /// </summary>
        [ObservableProperty] private IReadOnlyList<FieldArrangement> _arrangements;

        [ObservableProperty]
        private FieldArrangement? _chosenArrangement;

        /// <summary>
        /// Der Entwurf (das Hintergrundbild) des Layouts, falls es einen hat.
        /// </summary>
        public LayoutElement? Design { get; }
        public bool HasDesign => Design is not null;

        public IEnumerable<LayoutElement> Fields => Elements.Where(e => e.IsField);
        public IEnumerable<LayoutElement> Graphics => Elements.Where(e => e.IsGraphic);

        public bool HasSelection => Selected is not null;

        /// <summary>
        /// Umsortieren betrifft nur Grafiken.
        /// </summary>
        public bool SelectionIsGraphic => Selected?.IsGraphic ?? false;

        /// <summary>
        /// Der Entwurf ist gewählt: er lässt sich skalieren, aber nicht löschen.
        /// </summary>
        public bool SelectionIsDesign => Selected?.IsDesign ?? false;

        /// <summary>
        /// Grafik oder Entwurf gewählt: beide liegen vor oder hinter den Fotos.
        /// </summary>
        public bool SelectionHasLayer => Selected is { IsField: false };

        public bool CanAddField => FieldCount < MaxFields;

        public bool CanAddGraphic => Graphics.Count() < CustomLayoutGraphic.MaxCount;

        /// <summary>
        /// Eine Grafik lässt sich immer löschen, ein Fotofeld nur, solange
        /// noch ein anderes bleibt.
        /// </summary>
        public bool CanRemoveSelection => Selected is { IsGraphic: true } || Selected is { IsField: true } && FieldCount > 1;

        /// <summary>
        /// Slider range in percent: design 30 to 400 of its fitted size, graphics 3 to 100 of the
        /// print width.
        /// </summary>
        public double MinScale => Selected?.IsDesign ?? false ? 30 : 3;
        public double MaxScale => Selected?.IsDesign ?? false ? MaxDesignScale * 100 : 100;
        public string ScaleLabel => Selected?.IsDesign ?? false
            ? $"Größe: {SelectedScale:0} %" : $"Breite: {SelectedScale:0} % des Drucks";

        public string SelectionTitle => Selected switch
        {
            { IsField: true } fieldElement => fieldElement.Label,
            { IsDesign: true } => "Design",
            { IsGraphic: true } => "Grafik",
            _ => "",
        };

        public string SelectionSize
        {
            get
            {
                if (Selected is not { } element) return "";
                var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
                // Sheet pixels are taken at 300 per inch. Example: 1800 px is 6 in, 15.24 cm,
                // shown as "15,2".
                string Cm(double pixels) => (pixels / 300d * 2.54)
                    .ToString("0.0", System.Globalization.CultureInfo.GetCultureInfo("de-DE"));
                return $"{Cm(element.Width * w)} × {Cm(element.Height * h)} cm";
            }
        }

        /// <summary>
        /// Ob das gewählte Element hinter den Fotos liegt oder davor.
        /// Fotofelder haben keine Ebene.
        /// </summary>
        public bool SelectedBelowPhotos
        {
            get => Selected?.BelowPhotos ?? false;
            set
            {
                // Fields have no layer. An unchanged value returns early and triggers no render.
                if (Selected is not { } element || element.IsField || element.BelowPhotos == value) return;
                element.BelowPhotos = value;
                OnPropertyChanged(nameof(SelectedBelowPhotos));
                OnPropertyChanged(nameof(SelectedAbovePhotos));
                Changed();
            }
        }

        public bool SelectedAbovePhotos => !SelectedBelowPhotos;

        [RelayCommand] private void PlaceAbovePhotos() => SelectedBelowPhotos = false;
        [RelayCommand] private void PlaceBelowPhotos() => SelectedBelowPhotos = true;

        /// <summary>
        /// Abbildungsfaktor in Prozent, wie er im Regler steht: beim Entwurf
        /// zur eingepassten Größe, bei Grafiken zur Breite des Drucks.
        /// </summary>
        public double SelectedScale
        {
            // Example: fitted design width 0.5 and current width 0.75 give 150 %.
            get => Selected switch
            {
                { IsDesign: true } design => Math.Round(design.Width / FittedDesign().Width * 100),
                { IsGraphic: true } graphic => Math.Round(graphic.Width * 100),
                _ => 100,
            };
            set
            {
                // Differences under half a percent are ignored. The getter rounds, so this keeps
                // the slider's own rounding from rescaling the element.
                if (Selected is not { } element || element.IsField || Math.Abs(value - SelectedScale) < 0.5) return;
                // For a graphic the percent is a share of the sheet width: 25 becomes 0.25.
                var width = element.IsDesign ? FittedDesign().Width * value / 100 : value / 100;
                ScaleTo(element, width);
                Changed();
            }
        }

        /// <summary>
        /// Blatt umstellen: Streifenmodus prüfen, Maße und Aufteilungen neu
        /// rechnen, den Entwurf neu einpassen und Grafiken und Felder aufs
        /// neue Blatt begrenzen.
        /// </summary>
        private void SheetChanged()
        {
            // _sheet holds the last sheet that was applied. Re-selecting the same format or
            // orientation changes nothing.
            if (_sheet == (Format.Id, IsPortrait)) return;
            _sheet = (Format.Id, IsPortrait);
            // The flag stops the StripMode change from running EndStrip and copying fields onto
            // the new sheet.
            _changingSheet = true;
            if (!CanStrip && StripMode) StripMode = false;
            _changingSheet = false;
            // The strip offset is taken from the new format, not kept from the loaded layout.
            _stripOffset = CustomLayoutPlacement.StripOffset(Format);
            UpdateBoardSize();
            Arrangements = CustomLayoutPlacement.Arrangements(Format, IsPortrait);
            // Der Entwurf wird neu eingepasst.
            Design?.Set(FittedDesign().ToRect());
            // Rescaling to the current width derives the height again from the aspect for the new
            // sheet ratio, and keeps the element on the sheet.
            foreach (var graphic in Graphics) ScaleTo(graphic, graphic.Width);
            foreach (var field in Fields) field.Set(ClampField(field.Rect));
            foreach (var element in Elements) element.RefreshBoard();
            OnPropertyChanged(nameof(CanStrip));
            OnPropertyChanged(nameof(Format));
            OnPropertyChanged(nameof(IsPortrait));
            Changed();
        }

        /// <summary>
        /// Das Blatt wird im Editor mit der langen Seite auf BoardSide Pixel
        /// gelegt; was danach zählt, rechnet CustomLayoutPlacement am
        /// wirklichen Format.
        /// </summary>
        private void UpdateBoardSize()
        {
            var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
            // Fits the long side to BoardSide. Example: a 1800×1200 sheet gives a scale of 0.556
            // and a 1000×667 board.
            var scale = (double)BoardSide / Math.Max(w, h);
            BoardWidth = Math.Round(w * scale);
            BoardHeight = Math.Round(h * scale);
            OnPropertyChanged(nameof(OuterWidth));
            OnPropertyChanged(nameof(OuterHeight));
            OnPropertyChanged(nameof(TrimRect));
            OnPropertyChanged(nameof(CutX));
            OnPropertyChanged(nameof(RightStripRect));
        }

        /// <summary>
        /// Die Fläche, die der Entwurf mit seinem Seitenverhältnis auf dem
        /// Blatt ausfüllt (im Streifenmodus ein schmaler Entwurf auf dem Streifen).
        /// </summary>
        private CustomLayoutArea FittedDesign()
        {
            var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
            // A design of unknown aspect (0) takes the sheet's aspect and so fills the sheet.
            var aspect = Design is { Aspect: > 0 } design ? design.Aspect : (double)w / h;
            // In strip mode only designs narrower than half their height go onto the strip area.
            var area = StripMode && aspect < 0.5 ? CustomLayoutPlacement.StripDesignArea(Format) : new RelRect(0, 0, 1, 1);
            // The aspect is passed as an integer ratio over 10000. Example: 0.6667 becomes
            // 6667:10000.
            return CustomLayoutPlacement.Cover((int)Math.Round(aspect * 10000), 10000, area, w, h);
        }

        [RelayCommand]
        private void FitDesign()
        {
            if (Design is null) return;
            Design.Set(FittedDesign().ToRect());
            OnPropertyChanged(nameof(SelectedScale));
            OnPropertyChanged(nameof(ScaleLabel));
            OnPropertyChanged(nameof(SelectionSize));
            Changed();
        }

        /// <summary>
        /// Höchstzahl der Fotofelder.
        /// </summary>
        public int MaxFields => CustomLayout.MaxPhotos;

        [RelayCommand]
        private void AddField()
        {
            if (!CanAddField)
            {
                Show($"Höchstens {MaxFields} Fotos pro Runde.", isError: true);
                return;
            }
            var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
            double width; double height;
            // In strip mode a new field copies the size of the last field, so the strip stays
            // even.
            if (StripMode && Fields.LastOrDefault() is { } last) (width, height) = (last.Width, last.Height);
            else
            {
                width = StripMode ? CustomLayoutPlacement.LeftStrip(Format).Width * 0.88 : 0.34;
                // Height makes the field 3:2 landscape in sheet pixels. Example: width 0.34 on
                // 1800×1200 gives height 0.34, which is 612×408 px.
                height = width * w / h / 1.5;
            }
            // Offsets new fields by 0, 0.03, 0.06, 0.09 and then repeats, so consecutive fields
            // don't land on top of each other.
            var shift = FieldCount % 4 * MinGraphicWidth;
            var strip = CustomLayoutPlacement.LeftStrip(Format);
            var centerX = StripMode ? strip.X + strip.Width / 2 : 0.5;
            var field = new LayoutElement(this, LayoutElementKind.Field,
                ClampField(new RelRect(centerX - width / 2 + shift, 0.5 - height / 2 + shift, width, height)),
                "", 0);
            InsertField(field);
            Selected = field;
            Changed();
        }

        /// <summary>
        /// Ein Fotofeld kommt in der Elementliste hinter die vorhandenen
        /// Fotofelder und den Entwurf.
        /// </summary>
        private void InsertField(LayoutElement field)
        {
            // FindLastIndex gives -1 when there is neither a field nor a design, so the field then
            // goes first. Fields stay ahead of the graphics, which keeps the graphics' layer order
            // unchanged.
            var after = Elements.ToList().FindLastIndex(e => e.IsField || e.IsDesign) + 1;
            Elements.Insert(after, field);
            Renumber();
        }

        /// <summary>
        /// Eine gewählte Aufteilung ersetzt die Fotofelder (und stellt den
        /// Streifenmodus passend ein); die Grafiken bleiben.
        /// </summary>
        private void ApplyArrangement(FieldArrangement arrangement)
        {
            // ToList is needed because Elements is changed while the loop runs.
            foreach (var field in Fields.ToList()) Elements.Remove(field);
            if (arrangement.Strip != StripMode)
            {
                // The flag keeps OnStripModeChanged from running StartStrip or EndStrip on the
                // fields that were just removed.
                _changingSheet = true;
                StripMode = arrangement.Strip;
                _changingSheet = false;
            }
            foreach (var field in arrangement.Fields) InsertField(new LayoutElement(this, LayoutElementKind.Field, ClampField(field), "", 0));
            // A selected field was just removed, so the selection is cleared.
            if (Selected is { IsField: true }) Selected = null;
            Show("Aufteilung „" + arrangement.Label + "“ übernommen.", isError: false);
            Changed();
        }

        /// <summary>
        /// Umschalten auf Fotostreifen. Liegt kein Feld im linken Streifen,
        /// wird die Dreier-Streifenaufteilung übernommen.
        /// </summary>
        private void StartStrip()
        {
            var strip = CustomLayoutPlacement.LeftStrip(Format);
            // Nur Felder, die ganz im linken Streifen liegen, bleiben; die
            // übrigen fallen weg.
            var all = Fields.ToList();
            // The 0.002 tolerance lets fields sitting exactly on the strip edge count as inside
            // despite rounding.
            var leftFields = all.Where(f => f.X >= strip.X - 0.002 && f.Rect.Right <= strip.Right + 0.002).ToList();
            // Expects the strip arrangements of this sheet to contain StripThree; First throws
            // otherwise.
            if (leftFields.Count == 0) ApplyArrangement(CustomLayoutPlacement.Arrangements(Format, IsPortrait).First(a => a.Id == LayoutPresets.StripThree.Id));
            else
            {
                foreach (var element in all.Except(leftFields)) Elements.Remove(element);
                Renumber();
                Show("Fotostreifen: Du gestaltest den linken Streifen, der rechte wird genauso gedruckt.", false);
            }
        }

        public int FieldCount => Fields.Count();

        public string FieldSummary
        {
            get
            {
                var count = FieldCount;
                var fotos = count == 1 ? "1 Fotofeld" : $"{count} Fotofelder";
                return StripMode ? fotos + " je Streifen, rechts dieselben Fotos"
                    : fotos + ", jedes Foto füllt sein Feld";
            }
        }

        /// <summary>
        /// Streifen aus: die Fotofelder (solange sie doppelt noch erlaubt sind)
        /// und die Grafiken der linken Hälfte werden um den Streifenversatz
        /// nach rechts kopiert.
        /// </summary>
        private void EndStrip()
        {
            var offset = _stripOffset;
            var fields = Fields.ToList();
            // Copies the fields only if the doubled count still fits MaxFields. Otherwise the left
            // fields stay on their own.
            if (fields.Count * 2 <= MaxFields)
                foreach (var field in fields) InsertField(new LayoutElement(this, LayoutElementKind.Field, new RelRect(field.X + offset, field.Y, field.Width, field.Height), "", 0));

            // Grafiken der linken Hälfte kommen als eigene Elemente rechts dazu.
            foreach (var graphic in Graphics.ToList().Where(g => CustomLayoutPlacement.InLeftHalf(g.Rect)))
                Elements.Add(new LayoutElement(this, LayoutElementKind.Graphic, new RelRect(graphic.X + offset, graphic.Y, graphic.Width, graphic.Height), graphic.File, graphic.Aspect) { BelowPhotos = graphic.BelowPhotos });

            Renumber();
        }

        private void Renumber()
        {
            var n = 1;
            foreach (var field in Fields) field.Label = $"Foto {n++}";
            var order = 0;
            // Hit order covers fields and graphics, numbered from 1 by area with the largest
            // first. The design always gets 0.
            foreach (var graphic in Elements.Where(e => !e.IsDesign).OrderByDescending(e => e.Width * e.Height))
                graphic.HitOrder = ++order;
            if (Design is not null) Design.HitOrder = 0;
            OnPropertyChanged(nameof(FieldCount));
            OnPropertyChanged(nameof(CanAddField));
            OnPropertyChanged(nameof(CanAddGraphic));
            OnPropertyChanged(nameof(FieldSummary));
            OnPropertyChanged(nameof(CanRemoveSelection));
            // The remove command's CanExecute depends on the field count.
            RemoveSelectedCommand.NotifyCanExecuteChanged();
        }

        public void AddGraphic(string path)
        {
            if (!CanAddGraphic)
            {
                Show("Höchstens 12 Grafiken pro Layout.", isError: true);
                return;
            }
            try
            {
                // The imported file is recorded right away, so the caller knows about every file
                // that was created.
                var (file, w, h) = _services.Layouts.ImportLayoutGraphic(path);
                CreatedFiles.Add(file);

                // Die neue Grafik behält das Seitenverhältnis der Datei und
                // wird in eine Startbox oben in der Mitte des Blatts (bzw. des
                // linken Streifens) eingepasst.
                var aspect = (double)w / Math.Max(1, h);
                var (width, height) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
                var strip = StripMode ? CustomLayoutPlacement.LeftStrip(Format) : new RelRect(0, 0, 1, 1);
                // Start box: 30 % wide and centred (0.35 + 0.15 = 0.5 of the strip), starting at
                // 12 % from the top, 25 % high.
                var start = new RelRect(strip.X + strip.Width * 0.35, 0.12, strip.Width * 0.3, strip.Height * 0.25);
                // Contain fits the file's pixel ratio into the start box.
                var area = CustomLayoutPlacement.Contain(w, h, start, width, height);
                var element = new LayoutElement(this, LayoutElementKind.Graphic, area.ToRect(), file, aspect);
                Elements.Add(element);
                Renumber();
                Selected = element;
                Show("Grafik dazugelegt. Ziehen zum Verschieben, an den Ecken größer oder kleiner.", false);
                Changed();
            }
            catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or System.IO.InvalidDataException)
            {
                Show(ex.Message, isError: true);
            }
        }

        [RelayCommand(CanExecute = nameof(SelectionIsGraphic))]
        private void BringForward() => MoveGraphic(1);

        [RelayCommand(CanExecute = nameof(SelectionIsGraphic))]
        private void SendBackward() => MoveGraphic(-1);

        /// <summary>
        /// Verschiebt die gewählte Grafik um einen Platz im Ebenenstapel.
        /// </summary>
        private void MoveGraphic(int direction)
        {
            if (Selected is not { IsGraphic: true } graphic) return;
            var graphics = Graphics.ToList();
            // Graphics appear in Elements in layer order, so moving one past its neighbour graphic
            // raises or lowers it by one layer.
            var target = graphics.IndexOf(graphic) + direction;
            if (target < 0 || target >= graphics.Count) return;
            Elements.Move(Elements.IndexOf(graphic), Elements.IndexOf(graphics[target]));
            Changed();
        }

        [RelayCommand(CanExecute = nameof(CanRemoveSelection))]
        private void RemoveSelected()
        {
            // Checked again because the command can also be called without its CanExecute being
            // consulted.
            if (Selected is not { } element || !CanRemoveSelection) return;
            Elements.Remove(element);
            Selected = null;
            Renumber();
            Changed();
        }

        public void Select(LayoutElement element) => Selected = element;

        public void BeginDrag(LayoutElement element, LayoutHandle handle)
        {
            // gewählt wird, wer gezogen wird
            Selected = element;
            // The start rect is kept so every DragTo applies the total offset to it, and repeated
            // moves never add up rounding.
            _drag = (element, handle, element.Rect);
        }

        /// <summary>
        /// dx/dy: Verschiebung seit dem Anfang des Ziehens, in Blatt-Pixeln
        /// der Ansicht.
        /// </summary>
        public void DragTo(double dx, double dy)
        {
            if (_drag is not { } drag) return;
            var (element, handle, start) = drag;
            // Converts view pixels to sheet fractions.
            var dxRel = dx / BoardWidth;
            var dyRel = dy / BoardHeight;
            // Guides are cleared on each step; only a snap in this step sets them again.
            GuideX = GuideY = null;
            RelRect next;
            if (handle == LayoutHandle.Move)
            {
                next = new RelRect(start.X + dxRel, start.Y + dyRel, start.Width, start.Height);
                // Snapping comes before clamping, so the sheet or field bounds win near the edges.
                if (SnapEnabled) next = SnapMove(element, next);
                next = element.IsField ? ClampField(next) : KeepOnSheet(next);
            }
            else if (element.Proportional)
                next = ResizeProportional(element, handle, start, dxRel, dyRel);
            else
                next = ResizeField(element, handle, start, dxRel, dyRel);
            element.Set(next);
            OnPropertyChanged(nameof(SelectionSize));
            OnPropertyChanged(nameof(SelectedScale));
            OnPropertyChanged(nameof(ScaleLabel));
            Changed();
        }

        public void EndDrag()
        {
            _drag = null;
            GuideX = GuideY = null;
            // Hit order depends on size, so it is recomputed once the drag ends.
            Renumber();
        }

        /// <summary>
        /// Verschiebt ein Element ohne Einrasten. dx/dy in Blatt-Pixeln.
        /// </summary>
        public void Nudge(LayoutElement element, double dx, double dy)
        {
            var rect = new RelRect(element.X + dx / BoardWidth, element.Y + dy / BoardHeight, element.Width, element.Height);
            element.Set(element.IsField ? ClampField(rect) : KeepOnSheet(rect));
            OnPropertyChanged(nameof(SelectionSize));
            Changed();
        }

        /// <summary>
        /// Skaliert ein Element um factor; der Mittelpunkt wird erhalten.
        /// </summary>
        public void Scale(LayoutElement element, double factor)
        {
            if (element is not { } || factor <= 0) return;
            if (element.IsField)
            {
                var w = element.Width * factor; var h = element.Height * factor;
                // A scale that would go below the minimum or leave the field area is refused as a
                // whole, not clamped.
                if (w < MinFieldSize || h < MinFieldSize) return;
                var cx = element.X + element.Width / 2; var cy = element.Y + element.Height / 2;
                var rect = new RelRect(cx - w / 2, cy - h / 2, w, h);
                if (rect.X < FieldLeft() || rect.Right > FieldRight() || rect.Y < 0 || rect.Bottom > 1) return;
                element.Set(rect);
            }
            else
                ScaleTo(element, element.Width * factor);
            OnPropertyChanged(nameof(SelectionSize));
            OnPropertyChanged(nameof(SelectedScale));
            OnPropertyChanged(nameof(ScaleLabel));
            Changed();
        }

        // ---- Geometrie ----

        /// <summary>
        /// Setzt die (begrenzte) Breite um die Mitte des Elements; die Höhe
        /// folgt aus dem Seitenverhältnis.
        /// </summary>
        private void ScaleTo(LayoutElement element, double width)
        {
            // Graphics may be up to 1.5 sheet widths. The design may be 30 % to 400 % of its
            // fitted width.
            var max = element.IsDesign ? FittedDesign().Width * MaxDesignScale : 1.5;
            var min = element.IsDesign ? FittedDesign().Width * 0.3 : MinGraphicWidth;
            width = Math.Clamp(width, min, max);
            var height = HeightFor(element, width);
            var cx = element.X + element.Width / 2;
            var cy = element.Y + element.Height / 2;
            element.Set(KeepOnSheet(new RelRect(cx - width / 2, cy - height / 2, width, height)));
        }

        private double HeightFor(LayoutElement element, double width)
        {
            var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
            // Converts the pixel aspect to sheet fractions. Example: 1800×1200, width 0.3, aspect
            // 2 gives 0.3·1.5/2 = 0.225. With aspect 0 the height stays.
            return element.Aspect > 0 ? width * w / h / element.Aspect : element.Height;
        }

        private RelRect ResizeProportional(LayoutElement element, LayoutHandle handle, RelRect start,
            double rx, double ry)
        {
            // -1 marks a handle on the left or top, where dragging towards negative values
            // enlarges the element.
            var (sx, sy) = handle switch
            {
                LayoutHandle.TopLeft => (-1, -1),
                LayoutHandle.TopRight => (1, -1),
                LayoutHandle.BottomLeft => (-1, 1),
                _ => (1, 1),
            };
            // Averages the width and height ratios. Example: start 0.2×0.1 with the bottom-right
            // handle dragged by 0.04 and 0.01 gives (1.2 + 1.1)/2 = 1.15.
            var factor = ((start.Width + sx * rx) / start.Width + (start.Height + sy * ry) / start.Height) / 2;
            var min = element.IsDesign ? FittedDesign().Width * 0.3 : MinGraphicWidth;
            var max = element.IsDesign ? FittedDesign().Width * MaxDesignScale : 1.5;
            var width = Math.Clamp(start.Width * factor, min, max);
            var height = HeightFor(element, width);
            // The corner opposite the handle stays fixed.
            var x = sx > 0 ? start.X : start.Right - width;
            var y = sy > 0 ? start.Y : start.Bottom - height;
            return KeepOnSheet(new RelRect(x, y, width, height));
        }

        private RelRect ResizeField(LayoutElement element, LayoutHandle handle, RelRect start,
            double rx, double ry)
        {
            var left = start.X; var top = start.Y; var right = start.Right; var bottom = start.Bottom;
            var moveLeft = handle is LayoutHandle.TopLeft or LayoutHandle.BottomLeft or LayoutHandle.Left;
            var moveRight = handle is LayoutHandle.TopRight or LayoutHandle.BottomRight or LayoutHandle.Right;
            var moveTop = handle is LayoutHandle.TopLeft or LayoutHandle.TopRight or LayoutHandle.Top;
            var moveBottom = handle is LayoutHandle.BottomLeft or LayoutHandle.BottomRight or LayoutHandle.Bottom;

            double? vx = null, hy = null;
            // Left and right share one guide, so a later snap replaces an earlier guide line.
            if (moveLeft) left = Snap(element, start.X + rx, horizontal: true, ref vx);
            if (moveRight) right = Snap(element, start.Right + rx, horizontal: true, ref vx);
            if (moveTop) top = Snap(element, start.Y + ry, horizontal: false, ref hy);
            if (moveBottom) bottom = Snap(element, start.Bottom + ry, horizontal: false, ref hy);
            GuideX = vx; GuideY = hy;

            // Keeps MinFieldSize between opposite edges and everything inside the field area and
            // sheet. Left and top are clamped before right and bottom.
            left = Math.Max(FieldLeft(), Math.Min(left, right - MinFieldSize));
            right = Math.Min(FieldRight(), Math.Max(right, left + MinFieldSize));
            top = Math.Max(0, Math.Min(top, bottom - MinFieldSize));
            bottom = Math.Min(1, Math.Max(bottom, top + MinFieldSize));
            return new RelRect(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Rastet eine Kante (relativ) auf die nächste Rastlinie derselben
        /// Richtung ein; die Hilfslinie (in Ansichtspixeln) bekommt der
        /// Aufrufer zurück.
        /// </summary>
        private double Snap(LayoutElement element, double value, bool horizontal, ref double? guide)
        {
            if (!SnapEnabled) return value;
            var span = horizontal ? BoardWidth : BoardHeight;
            // Snap range in sheet fractions. Example: 9 px on a 1000 px board is 0.009.
            var best = SnapDistance / span;
            var snapped = value;
            foreach (var line in SnapLines(element, horizontal))
            {
                // Only a strictly closer line replaces the current one, so among equal distances
                // the first line wins.
                if (Math.Abs(line - value) >= best) continue;
                best = Math.Abs(line - value);
                snapped = line;
                // The guide is given in view coordinates, including the board padding.
                guide = BoardPadding + line * span;
            }
            return snapped;
        }

        /// <summary>
        /// Rastet beim Verschieben die nächstgelegene Kante oder Mitte des
        /// Elements auf eine Rastlinie ein.
        /// </summary>
        private RelRect SnapMove(LayoutElement element, RelRect rect)
        {
            double? vx = null, hy = null;
            // Left edge, centre and right edge are candidates. The whole rect is shifted, so its
            // size never changes.
            var dx = BestShift(element, [rect.X, rect.X + rect.Width / 2, rect.Right], horizontal: true, ref vx);
            var dy = BestShift(element, [rect.Y, rect.Y + rect.Height / 2, rect.Bottom], horizontal: false, ref hy);
            GuideX = vx; GuideY = hy;
            return new RelRect(rect.X + dx, rect.Y + dy, rect.Width, rect.Height);
        }

        /// <summary>
        /// Kleinste Verschiebung, die eine der Kanten auf eine Rastlinie bringt
        /// (0, wenn keine nah genug liegt).
        /// </summary>
        private double BestShift(LayoutElement element, double[] edges, bool horizontal, ref double? guide)
        {
            var span = horizontal ? BoardWidth : BoardHeight;
            var best = SnapDistance / span;
            double shift = 0;
            foreach (var line in SnapLines(element, horizontal))
                foreach (var edge in edges)
                {
                    if (Math.Abs(line - edge) >= best) continue;
                    best = Math.Abs(line - edge);
                    shift = line - edge;
                    guide = BoardPadding + line * span;
                }
            return shift;
        }

        /// <summary>
        /// Alle Linien, auf die eine horizontale bzw. vertikale Kante rasten
        /// soll: Blattränder, Beschnitt, die Mitte (im Streifenmodus Mitte und
        /// rechter Rand des linken Streifens) und Kanten und Mitten aller
        /// anderen Elemente außer dem Entwurf.
        /// </summary>
        private IEnumerable<double> SnapLines(LayoutElement element, bool horizontal)
        {
            var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
            // The bleed across the width is the short-side bleed in portrait and the long-side
            // bleed in landscape. It is converted from pixels to a fraction.
            var bleed = (horizontal ? IsPortrait ? Format.ShortBleed : Format.LongBleed
                                    : IsPortrait ? Format.LongBleed : Format.ShortBleed)
                        / (double)(horizontal ? w : h);
            yield return 0;
            yield return 1;
            yield return bleed;
            yield return 1 - bleed;
            if (horizontal && StripMode)
            {
                var strip = CustomLayoutPlacement.LeftStrip(Format);
                yield return strip.X + strip.Width / 2;
                yield return strip.Right;
            }
            else yield return 0.5;
            // Excludes the dragged element itself so it cannot snap to its own edges. The design
            // is excluded too.
            foreach (var other in Elements.Where(e => e != element && !e.IsDesign))
            {
                if (horizontal) { yield return other.X; yield return other.Rect.Right; yield return other.X + other.Width / 2; }
                else { yield return other.Y; yield return other.Rect.Bottom; yield return other.Y + other.Height / 2; }
            }
        }

        // Bereich der Fotofelder: im Streifenmodus der linke Streifen.
        private double FieldLeft() => StripMode ? 0.5 - _stripOffset : 0;
        private double FieldRight() => StripMode ? 0.5 : 1;

        /// <summary>
        /// Fotofeld innerhalb seines Fotofeld-Bereichs (bei Streifenmodus der Streifen links).
        /// die Breite wird zuerst auf die Seite begrenzt, dann die Position.
        /// </summary>
        private RelRect ClampField(RelRect rect)
        {
            // Width is clamped first so the range for x (FieldLeft to FieldRight - width) can
            // never be empty. Math.Clamp throws when min exceeds max.
            var width = Math.Clamp(rect.Width, MinFieldSize, FieldRight() - FieldLeft());
            var height = Math.Clamp(rect.Height, MinFieldSize, 1);
            var x = Math.Clamp(rect.X, FieldLeft(), FieldRight() - width);
            var y = Math.Clamp(rect.Y, 0, 1 - height);
            return new RelRect(x, y, width, height);
        }

        /// <summary>
        /// Hält die Mitte eines Elements auf dem Blatt; die Größe bleibt.
        /// </summary>
        private static RelRect KeepOnSheet(RelRect rect)
        {
            // Only the centre is kept on the sheet, so an element may hang halfway off it.
            var cx = Math.Clamp(rect.X + rect.Width / 2, 0, 1);
            var cy = Math.Clamp(rect.Y + rect.Height / 2, 0, 1);
            return new RelRect(cx - rect.Width / 2, cy - rect.Height / 2, rect.Width, rect.Height);
        }

        // ---- Vorschau ----

        /// <summary>
        /// Vorschau verzögert neu rendern, damit schnell aufeinanderfolgende
        /// Änderungen (etwa beim Ziehen) nur einmal gerendert werden.
        /// </summary>
        private void Changed()
        {
            if (!_loaded) return;
            // Restarting the 40 ms timer on every change gives one render per burst of changes.
            _renderTimer.Stop();
            _renderTimer.Start();
        }

        public void RenderNow()
        {
            _renderTimer?.Stop();
            try
            {
                var layout = BuildLayout();
                // The preview is rendered with today's date.
                var input = _services.Layouts.Input(layout.ToTemplate(), _photos, _services.Settings.Load(), DateTime.Today);
                var old = _preview;
                _preview = new Bitmap(new System.IO.MemoryStream(LayoutRenderer.RenderPreview(input, BoardSide)));
                OnPropertyChanged(nameof(Preview));
                // The old bitmap is disposed only after the new one is published, so the view
                // never shows a disposed bitmap.
                old?.Dispose();
            }
            catch (Exception ex) when (ex is System.IO.IOException or InvalidOperationException or ArgumentException)
            {
                // On these errors the previous preview stays in place.
                App.LogError(ex);
            }
        }

        public Bitmap? Preview => _preview;
        public double Padding => BoardPadding;
        public double OuterWidth => BoardWidth + 2 * BoardPadding;
        public double OuterHeight => BoardHeight + 2 * BoardPadding;

        /// <summary>
        /// Die Beschnittkante auf dem Blatt in Ansichtskoordinaten.
        /// </summary>
        public Avalonia.Rect TrimRect
        {
            get
            {
                var (w, h) = CustomLayoutPlacement.SheetSize(Format, IsPortrait);
                // Bleed is converted from sheet pixels to view pixels.
                var insetX = (IsPortrait ? Format.ShortBleed : Format.LongBleed) * BoardWidth / w;
                var insetY = (IsPortrait ? Format.LongBleed : Format.ShortBleed) * BoardHeight / h;
                return new Avalonia.Rect(BoardPadding + insetX, BoardPadding + insetY,
                    BoardWidth - 2 * insetX, BoardHeight - 2 * insetY);
            }
        }

        /// <summary>
        /// X der Blattmitte in Ansichtskoordinaten, wo im Streifenmodus
        /// geschnitten wird.
        /// </summary>
        public double CutX => BoardPadding + BoardWidth / 2;

        /// <summary>
        /// Der rechte Streifen im Streifenmodus: der Druck wiederholt dort
        /// den linken.
        /// </summary>
        public Avalonia.Rect RightStripRect => new(BoardPadding + BoardWidth / 2, BoardPadding, BoardWidth / 2, BoardHeight);

        // ---- Fertig/Abbruch ----

        /// <summary>
        /// Baut aus dem Stand des Editors das Layout (für Vorschau und Speichern).
        /// </summary>
        public CustomLayout BuildLayout()
        {
            var layout = _start.Copy();
            // A blank name is saved as an empty string.
            layout.Name = string.IsNullOrWhiteSpace(Name) ? "" : Name.Trim();
            layout.Format = Format.Id;
            // Null only when the loaded layout had no orientation set, has a design, and the
            // chosen orientation matches the design's own shape. Otherwise the orientation is
            // stored.
            layout.SheetPortrait = _start.SheetPortrait is not null || !layout.HasDesign || IsPortrait != layout.Height > layout.Width ? IsPortrait : null;

            if (Design is not null)
            {
                // Deckt der Entwurf das ganze Blatt, wird keine eigene Fläche gespeichert.
                var area = new CustomLayoutArea { X = Design.X, Y = Design.Y, Width = Design.Width, Height = Design.Height };
                layout.DesignArea = CustomLayoutPlacement.IsWholeSheet(area) ? null : area;
                layout.DesignBelowPhotos = Design.BelowPhotos;
            }
            // Fields are saved in their Elements order.
            layout.Fields = Fields.Select(f => new CustomLayoutField { X = f.X, Y = f.Y, Width = f.Width, Height = f.Height }).ToList();
            layout.Graphics = Graphics.Select(g => new CustomLayoutGraphic
            { File = g.File, X = g.X, Y = g.Y, Width = g.Width, Height = g.Height, BelowPhotos = g.BelowPhotos }).ToList();

            if (StripMode && CanStrip)
            {
                // Kopien für den rechten Streifen
                CustomLayoutPlacement.AddStripCopies(layout, _stripOffset);
                // Unveränderte Felder behalten ihr ursprüngliches Gegenstück
                // im rechten Streifen.
                var left = Fields.ToList();
                // The right copy of left field n is taken to sit at index 2n+1.
                for (var n = 0; n < left.Count && 2 * n + 1 < layout.Fields.Count; n++)
                {
                    // The original twin is restored only for fields that were not moved and only
                    // while the format is unchanged.
                    if (left[n].OriginalTwin is { } twin && left[n].Original == left[n].Rect && layout.Format == _start.Format)
                    {
                        var copy = layout.Fields[2 * n + 1];
                        copy.X = twin.X;
                        copy.Y = twin.Y;
                        copy.Width = twin.Width;
                        copy.Height = twin.Height;
                    }
                }
                // Mehr als sechs Felder in einem Layout, das kein Streifen war:
                // es bleibt kein Streifenlayout.
                if (_start.UsesStrip && !_start.Strip && layout.Fields.Count > CustomLayout.MaxPhotos) layout.Strip = false;
            }
            else CustomLayoutPlacement.UpdateStripRows(layout);

            return layout;
        }

        [RelayCommand]
        private void Done()
        {
            if (FieldCount == 0)
            {
                Show("Mindestens ein Fotofeld braucht das Layout.", isError: true);
                return;
            }
            _save(BuildLayout());
        }

        [RelayCommand]
        private void Cancel() => _cancel();

        public override void OnEscape() => Selected = null;
        public override void OnClosed()
        {
            _renderTimer.Stop();
            var old = _preview;
            _preview = null;
            OnPropertyChanged(nameof(Preview));
            old?.Dispose();
        }

        private void Show(string? message, bool isError)
        {
            Message = message;
            IsError = isError;
        }

        /// <summary>
        /// 0 marks an unknown aspect; FittedDesign then falls back to the sheet's aspect.
        /// </summary>
        private static double DesignAspect(CustomLayout layout) =>
            layout.Width <= 0 || layout.Height <= 0 ? 0 : (double)layout.Width / layout.Height;

        private double GraphicAspect(CustomLayoutGraphic graphic)
        {
            var (w, h) = CustomLayoutPlacement.SheetSize(PrintFormats.ById(_start.Format), _start.Portrait);
            // Turns relative size into a pixel aspect on the loaded sheet. Example: 0.2×0.1 on
            // 1800×1200 gives 360/120 = 3. A height of 0 gives 1.
            return graphic.Height <= 0 ? 1 : graphic.Width * w / (graphic.Height * h);
        }

        /// <summary>
        /// Too long a name is cut; the reassignment fires this again with a valid length.
        /// </summary>
        partial void OnNameChanged(string? value) { if (value is { Length: > CustomLayout.MaxNameLength }) Name = value[..CustomLayout.MaxNameLength]; }

        partial void OnStripModeChanged(bool value)
        {
            OnPropertyChanged(nameof(FieldSummary));
            // FieldSummary always refreshes. The fields are rebuilt only on a user toggle after
            // loading.
            if (!_loaded || _changingSheet) return;
            if (value) StartStrip(); else EndStrip();
            Changed();
        }

        /// <summary>
        /// Die gewählte Aufteilung wird übernommen; danach wird die Auswahl
        /// zurückgesetzt, damit dieselbe Aufteilung wieder wählbar ist.
        /// </summary>
        partial void OnChosenArrangementChanged(FieldArrangement? value)
        {
            if (value is null) return;
            ApplyArrangement(value);
            // Posted, so the reset happens after this change notification. The null it sets is
            // ignored above.
            Dispatcher.UIThread.Post(() => ChosenArrangement = null);
        }

        partial void OnSelectedChanged(LayoutElement? oldValue, LayoutElement? newValue)
        {
            if (oldValue is not null) oldValue.IsSelected = false;
            if (newValue is not null) newValue.IsSelected = true;
            OnPropertyChanged(nameof(SelectedAbovePhotos));
        }

        /// <summary>
        /// Guides from a snap would otherwise stay visible after snapping is switched off.
        /// </summary>
        partial void OnSnapEnabledChanged(bool value) => GuideX = GuideY = null;
    }
}
