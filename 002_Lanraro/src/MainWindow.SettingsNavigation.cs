/*
 * Manages leaving the Settings page when it has unsaved changes, capturing keyboard shortcuts in
 * text boxes, and checking dialog and profile layouts. DeferSettingsNavigation shows a
 * Save/Discard/Cancel modal in ModalHost and holds the pending navigation as a continuation until
 * the user picks one; CloseSettingsPrompt undoes the modal state it sets. ShortcutBox keeps a
 * small listening state per box and reverts to the last accepted text on Escape or focus loss.
 * VerifySmallFixes39 changes the window Width and the Body contents, measures element positions,
 * fails checks through Ensure and passes named snapshots to a render callback.
 */
using Microsoft.Web.WebView2.Wpf;
using Microsoft.Win32;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using DataFormats = System.Windows.DataFormats;
using DragDrop = System.Windows.DragDrop;
using DragDropEffects = System.Windows.DragDropEffects;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MessageBox = System.Windows.MessageBox;
using Point = System.Windows.Point;
using TextDataFormat = System.Windows.TextDataFormat;
using WinButton = System.Windows.Controls.Button;
using WinCheckBox = System.Windows.Controls.CheckBox;
using WinEventHandler = System.EventHandler;
using WinListBox = System.Windows.Controls.ListBox;
using WinMouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using WinRoutedEventHandler = System.Windows.RoutedEventHandler;
using WinTextBox = System.Windows.Controls.TextBox;

namespace Lanraro;

public partial class MainWindow : Window
{
    /// <summary>
    /// A true return means the navigation was taken over or blocked, so the caller must not
    /// navigate; false lets it go ahead. A null settingsChanged delegate counts as "no changes",
    /// and so does a null continuation, even on Settings with edits.
    /// </summary>
    private bool DeferSettingsNavigation(Action continuation)
    {
        if (settingsApplying) { Notify("Saving settings…"); return true; }
        // The flag set below stops a second prompt from stacking while one is open.
        if (settingsPromptVisible) return true;
        if (page != "Settings" || settingsChanged?.Invoke() != true) return false;
        if (continuation == null) return false;
        Keyboard.ClearFocus();
        settingsPromptVisible = true;
        ModalHost.Children.Clear();
        ModalHost.Visibility = Visibility.Visible;
        var p = new StackPanel(); p.Children.Add(Text("Unsaved changes", 28)); p.Children.Add(Text("Save your settings before leaving?", 18, true));
        var feedback = Text("", 15, true); p.Children.Add(feedback);
        var buttons = new WrapPanel(); p.Children.Add(buttons);
        var save = Action("Save", async delegate
        {
            // Disabling the buttons during the await stops Save, Discard or Cancel from running
            // mid-save; the finally re-enables them even if the save throws.
            buttons.IsEnabled = false;
            try
            {
                // The continuation runs only when a save delegate exists and returns true;
                // otherwise the prompt stays open with the feedback text.
                if (savePendingSettings != null && await savePendingSettings()) { CloseSettingsPrompt(); continuation(); }
                else feedback.Text = "Couldn't save. Stay here and check the settings.";
            }
            finally { buttons.IsEnabled = true; }
        });
        buttons.Children.Add(save);
        // settingsChanged is cleared before the continuation, so if the continuation navigates
        // through DeferSettingsNavigation again it returns false instead of prompting a second
        // time.
        buttons.Children.Add(Action("Discard", delegate { settingsChanged = null; CloseSettingsPrompt(); ShowSettings(); continuation(); }));
        // Cancel drops the continuation, so the user stays on Settings with their edits.
        buttons.Children.Add(Action("Cancel", delegate { CloseSettingsPrompt(); }));
        var modal = new Border { Child = p, Background = Theme.Yellow, BorderBrush = Theme.Pink, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(18), Padding = new Thickness(28), MaxWidth = 510, Margin = new Thickness(24), HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        ModalHost.Children.Add(modal);
        // Other code can close this prompt through nestedModalCancel; CloseSettingsPrompt clears
        // it again.
        nestedModalCancel = CloseSettingsPrompt;
        return true;
    }

    /// <summary>
    /// Resets the modal host, the prompt flag and the cancel hook that DeferSettingsNavigation set.
    /// </summary>
    private void CloseSettingsPrompt()
    {
        ModalHost.Children.Clear(); ModalHost.Visibility = Visibility.Collapsed;
        settingsPromptVisible = false; nestedModalCancel = null;
    }

    /// <summary>
    /// previous holds the last accepted shortcut text and listening marks capture mode; each box
    /// gets its own pair through the closures.
    /// </summary>
    private WinTextBox ShortcutBox(string binding)
    {
        var box = new WinTextBox { Text = binding, IsReadOnly = true, FontSize = 19, Cursor = Cursors.Hand, Tag = "ShortcutCapture", ToolTip = "Click, then press a shortcut" };
        var previous = binding; var listening = false;
        // The first click saves the current text and suspends hotkeys; later clicks only refocus.
        // Marking the event handled keeps the read-only box from handling the click itself.
        box.PreviewMouseLeftButtonDown += (_, e) => { if (!listening) { previous = box.Text; listening = true; hotkeys?.Suspend(); box.Text = "Press a key…"; } box.Focus(); e.Handled = true; };
        box.PreviewKeyDown += (_, e) =>
        {
            if (!listening) return;
            e.Handled = true;
            // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
            // arrives as System with SystemKey F.
            var key = e.Key == Key.System ? e.SystemKey : e.Key;
            if (key == Key.Escape) { box.Text = previous; listening = false; ApplyKeys(); return; }
            // Presses of a modifier key alone are ignored, so the user can hold Ctrl and then
            // press the main key.
            if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
            var mods = Keyboard.Modifiers;
            // Modifiers always come in the order Ctrl, Alt, Shift, Win, then the Key name, for
            // example holding Shift and Ctrl and pressing K gives "Ctrl+Shift+K".
            var value = (mods.HasFlag(ModifierKeys.Control) ? "Ctrl+" : "") + (mods.HasFlag(ModifierKeys.Alt) ? "Alt+" : "") + (mods.HasFlag(ModifierKeys.Shift) ? "Shift+" : "") + (mods.HasFlag(ModifierKeys.Windows) ? "Win+" : "") + key;
            // If Hotkeys.Parse throws ArgumentException, listening stays on and previous is
            // unchanged, so Escape or focus loss still restores the last valid shortcut. On
            // success, clearing focus raises LostKeyboardFocus, which calls ApplyKeys.
            try { Hotkeys.Parse(value); box.Text = value; previous = value; listening = false; Keyboard.ClearFocus(); }
            catch (ArgumentException) { box.Text = "Choose a valid key"; }
        };
        // Losing focus mid-capture restores the previous text, and ApplyKeys runs on every focus
        // loss.
        box.LostKeyboardFocus += (_, _) => { if (listening) { box.Text = previous; listening = false; } ApplyKeys(); };
        return box;
    }

    private async Task VerifySmallFixes39(Action<FrameworkElement, string> render)
    {
        // The restore prompt must offer a Confirm button and no Delete button; Cancel must then
        // complete the confirm task with false.
        var restoreCancel = Confirm("Restore your previous library?", "Both data folders stay intact.", "Confirm");
        await Task.Delay(200);
        var restoreButtons = Descendants<WinButton>(ModalHost).ToArray();
        Ensure(restoreButtons.Any(b => b.ToolTip?.ToString() == "Confirm") && !restoreButtons.Any(b => b.ToolTip?.ToString() == "Delete"), "Restore dialog has a destructive label.");
        render((FrameworkElement)Content, "restore-confirm");
        restoreButtons.Single(b => b.ToolTip?.ToString() == "Cancel").RaiseEvent(new RoutedEventArgs(WinButton.ClickEvent));
        Ensure(!await restoreCancel, "Restore cancellation did not cancel.");
        // A second prompt checks that clicking Confirm completes with true.
        var restoreConfirm = Confirm("Restore your previous library?", "Both data folders stay intact.", "Confirm");
        Descendants<WinButton>(ModalHost).Single(b => b.ToolTip?.ToString() == "Confirm").RaiseEvent(new RoutedEventArgs(WinButton.ClickEvent));
        Ensure(await restoreConfirm, "Restore confirmation did not confirm.");
        // The clip prompt must keep its Delete label; it is dismissed and awaited so the task
        // finishes before the layout checks.
        var clipCancel = Confirm("Delete this clip?", "Original tracks will be removed.", "Delete");
        Ensure(Descendants<WinButton>(ModalHost).Any(b => b.ToolTip?.ToString() == "Delete"), "Clip deletion label changed.");
        DismissModal(); await clipCancel;
        // At each width the status must start right of the name and stay inside the card, with 1px
        // tolerance.
        foreach (var width in new[] { 900, 1600 })
        {
            Width = width;
            var account = new Account { Username = "Preview", DisplayName = "Preview", StatusText = "جاهزين نلعب اليوم؟", StatusStyle = 1, StatusFont = "Arial", Bio = "Player profile" };
            var card = ChatProfileCard39(account, null);
            Body.Children.Clear(); Body.Children.Add(card);
            await Task.Delay(120); UpdateLayout();
            var status = Descendants<ComicStatus>(card).Single();
            var name = Descendants<FixedProfileName>(card).Single();
            var statusPosition = status.TranslatePoint(new Point(), card);
            var namePosition = name.TranslatePoint(new Point(), card);
            Ensure(statusPosition.X > namePosition.X && statusPosition.X + status.ActualWidth <= card.ActualWidth + 1 && statusPosition.Y + status.ActualHeight <= card.ActualHeight + 1, "Search status is outside its profile card.");
            render((FrameworkElement)Content, "search-status-" + width);
        }
        foreach (var width in new[] { 1600, 900 })
        {
            // At 1600 the message column must start past the profile column's right edge with tops
            // within 40px; at 900 it must start below the profile column.
            Width = width; Body.Children.Clear(); var detail = new StackPanel(); Body.Children.Add(detail);
            var (profileColumn, messageColumn) = FriendConversation39(detail);
            profileColumn.Children.Add(ChatProfileCard39(new Account { Username = "Preview", DisplayName = "Preview", StatusText = "Ready to play" }, 480));
            messageColumn.Children.Add(Text("Messages", 22));
            messageColumn.Children.Add(new ScrollViewer { Height = 300, Content = Text("Preview: Ready to play?", 18) });
            messageColumn.Children.Add(new WinTextBox { Text = "Type a message", FontSize = 18 });
            await Task.Delay(150); UpdateLayout();
            var left = profileColumn.TranslatePoint(new Point(), detail); var right = messageColumn.TranslatePoint(new Point(), detail);
            if (width == 1600) Ensure(right.X >= left.X + profileColumn.ActualWidth && Math.Abs(right.Y - left.Y) < 40, "Chat is not beside profile.");
            else Ensure(right.Y >= left.Y + profileColumn.ActualHeight, "Narrow chat does not wrap below profile.");
            render((FrameworkElement)Content, "conversation-" + width);
        }
        Width = 1600;
        // Five status styles at two card widths give ten cards to measure.
        foreach (var status in new[] { 0, 1, 2, 4, 7 })
        {
            foreach (var cardWidth in new[] { 420d, 820d })
            {
            var person = new Account { Username = "sampleuser", DisplayName = "SAMPLEUSER", StatusText = "ان شاء الله البرنامج هادي", StatusStyle = status, StatusFont = "Arial", Bio = "\"Fall. You are alone, child. There is only darkness for you, and only death for your people.\nI am the end, and I have come for you, Finn.\"\n-The Lion" };
            var card = BuildProfileCard(person, true, cardWidth);
            Body.Children.Clear(); Body.Children.Add(card);
            await Task.Delay(120); UpdateLayout();
            var statusBox = Descendants<ComicStatus>(card).Single();
            var textRow = (FrameworkElement)VisualTreeHelper.GetParent(statusBox);
            var rowPoint = statusBox.TranslatePoint(new Point(), textRow);
            // The status must fit vertically inside its parent row, with 0.1px tolerance.
            Ensure(rowPoint.Y >= -.1 && rowPoint.Y + statusBox.ActualHeight <= textRow.ActualHeight + .1, "Editable profile status is clipped above its row.");
            var point = statusBox.TranslatePoint(new Point(), card);
            Ensure(point.X >= 0 && point.Y >= 0 && point.X + statusBox.ActualWidth <= card.ActualWidth + 1, "Editable status leaves the card.");
            var name = Descendants<FixedProfileName>(card).Single();
            var bio = name;
            var namePoint = name.TranslatePoint(new Point(), card);
            var bioPoint = bio.TranslatePoint(new Point(), card);
            // The status bottom must be at or above the name's top, within 1px.
            Ensure(point.Y + statusBox.ActualHeight <= bioPoint.Y + 1, "Status is below its requested position above the name.");
            var userName = Descendants<TextBlock>(card).Single(t => t.Text == "@sampleuser");
            var userPoint = userName.TranslatePoint(new Point(), card);
            // The gap is the username top minus the name bottom; a name at Y 40 with height 30 and
            // a username at Y 74 gives 4, which is within the allowed 0–8.
            var nameGap = userPoint.Y - (namePoint.Y + name.ActualHeight);
            render((FrameworkElement)Content, "spacing-debug-" + cardWidth);
            Ensure(nameGap is >= 0 and <= 8, "Name and username have excessive spacing: " + nameGap + " nameHeight=" + name.ActualHeight + " nameY=" + namePoint.Y + " userY=" + userName.TranslatePoint(new Point(), card).Y);
            var bodyText = Descendants<TextBlock>(card).Single(t => t.Text == person.Bio);
            // The bottom of the multiline bio must sit at least 20px above the card's bottom edge.
            var lowest = bodyText.TranslatePoint(new Point(0, bodyText.ActualHeight), card);
            Ensure(lowest.Y <= card.ActualHeight - 20, "Multiline biography leaves the profile card.");
            // Only style 0 gets an editable-status snapshot at each card width.
            if (status == 0) render((FrameworkElement)Content, "editable-status-" + cardWidth);
            }
        }
    }
}
