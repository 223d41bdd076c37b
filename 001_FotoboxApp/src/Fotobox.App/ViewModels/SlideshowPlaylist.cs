using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>
/// Die Reihenfolge der Diashow, wie sie auch die Diashow im Browser hat (SlideshowPage): Sie beginnt beim neuesten
/// Ergebnis; was später dazukommt, ist als Nächstes dran, das älteste zuerst; sonst geht es nach Nummer abwärts
/// und oben wieder los.
/// </summary>
public sealed class SlideshowPlaylist
{
	private List<ResultEntry> _items = [];
	private readonly List<long> _fresh = [];
	private long _newest = -1;
	private bool _loaded;
	private long? _cursor;
	private long? _shown;

	/// <summary>Übernimmt die aktuelle Liste. True, wenn das gezeigte Ergebnis nicht mehr darin steht.</summary>
	public bool Update(IReadOnlyList<ResultEntry> entries)
	{
		var list = entries.OrderByDescending(e => e.Id).ToList();
		if (_loaded)
			_fresh.AddRange(list.Where(e => e.Id > _newest).Select(e => e.Id).OrderBy(id => id));
		if (list.Count > 0 && list[0].Id > _newest)
			_newest = list[0].Id;
		_loaded = true;
		_items = list;
		_fresh.RemoveAll(id => Find(id) is null);
		return _shown is { } shown && Find(shown) is null;
	}

	/// <summary>Das nächste Ergebnis; null, wenn es keines gibt.</summary>
	public ResultEntry? Next()
	{
		ResultEntry? next;
		if (_items.Count == 0)
		{
			next = null;
		}
		else if (_fresh.Count > 0)
		{
			next = Find(_fresh[0]);
			_fresh.RemoveAt(0);
		}
		else
		{
			next = (_cursor is { } cursor ? _items.FirstOrDefault(e => e.Id < cursor) : null) ?? _items[0];
			_cursor = next.Id;
		}

		_shown = next?.Id;
		return next;
	}

	private ResultEntry? Find(long id) => _items.FirstOrDefault(e => e.Id == id);
}
