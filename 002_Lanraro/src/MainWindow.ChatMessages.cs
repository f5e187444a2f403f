/*
 * Runs one direct-message conversation inside the main window, and opens chats from notifications.
 * LoadMessages fetches messages newer than the highest id seen, adds a bubble for each id not yet
 * shown, and posts a read marker. SendMessage snapshots and clears the draft, shows a placeholder
 * bubble at once, then hands off to DeliverChat. DeliverChat uploads any image, posts the message
 * and replaces the placeholder with a reload. The busy and sending flags keep fetches and sends
 * from overlapping, and draftVersion tells DeliverChat whether a failed send may put the draft
 * back.
 */
using System.Net.Http;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using Lanraro;
using WinForms = System.Windows.Forms;
using Medias = System.Windows.Media;
using Point = System.Windows.Point;
using Microsoft.Web.WebView2.Core;
using NAudio.Wave;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;

using Clipboard = System.Windows.Clipboard;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;

namespace Lanraro;

public partial class MainWindow : System.Windows.Window
{
    private sealed partial class ChatSession
    {
    /// <summary>
    /// Fetches messages with ids above last; with wait set, the query adds wait=1 to the request.
    /// Returns at once while an earlier load is still running or the session is closed.
    /// </summary>
    internal async Task LoadMessages(bool wait)
    {
        if (!IsOpen() | busy) return;
        busy = true;
        try
        {
            MessagePage page = await owner.ReadChat64(user, $"/social/messages/{Uri.EscapeDataString(person.Username)}?after={last}{(wait ? "&wait=1" : "")}", liveCancel53.Token);
            // The session can close during the await, so it is checked again before any control is
            // touched.
            if (!IsOpen()) return;
            foreach (DirectMessage message in page.Messages)
            {
                // last keeps the highest id seen even for duplicates, so the next fetch starts
                // after it. shown skips ids already drawn, such as a message returned both by a
                // waiting fetch and by the reload after a send.
                last = Math.Max(last, message.Id);
                if (!shown.Add(message.Id)) continue;
                var body = new StackPanel();
                // The header reads You when the sender matches the signed-in user, ignoring case;
                // otherwise it shows the peer's name.
                body.Children.Add(owner.Text(message.Sender.Equals(user, StringComparison.OrdinalIgnoreCase) ? "You" : PersonName(person), 14, true));
                if (message.Body.Length > 0) body.Children.Add(owner.Text(message.Body, 17, false));
                // The media loads in the background into an empty Border that is already in place,
                // so bubble order stays fixed while the image arrives.
                if (message.Attachment != null) { var media = new Border(); body.Children.Add(media); _ = LoadMedia(media, message.Attachment); }
                body.Children.Add(owner.Text(DateTimeOffset.FromUnixTimeMilliseconds(message.Created).ToLocalTime().ToString("HH:mm"), 11, true));
                messages.Children.Add(new Border { Child = body, Padding = new Thickness(12), CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Medias.Color.FromRgb(47, 36, 57)), Margin = new Thickness(0, 0, 0, 10) });
            }
            if (page.Messages.Count > 0) scroll.ScrollToEnd();
            // A read marker goes out only while the window is active and something past lastRead
            // has arrived. For example, with last 42 and lastRead 40 the server is told 42,
            // lastRead becomes 42 and the friend's unread mark is cleared.
            if (owner.IsActive && last > lastRead)
            {
                await owner.SendChat64(user, "/social/read", new { peer = person.Username, last });
                lastRead = last;
                owner.ClearUnreadFriend61(person.Username);
                // In test mode with a read probe set, the notification refresh is skipped.
                if (!owner.testMode || owner.chatReadProbe64 == null) owner.RefreshSocialNotifications();
            }
            // Status is left alone while a send is in flight, so its Sending text is not wiped.
            if (!sending) status.Text = "";
        }
        catch (Exception ex)
        {
            Store.Log("Chat: " + ex.Message);
            // Errors are logged and shown to the user; the caller tries again by calling once
            // more, and finally clears busy in both cases.
            if (IsOpen()) status.Text = "Messages unavailable. Retrying…";
        }
        finally { busy = false; }
    }

    /// <summary>
    /// Captures the trimmed and raw text, the chosen image, any finished upload and the client id
    /// before the draft is cleared, so later typing cannot change what is delivered. A pending id
    /// kept from an earlier failed send is reused; otherwise a new one is made.
    /// </summary>
    internal async Task SendMessage()
    {
        // Nothing is sent during another send, or when the text is blank and no image is chosen.
        if (sending || input.Text.Trim().Length == 0 && chosenImage == null) return;
        var snapshot = new ChatSendSnapshot64 { Text = input.Text.Trim(), OriginalText = input.Text, File = chosenImage, Uploaded = uploadedImage, ClientId = pendingId ?? Guid.NewGuid().ToString("N") };
        input.Clear();
        chosenImage = null;
        uploadedImage = null;
        pendingId = null;
        // Bumping draftVersion and storing it in the snapshot marks the moment of clearing;
        // DeliverChat compares against it on failure.
        draftVersion++;
        snapshot.ClearedVersion = draftVersion;
        ShowAttachment();
        // This tagged bubble echoes the message right away and is removed once the server accepts
        // it.
        var optimistic = new Border { Tag = "ChatOptimistic64", Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 10), CornerRadius = new CornerRadius(12), Background = new SolidColorBrush(Medias.Color.FromRgb(47, 36, 57)) };
        var echo = new StackPanel();
        echo.Children.Add(owner.Text("You", 13, true));
        if (snapshot.Text.Length > 0) echo.Children.Add(owner.Text(snapshot.Text, 17, false));
        if (snapshot.File != null)
        {
            var preview = owner.ProfileImage(snapshot.File);
            preview.Height = 90;
            preview.MaxWidth = 180;
            preview.Stretch = Stretch.Uniform;
            echo.Children.Add(preview);
        }
        optimistic.Child = echo;
        messages.Children.Add(optimistic);
        scroll.ScrollToEnd();
        await DeliverChat(snapshot, optimistic, echo, true);
    }

    /// <summary>
    /// Sends one snapshot. restoreDraft is true on the first try from SendMessage and false when
    /// called from the Retry button.
    /// </summary>
    private async Task DeliverChat(ChatSendSnapshot64 snapshot, Border optimistic, StackPanel echo, bool restoreDraft)
    {
        // A completed snapshot is never sent twice, and only one send runs at a time.
        if (sending || snapshot.Complete) return;
        sending = true;
        send.IsEnabled = false;
        // On a retry, the earlier Retry button and failure text are removed from the echo before
        // trying again.
        var oldPrompt = echo.Children.OfType<System.Windows.Controls.Button>().FirstOrDefault(); if (oldPrompt != null) echo.Children.Remove(oldPrompt);
        var oldError = echo.Children.OfType<TextBlock>().FirstOrDefault(t => Equals(t.Tag, "ChatSendFailure64")); if (oldError != null) echo.Children.Remove(oldError);
        try
        {
            status.Text = "Sending…";
            // The image is uploaded only once; the stored result is reused if the post then fails
            // and is retried.
            if (snapshot.File != null && snapshot.Uploaded == null) { snapshot.Uploaded = await owner.UploadChat64(user, snapshot.File, peer); }
            await owner.SendChat64(user, $"/social/messages/{Uri.EscapeDataString(peer)}", new { body = snapshot.Text, mediaId = snapshot.Uploaded?.Id, clientId = snapshot.ClientId });
            // Complete is set before the open check, so a send that finishes after the chat closed
            // is still marked done.
            snapshot.Complete = true;
            if (!IsOpen()) return;
            messages.Children.Remove(optimistic);
            status.Text = "";
            // The accepted message is then fetched from the server and drawn like any other.
            _ = LoadMessages(false);
        }
        catch (Exception ex)
        {
            Store.Log("Send: " + ex.Message); if (!IsOpen()) return;
            status.Text = "Message wasn't sent. Try again.";
            // If the draft is unchanged since this send cleared it, the text, image, upload and
            // client id go back into the input and the echo is dropped. Otherwise the echo stays,
            // with an error line and a Retry button that resends the same snapshot.
            if (restoreDraft && draftVersion == snapshot.ClearedVersion) { input.Text = snapshot.OriginalText; chosenImage = snapshot.File; uploadedImage = snapshot.Uploaded; pendingId = snapshot.ClientId; draftVersion++; ShowAttachment(); messages.Children.Remove(optimistic); }
            else { var problem = owner.Text("Message wasn't sent.", 13, true); problem.Tag = "ChatSendFailure64"; echo.Children.Add(problem); var prompt = owner.Action("Retry", async (_,_) => await DeliverChat(snapshot, optimistic, echo, false)); prompt.Tag = "ChatRetry64"; echo.Children.Add(prompt); }
        }
        finally { sending = false; send.IsEnabled = true; }
    }
    }

    /// <summary>
    /// Opens a chat for an account named in a notice. When the account is not already a
    /// SocialProfile, one is built from its name, display name and music fields and marked as an
    /// accepted friend.
    /// </summary>
    private void OpenNoticeChat(Account person)
    {
        RestoreForNotice61();
        OpenFriendChat52((person as object) as SocialProfile ?? new SocialProfile { Username = person.Username, DisplayName = person.DisplayName, FriendState = "accepted", MusicId = person.MusicId, MusicLink = person.MusicLink });
    }

    /// <summary>
    /// Loads a notice's attachment at thumbnail size into the given slot; failures are only logged
    /// and leave the slot as it was.
    /// </summary>
    private async Task LoadNoticeImage(Border slot, SharedMedia52 attachment)
    {
        try
        {
            FrameworkElement image = await MessageMedia52(attachment, account.Username);
            image.Height = 76;
            image.MaxWidth = 180;
            slot.Child = image;
        }
        catch (Exception ex) { Store.Log("Notification image: " + ex.Message); }
    }
}
