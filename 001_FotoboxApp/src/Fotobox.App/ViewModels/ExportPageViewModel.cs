/*
 * Pairs a path with a label in an immutable record whose equality compares both strings.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Fotobox.App.ViewModels;

public sealed record HandoverDrive(string Path, string Label);
