/*
 * Turns a mesh connection state into one of four frozen solid-color brushes for a WPF binding:
 * Connecting gives yellow, Connected gives green, Error gives red, and any other state gives gray.
 * Conversion runs one way only.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;
using ValneTia.Services.Mesh;

namespace ValneTia.Converters;

/// <summary>
/// Maps the mesh connection state to a chip-dot brush. The brushes
/// themselves are shared/frozen so we don't realloc them on every paint.
/// </summary>
public class MeshStateToBrushConverter : IValueConverter
{
    private static readonly SolidColorBrush Gray   = Freeze(0xFF, 0x4A, 0x4A, 0x5A);
    private static readonly SolidColorBrush Yellow = Freeze(0xFF, 0xF4, 0xBF, 0x4F);
    private static readonly SolidColorBrush Green  = Freeze(0xFF, 0x50, 0xFA, 0x7B);
    private static readonly SolidColorBrush Red    = Freeze(0xFF, 0xFF, 0x55, 0x55);

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or non-state value falls back to the same gray as an unknown state instead of
        // throwing.
        if (value is not MeshConnState s) return Gray;
        return s switch
        {
            MeshConnState.Connecting => Yellow,
            MeshConnState.Connected  => Green,
            MeshConnState.Error      => Red,
            _                        => Gray,
        };
    }

    /// <summary>
    /// Only one-way bindings work; a binding that writes back to the source throws here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static SolidColorBrush Freeze(byte a, byte r, byte g, byte b)
    {
        var br = new SolidColorBrush(Color.FromArgb(a, r, g, b));
        // A frozen brush is read-only, so it can also be used from threads other than the one that
        // created it.
        br.Freeze();
        return br;
    }
}
