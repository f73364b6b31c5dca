/*
 * Loads the leaderboard from the API when the page opens or retry is pressed, numbers players in
 * response order, and shows the top three on a podium with every row in a searchable list. Load
 * fills the shared row list, then calls Filter, which also reruns whenever the search text
 * changes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Newtonsoft.Json.Linq;
using System.Linq;

namespace FortniteLauncher.Pages;

public sealed partial class LeaderboardPage : Page
{
    private System.Collections.Generic.List<LeaderRow> _rows = new();

    public LeaderboardPage() => InitializeComponent();

    private async void PageLoaded(object Sender, RoutedEventArgs Event) => await Load();
    private async void Retry(object Sender, RoutedEventArgs Event) => await Load();

    private async System.Threading.Tasks.Task Load()
    {
        Loading.Visibility = Visibility.Visible;
        Loading.IsActive = true;
        ErrorPanel.Visibility = Visibility.Collapsed;
        try
        {
            JObject Body = await DorvirexApi.Get("/api/v1/leaderboard");
            string Me = GlobalSettings.Options.Username;
            int Rank = 0;
            // Rank is incremented as each element is enumerated, so the first player gets rank 1,
            // and ToList runs this exactly once; a missing "players" value yields an empty list.
            _rows = ((JArray)Body["players"] ?? new JArray())
                .Select(P => LeaderRow.From(P, ++Rank, Me)).ToList();
            PodiumList.ItemsSource = _rows.Take(3).ToList();
            Filter();
            BoardContent.Visibility = Visibility.Visible;
        }
        catch
        {
            // Any failure, including a non-array "players" value, ends here and leaves the
            // previous rows in place.
            ErrorPanel.Visibility = Visibility.Visible;
        }
        finally
        {
            Loading.IsActive = false;
            Loading.Visibility = Visibility.Collapsed;
        }
    }

    private void SearchChanged(object Sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs Event) => Filter();

    private void Filter()
    {
        string Query = SearchBox.Text?.Trim() ?? "";
        var Filtered = Query.Length == 0 ? _rows
            : _rows.Where(R => R.Name.Contains(Query, System.StringComparison.OrdinalIgnoreCase)).ToList();
        RowList.ItemsSource = Filtered;
        // The message depends on whether any rows loaded at all or only the search matched none.
        EmptyText.Text = _rows.Count == 0 ? "No wins recorded yet. Be the first." : "No players match that name.";
        EmptyText.Visibility = Filtered.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }
}
