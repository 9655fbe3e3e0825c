using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BastionFirewall.Models;

namespace BastionFirewall.Views;

/// <summary>
/// Turns the dashboard's TrafficSamples into the points of one series' line (parameter
/// "in", "out" or "blocked") on a 600×160 canvas; all series share one scale.
/// </summary>
public sealed class TrafficPointsConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        var points = new PointCollection();
        if (value is not IReadOnlyList<TrafficSample> samples || samples.Count == 0) return points;
        var max = Math.Max(1, samples.Max(s => Math.Max(s.InboundPps, Math.Max(s.OutboundPps, s.BlockedPps))));
        var step = 600.0 / Math.Max(1, samples.Count - 1);
        for (var i = 0; i < samples.Count; i++)
        {
            var v = (parameter as string) switch
            {
                "out" => samples[i].OutboundPps,
                "blocked" => samples[i].BlockedPps,
                _ => samples[i].InboundPps
            };
            points.Add(new Point(i * step, 160 - v / max * 160));
        }
        return points;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
