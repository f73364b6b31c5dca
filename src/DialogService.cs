using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

/// <summary>
/// Dialogs on the main window. WinUI allows one open at a time, so they queue; until the window
/// exists they do nothing.
/// </summary>
internal class DialogService
{
    private static readonly SemaphoreSlim OneAtATime = new(1, 1);

    public static async Task ShowSimpleDialog(string Content, string Title)
    {
        await Show(() => new ContentDialog { Title = Title, Content = Content, CloseButtonText = "OK" });
    }

    public static async Task<bool> YesOrNoDialog(string Content, string Title)
    {
        ContentDialogResult Result = await Show(() => new ContentDialog
        {
            Title = Title,
            Content = Content,
            PrimaryButtonText = "Yes",
            CloseButtonText = "No",
            DefaultButton = ContentDialogButton.Primary
        });

        return Result == ContentDialogResult.Primary;
    }

    /// <summary>Null when the dialog is dismissed.</summary>
    public static async Task<string> TextInputDialog(string Title, string Content, string Placeholder, string PrimaryText)
    {
        TextBox Input = null;
        ContentDialogResult Result = await Show(() =>
        {
            Input = new TextBox { PlaceholderText = Placeholder };
            StackPanel Body = new() { Spacing = 12 };
            Body.Children.Add(new TextBlock { Text = Content, TextWrapping = TextWrapping.Wrap });
            Body.Children.Add(Input);
            return new ContentDialog
            {
                Title = Title,
                Content = Body,
                PrimaryButtonText = PrimaryText,
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Primary
            };
        });

        return Result == ContentDialogResult.Primary ? Input.Text.Trim() : null;
    }

    private static async Task<ContentDialogResult> Show(Func<ContentDialog> Create)
    {
        if (GlobalSettings.Windows == null)
            return ContentDialogResult.None;

        await OneAtATime.WaitAsync();
        try
        {
            XamlRoot Root = GlobalSettings.Windows.Content?.XamlRoot;
            if (Root == null)
                return ContentDialogResult.None;

            ContentDialog Dialog = Create();
            Dialog.XamlRoot = Root;
            return await Dialog.ShowAsync();
        }
        finally
        {
            OneAtATime.Release();
        }
    }
}
