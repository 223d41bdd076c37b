using Avalonia.Media.Imaging;
using Fotobox.App.Media;
using Fotobox.Core;

namespace Fotobox.App.ViewModels;

/// <summary>Ein Bild der Diashow: ein Foto oder eine Animation (GIF, Boomerang), geladen und bereit.</summary>
public sealed class Slide : IDisposable
{
	public Slide(ResultEntry entry, AnimationPlayer animation)
	{
		Entry = entry;
		Animation = animation;
	}

	public Slide(ResultEntry entry, Bitmap image)
	{
		Entry = entry;
		Image = image;
	}

	public ResultEntry Entry { get; }

	/// <summary>Das Foto; bei einer Animation null.</summary>
	public Bitmap? Image { get; }

	/// <summary>Die Animation; bei einem Foto null.</summary>
	public AnimationPlayer? Animation { get; }

	public void Start() => Animation?.Start();

	public void Dispose()
	{
		Image?.Dispose();
		Animation?.Dispose();
	}
}
