/*
 * Keeps the main window's chat list scrolled to the newest message and sends a chat message on
 * Enter, both through the MainViewModel in DataContext.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using RemoteSupport.Client.ViewModels;

namespace RemoteSupport.Client.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Must run before FindControl, which looks up controls created by the loaded markup.
        InitializeComponent();

        // Auto-scroll ChatList to bottom when new messages arrive
        var chatList = this.FindControl<ListBox>("ClientChatList");
        DataContextChanged += (_, _) =>
        {
            if (DataContext is MainViewModel vm && chatList != null)
                vm.ChatMessages.CollectionChanged += (_, _) =>
                {
                    // Removing or clearing messages also raises the event, and Count - 1 would
                    // then be -1.
                    if (vm.ChatMessages.Count > 0)
                        chatList.ScrollIntoView(vm.ChatMessages[vm.ChatMessages.Count - 1]);
                };
        };
    }

    /// <summary>Handle Enter keypress in the chat box to send a message.</summary>
    private void OnChatInputKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (DataContext is MainViewModel vm)
            {
                vm.SendChatMessageCommand.Execute(null);
                // Enter stops routing only when a MainViewModel handled it, and passes on
                // otherwise.
                e.Handled = true;
            }
        }
    }
}
