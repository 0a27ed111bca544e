/*
 * Immutable records holding titled groups of history points, each a date and value kept as
 * strings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace TwitchBotApp.Windows;

public sealed record HistoryPointItem(string Date, string Value);
public sealed record StreamsChartsHistoryGroup(string Title, IReadOnlyList<HistoryPointItem> Points);
