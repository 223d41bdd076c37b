/*
 * Pairs an occasion key with the label shown for it.
 */
using Fotobox.Core;

namespace Fotobox.App;

public sealed record OccasionOption(string Key, string Label);
