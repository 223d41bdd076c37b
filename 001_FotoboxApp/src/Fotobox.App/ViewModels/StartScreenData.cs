/*
 * Holds everything the start screen shows: texts, logos, commands and capture options, all set
 * once through init properties. Only Task can change later, and it raises change notifications.
 * Situation summarises the option ids, the gallery flag and whether a task is shown. TextOf maps
 * an element's source key to one of the text fields and returns the element's own text for any
 * other key.
 */
using System.Windows.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using Fotobox.App.Media;
using Fotobox.Core.StartScreen;

namespace Fotobox.App.ViewModels;

/// <summary>Was auf der Startseite steht.</summary>
public sealed partial class StartScreenData : ObservableObject
{
	public required string AssetsFolder { get; init; }

	public Bitmap? EventLogo { get; init; }

	public CompanyLogoImage? CompanyLogo { get; init; }

	public bool Gallery { get; init; }

	public ICommand? Start { get; init; }

	public ICommand? Choose { get; init; }

	public ICommand? OpenGallery { get; init; }

	public ICommand? NextTask { get; init; }

	[ObservableProperty]
	public partial string? Task { get; set; }

	/// <summary>Der Stand der Sitzung im Blick.</summary>
	public StartSituation Situation => new(Options.Select(o => o.Id).ToList(), Gallery, Task is not null);

	/// <summary>Der Text einer Stelle.</summary>
	public string TextOf(StartElement element) => element.Source switch
	{
		"namen" => Names,
		"anlass" => Occasion,
		"datum" => Date,
		"titel" => Title,
		"untertitel" => Subtitle,
		"studio" => Studio,
		_ => element.Text,
	};

	/// <summary>
	/// Text fields default to empty, so TextOf never yields null for a known key.
	/// </summary>
	public string Names { get; init; } = "";

	public string Occasion { get; init; } = "";

	public string Date { get; init; } = "";

	public string Title { get; init; } = "";

	public string Subtitle { get; init; } = "";

	public string Studio { get; init; } = "";

	/// <summary>
	/// Defaults to an empty list, so Situation and disposal work even without options.
	/// </summary>
	public IReadOnlyList<StartOption> Options { get; init; } = Array.Empty<StartOption>();
}
