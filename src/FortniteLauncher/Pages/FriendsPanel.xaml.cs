/*
 * Drives a pop-up friends panel with a friends list, requests, blocks, add-by-name search and a
 * one-to-one chat, all loaded through DorvirexApi with the stored email and password sent on every
 * call. Three DispatcherTimers keep it live: the friends list polls every 15 seconds while the
 * panel is open, the open chat polls every 4 seconds, and the search runs once typing has paused
 * for 400 ms. Every friend action ends by reloading the list. The _peer field ties the chat view,
 * its timer and any in-flight replies together, so that replies for a chat no longer shown are
 * dropped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Newtonsoft.Json.Linq;
using Windows.System;

namespace FortniteLauncher.Pages
{
    public sealed partial class FriendsPanel : UserControl
    {
        /// <summary>
        /// Set while a friends refresh is awaiting the server; a refresh started from a timer tick
        /// or an action during that time returns at once instead of overlapping, and its changes
        /// appear on the next run.
        /// </summary>
        private bool _refreshing;

        /// <summary>
        /// Read from settings on every use, so changed credentials apply to the next request; a
        /// null setting is sent as an empty string.
        /// </summary>
        private static string Email => GlobalSettings.Options.Email ?? "";
        private static string Password => GlobalSettings.Options.Password ?? "";

        private static Brush Res(string key) => (Brush)Application.Current.Resources[key];

        /// <summary>
        /// Runs only between OpenPanel and ClosePanel; each tick reloads the whole list.
        /// </summary>
        private readonly DispatcherTimer _friendsTimer = new() { Interval = TimeSpan.FromSeconds(15) };
        private readonly DispatcherTimer _chatTimer = new() { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// Restarted on each keystroke in AddBox, so it fires only after 400 ms with no typing; its
        /// tick stops it first so the search runs once per pause.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

        /// <summary>
        /// Id of the friend whose chat is open, or empty when the list is shown; RefreshChat and
        /// SendMessage compare against it to drop stale replies.
        /// </summary>
        private string _peer = "";
        private string _peerName = "";

        public FriendsPanel()
        {
            InitializeComponent();

            // tell WinUI this card floats above everything
            PanelRoot.Shadow = new ThemeShadow();
            // The Z offset lifts the card so the ThemeShadow set above is drawn beneath it.
            PanelRoot.Translation = new System.Numerics.Vector3(0, 0, 24);

            _friendsTimer.Tick += async (_, _) => await RefreshFriends();
            _chatTimer.Tick += async (_, _) => await RefreshChat();
            _searchTimer.Tick += async (_, _) => { _searchTimer.Stop(); await RunSearch(); };
        }

        /// <summary>
        /// Open state is read from Visibility, so RefreshFriends also stops doing work once the
        /// panel is collapsed.
        /// </summary>
        public bool IsOpen => Visibility == Visibility.Visible;

        public void Toggle()
        {
            if (IsOpen) ClosePanel();
            else OpenPanel();
        }

        /// <summary>
        /// Always starts on the list view, with the chat timer stopped, and loads at once rather
        /// than waiting 15 seconds for the first tick.
        /// </summary>
        public void OpenPanel()
        {
            Visibility = Visibility.Visible;
            ShowList();
            _friendsTimer.Start();
            _ = RefreshFriends();
        }

        /// <summary>
        /// Stops all three timers, so nothing polls the server while the panel is hidden.
        /// </summary>
        public void ClosePanel()
        {
            Visibility = Visibility.Collapsed;
            _friendsTimer.Stop();
            _chatTimer.Stop();
            _searchTimer.Stop();
        }

        /// <summary>
        /// A null, empty or relative URL gives no image instead of throwing.
        /// </summary>
        private static ImageSource? AvatarOf(string? url)
            => Uri.TryCreate(url, UriKind.Absolute, out var uri) ? new BitmapImage(uri) : null;

        // ---- friends list -------------------------------------------------

        private async Task RefreshFriends()
        {
            // Skips when another refresh is in flight or the panel is closed; a null reply or a
            // status other than "Success" leaves the current lists as they are.
            if (_refreshing || !IsOpen) return;
            _refreshing = true;
            try
            {
                var data = await DorvirexApi.GetFriends(Email, Password);
                if (data == null || (string?)data["status"] != "Success") return;

                // Maps friend id to unread message count; a missing object means no unread
                // messages at all.
                var unread = data["unread"] as JObject ?? new JObject();
                int unreadTotal = 0;

                // Builds one row for any of the four groups; kind decides which action buttons
                // show and what status line is written.
                FriendPerson Person(JToken p, string kind)
                {
                    string activity = (string?)p["activity"] ?? "offline";
                    var f = new FriendPerson
                    {
                        Id = (string?)p["id"] ?? "",
                        Name = (string?)p["name"] ?? "?",
                        Avatar = AvatarOf((string?)p["skin"]),
                    };

                    switch (kind)
                    {
                        case "incoming": f.IncomingVisibility = Visibility.Visible; f.ActivityText = "Wants to be friends"; break;
                        case "outgoing": f.OutgoingVisibility = Visibility.Visible; f.ActivityText = "Request sent"; break;
                        case "blocked": f.BlockedVisibility = Visibility.Visible; f.ActivityText = "Blocked"; break;
                        default:
                            f.FriendVisibility = Visibility.Visible;
                            f.ActivityText = activity == "lobby" ? "In lobby" : activity == "in_match" ? "In match" : "Offline";
                            break;
                    }

                    // Green for lobby, yellow for in match, faint for anything else, including
                    // unknown activity values.
                    f.DotBrush = activity == "lobby" ? Res("GreenBrush") : activity == "in_match" ? Res("YellowBrush") : Res("FaintBrush");
                    // Only accepted friends show a dot, and not when offline. A missing activity
                    // counts as offline.
                    if (kind == "friend" && activity != "offline") f.DotVisibility = Visibility.Visible;
                    f.ActivityVisibility = string.IsNullOrEmpty(f.ActivityText) ? Visibility.Collapsed : Visibility.Visible;

                    // Request and block rows never show activity colour, whatever the server
                    // reports.
                    if (kind != "friend") f.DotBrush = Res("FaintBrush");
                    return f;
                }

                var incoming = (data["incoming"] as JArray ?? new JArray()).Select(p => Person(p, "incoming")).ToList();
                var outgoing = (data["outgoing"] as JArray ?? new JArray()).Select(p => Person(p, "outgoing")).ToList();
                var blocked = (data["blocked"] as JArray ?? new JArray()).Select(p => Person(p, "blocked")).ToList();

                // online first, then alphabetical; unread counts tallied as a side effect
                var friends = (data["friends"] as JArray ?? new JArray())
                    .Select(p =>
                    {
                        var f = Person(p, "friend");
                        // A friend missing from the unread map counts as 0. For example, 12 unread
                        // shows "9+" and 3 shows "3".
                        int n = (int?)unread[f.Id] ?? 0;
                        unreadTotal += n;
                        if (n > 0)
                        {
                            f.UnreadText = n > 9 ? "9+" : n.ToString();
                            f.UnreadVisibility = Visibility.Visible;
                        }
                        return f;
                    })
                    .OrderBy(r => r.ActivityText == "Offline")
                    .ThenBy(r => r.Name)
                    .ToList();

                IncomingList.ItemsSource = incoming;
                OutgoingList.ItemsSource = outgoing;
                BlockedList.ItemsSource = blocked;
                FriendsList.ItemsSource = friends;

                // The requests header covers both incoming and outgoing lists, so it hides only
                // when both are empty.
                RequestsHeader.Visibility = (incoming.Count + outgoing.Count) > 0 ? Visibility.Visible : Visibility.Collapsed;
                BlockedHeader.Visibility = blocked.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                EmptyFriends.Visibility = friends.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

                // The badge counts unread messages plus pending incoming requests: friends with 3
                // and 12 unread and 2 incoming requests give 17.
                MainWindow.SetFriendsBadge(unreadTotal + incoming.Count);
            }
            finally { _refreshing = false; }
        }

        // ---- add friend ---------------------------------------------------

        private void AddBoxChanged(object sender, TextChangedEventArgs e)
        {
            _searchTimer.Stop();
            _searchTimer.Start();
        }

        private async Task RunSearch()
        {
            // Fewer than 2 characters after trimming clears the results instead of searching.
            string q = AddBox.Text.Trim();
            if (q.Length < 2)
            {
                SearchResults.ItemsSource = null;
                return;
            }

            var data = await DorvirexApi.SearchPlayers(Email, Password, q);
            // A reply for text that has changed since is dropped; the newer text has its own search.
            if (AddBox.Text.Trim() != q) return;
            // A null reply or one without results shows an empty list.
            var results = (data?["results"] as JArray ?? new JArray())
                .Select(r => new FriendPerson
                {
                    Id = (string?)r["id"] ?? "",
                    Name = (string?)r["name"] ?? "?",
                })
                .ToList();
            SearchResults.ItemsSource = results;
        }

        /// <summary>
        /// An empty text hides the hint; bad hints are red and the others yellow.
        /// </summary>
        private void Hint(string text, bool bad = false)
        {
            AddHint.Text = text;
            AddHint.Foreground = bad ? Res("RedBrush") : Res("YellowBrush");
            AddHint.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private async void AddBoxKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter) await AddByName();
        }

        /// <summary>
        /// Search-result buttons carry the player id in Tag; a button with no string id falls back
        /// to the typed name.
        /// </summary>
        private async void AddClicked(object sender, RoutedEventArgs e)
        {
            // from a search result (has its own id) ...
            if (sender is FrameworkElement fe && fe.Tag is string id && !string.IsNullOrEmpty(id))
            {
                await DoFriendAdd(id, "id");
                return;
            }
            // ... or the typed name
            await AddByName();
        }

        private async Task AddByName()
        {
            string name = AddBox.Text.Trim();
            if (name.Length < 2) { Hint("Type a player name first.", true); return; }
            await DoFriendAdd(name, "name");
        }

        /// <summary>
        /// The server status picks the hint; a null reply is treated as "error" and gets the
        /// generic failure message.
        /// </summary>
        private async Task DoFriendAdd(string value, string how)
        {
            var data = await DorvirexApi.FriendAdd(Email, Password, value);
            string status = (string?)data?["status"] ?? "error";
            switch (status)
            {
                case "accepted": Hint("You're friends now!"); break;
                case "requested": Hint("Friend request sent."); break;
                case "not_found": Hint("No player by that name.", true); break;
                case "blocked": Hint("Can't add — one of you has the other blocked.", true); break;
                case "self": Hint("That's you.", true); break;
                default: Hint("Couldn't add them right now.", true); break;
            }

            // The input and results are cleared only when the add went through, so a failed name
            // can be corrected.
            if (status == "accepted" || status == "requested")
            {
                AddBox.Text = "";
                SearchResults.ItemsSource = null;
            }
            // Reloads so an accepted friend or a sent request shows up; this is skipped if a
            // refresh is already running.
            await RefreshFriends();
        }

        // ---- request / friend actions ------------------------------------

        private async void AcceptClicked(object sender, RoutedEventArgs e)
            => await DoFriendAdd(((FrameworkElement)sender).Tag!.ToString()!, "id");

        /// <summary>
        /// Declining an incoming request uses the same "remove" action as removing a friend.
        /// </summary>
        private async void DeclineClicked(object sender, RoutedEventArgs e)
        {
            await DorvirexApi.FriendAction(Email, Password, "remove", ((FrameworkElement)sender).Tag!.ToString()!);
            await RefreshFriends();
        }

        private async void RemoveClicked(object sender, RoutedEventArgs e)
        {
            await DorvirexApi.FriendAction(Email, Password, "remove", ((FrameworkElement)sender).Tag!.ToString()!);
            await RefreshFriends();
        }

        private async void BlockClicked(object sender, RoutedEventArgs e)
        {
            await DorvirexApi.FriendAction(Email, Password, "block", ((FrameworkElement)sender).Tag!.ToString()!);
            await RefreshFriends();
        }

        private async void UnblockClicked(object sender, RoutedEventArgs e)
        {
            await DorvirexApi.FriendAction(Email, Password, "unblock", ((FrameworkElement)sender).Tag!.ToString()!);
            await RefreshFriends();
        }

        // ---- chat ---------------------------------------------------------

        private void CloseClicked(object sender, RoutedEventArgs e) => ClosePanel();

        /// <summary>
        /// Name, status and avatar come from the friends list currently bound; if the id is no
        /// longer there, the chat opens as "Friend" with no status or avatar.
        /// </summary>
        private void MessageClicked(object sender, RoutedEventArgs e)
        {
            string id = (string)((FrameworkElement)sender).Tag!;
            var friend = (FriendsList.ItemsSource as List<FriendPerson>)?.FirstOrDefault(r => r.Id == id);
            OpenChat(id, friend?.Name ?? "Friend", friend?.ActivityText ?? "", friend?.Avatar);
        }

        /// <summary>
        /// Stopping the chat timer here means only the list timer polls while the list is shown.
        /// </summary>
        private void ShowList()
        {
            ChatView.Visibility = Visibility.Collapsed;
            ListView.Visibility = Visibility.Visible;
            _chatTimer.Stop();
            // Clearing the peer turns any chat refresh still pending into a no-op (see RefreshChat).
            _peer = "";
        }

        /// <summary>
        /// _peer must be set before RefreshChat runs, because RefreshChat reads it to choose whose
        /// messages to load.
        /// </summary>
        private void OpenChat(string peer, string name, string activity, ImageSource? avatar)
        {
            _peer = peer;
            _peerName = name;
            ChatName.Text = name;
            ChatActivity.Text = activity;
            ChatAvatar.ImageSource = avatar;

            ListView.Visibility = Visibility.Collapsed;
            ChatView.Visibility = Visibility.Visible;
            _chatTimer.Start();
            _ = RefreshChat();
        }

        /// <summary>
        /// The peer is copied before awaiting so the reply can be checked against whatever chat is
        /// open when it arrives.
        /// </summary>
        private async Task RefreshChat()
        {
            string peer = _peer;
            if (string.IsNullOrEmpty(peer)) return;

            var data = await DorvirexApi.GetMessages(Email, Password, peer);
            // A reply for a chat that was closed or switched meanwhile is dropped.
            if (peer != _peer) return;
            if (data == null || (string?)data["status"] != "Success") return;

            // The whole message list is rebuilt on each poll; own messages go right on yellow
            // bubbles and the others go left.
            var msgs = (data["messages"] as JArray ?? new JArray())
                .Select(m =>
                {
                    bool mine = (bool?)m["mine"] == true;
                    return new ChatRow
                    {
                        Text = (string?)m["text"] ?? "",
                        Align = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                        Bubble = mine ? Res("YellowBrush") : Res("Panel2Brush"),
                        Ink = mine ? new SolidColorBrush(Windows.UI.Color.FromArgb(255, 26, 20, 5)) : Res("InkBrush"),
                    };
                })
                .ToList();
            ChatList.ItemsSource = msgs;

            // pin to the latest message
            ChatScroll.UpdateLayout();
            // UpdateLayout first, so ScrollableHeight includes the rows just bound; the final true
            // skips the scroll animation.
            ChatScroll.ChangeView(null, ChatScroll.ScrollableHeight, null, true);
        }

        /// <summary>
        /// Does nothing with blank text or no open chat; the box is cleared before the request, so
        /// a second Enter cannot resend the same text.
        /// </summary>
        private async void SendMessage()
        {
            string text = ChatBox.Text.Trim();
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(_peer)) return;

            string peer = _peer;
            ChatBox.Text = "";
            var data = await DorvirexApi.SendMessage(Email, Password, peer, text);
            // A failed send puts the text back for a retry, unless another chat is open by now.
            if ((string?)data?["status"] != "Success" && peer == _peer && ChatBox.Text.Length == 0)
                ChatBox.Text = text;
            // Reloads whichever chat is open now, so the sent message appears without waiting for
            // the 4-second tick.
            await RefreshChat();
        }

        private void SendClicked(object sender, RoutedEventArgs e) => SendMessage();

        private void ChatKeyDown(object sender, KeyRoutedEventArgs e)
        {
            if (e.Key == VirtualKey.Enter)
            {
                // Marks Enter as handled so the key stops routing further once the message is
                // sent.
                e.Handled = true;
                SendMessage();
            }
        }

        /// <summary>
        /// Reloads the list on return so unread counts read during the chat are brought up to date.
        /// </summary>
        private void BackClicked(object sender, RoutedEventArgs e)
        {
            ShowList();
            _ = RefreshFriends();
        }

    }
}
