/*
 * Plain data holders for the friends panel. FriendPerson carries one person's display values and a
 * visibility flag for each part of a row, while ChatRow carries one message's text, colours and
 * side. Every visibility starts collapsed, so a row shows only the parts that are set.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.UI;

namespace FortniteLauncher.Pages;

// One person in the lists.
public class FriendPerson
{
    public string Id = "";

    public ImageSource Avatar;
    public Brush DotBrush;
    public string Name = "";
    public string ActivityText = "";
    public string UnreadText = "";
    public Visibility DotVisibility = Visibility.Collapsed;
    public Visibility ActivityVisibility = Visibility.Collapsed;
    public Visibility UnreadVisibility = Visibility.Collapsed;
    public Visibility IncomingVisibility = Visibility.Collapsed;
    public Visibility OutgoingVisibility = Visibility.Collapsed;
    public Visibility FriendVisibility = Visibility.Collapsed;
    public Visibility BlockedVisibility = Visibility.Collapsed;
}

// One line of the conversation.
public class ChatRow
{
    public string Text = "";
    public Brush Bubble;
    public Brush Ink;
    /// <summary>
    /// Messages sit on the left unless Align is set otherwise.
    /// </summary>
    public HorizontalAlignment Align = HorizontalAlignment.Left;
}
