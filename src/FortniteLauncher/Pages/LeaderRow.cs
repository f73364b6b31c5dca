/*
 * Turns each leaderboard JSON entry into a display row of formatted text and brushes, so a bound
 * view can color the top three ranks and mark the current player's row.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using Newtonsoft.Json.Linq;

namespace FortniteLauncher.Pages;

public sealed class LeaderRow {
    public string Name { get; set; }
    public string RankText { get; set; }
    public string WinsText { get; set; }
    public string LevelText { get; set; }
    public string TierText { get; set; }
    public Brush RankBrush { get; set; }
    public Brush RowBackground { get; set; }
    public Visibility MeVisibility { get; set; }

    /// <summary>
    /// Ranks 1 to 3 get medal colors and all others get Plain; the static brushes are shared by
    /// every row.
    /// </summary>
    private static readonly Brush Gold = new SolidColorBrush(Color.FromArgb(255, 255, 210, 63));
    private static readonly Brush Silver = new SolidColorBrush(Color.FromArgb(255, 214, 222, 240));
    private static readonly Brush Bronze = new SolidColorBrush(Color.FromArgb(255, 224, 163, 107));
    private static readonly Brush Plain = new SolidColorBrush(Color.FromArgb(255, 159, 176, 208));
    private static readonly Brush MeRow = new SolidColorBrush(Color.FromArgb(255, 22, 34, 63));
    private static readonly Brush NoRow = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));

    public static LeaderRow From(JToken Json, int Rank, string Me) {
        string PlayerName = (string)Json["name"] ?? "";
        // A null or empty Me never matches, so nameless entries are not marked; the comparison
        // ignores case, so "Ace" matches "ace".
        bool Mine = !string.IsNullOrEmpty(Me) && string.Equals(PlayerName, Me, StringComparison.OrdinalIgnoreCase);
        // Missing wins default to 0 and missing level or tier to 1; N0 groups digits, so 12345
        // becomes "12,345" under en-US.
        return new LeaderRow {
            Name = PlayerName,
            RankText = Rank.ToString(),
            WinsText = ((int?)Json["wins"] ?? 0).ToString("N0"),
            LevelText = ((int?)Json["level"] ?? 1).ToString(),
            TierText = ((int?)Json["tier"] ?? 1).ToString(),
            RankBrush = Rank == 1 ? Gold : Rank == 2 ? Silver : Rank == 3 ? Bronze : Plain,
            RowBackground = Mine ? MeRow : NoRow,
            MeVisibility = Mine ? Visibility.Visible : Visibility.Collapsed
        };
    }
}
