/*
 * Categories that group program blocks, from control flow to custom.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Meldero.Desktop.ViewModels.Programming;

public enum BlockCategory
{
    Control,
    Math,
    Variables,
    Io,
    Logic,
    Custom,
}
