using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace Lanraro;

public partial class MainWindow {
    internal async Task OpenFriendChat52(SocialProfile person) {
        if (account is null) return;
        string user = account.Username, peer = person.Username;
        // Stops the previous chat's polling before this one is built.
        friendsPoll?.Stop();
        var layout = new Grid { Tag = "ChatLayout52" };
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(.43, GridUnitType.Star), MinWidth = 240 });
        layout.ColumnDefinitions.Add(new() { Width = new GridLength(.57, GridUnitType.Star) });
        var profilePane = new StackPanel();
        var scaleProfilePane = new Viewbox { Child = profilePane, Stretch = Stretch.Uniform, StretchDirection = StretchDirection.DownOnly, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10) };
        layout.Children.Add(scaleProfilePane);
        var conversation = new Grid { Margin = new Thickness(20, 0, 0, 0), Background = ProfileBrush("#21192B", "#100C12") };
        conversation.RowDefinitions.Add(new() { Height = new GridLength(1, GridUnitType.Star) });
        conversation.RowDefinitions.Add(new() { Height = GridLength.Auto });
        conversation.RowDefinitions.Add(new() { Height = GridLength.Auto });
        conversation.RowDefinitions.Add(new() { Height = GridLength.Auto });
        Grid.SetColumn(conversation, 1);
        layout.Children.Add(conversation);
        Border modal = OpenPanel52(layout, PersonName(person), 1100, 700, null, true);
        // The conversation has its own ScrollViewer, so the panel's outer scroller is disabled and
        // only the thread scrolls.
        Descendants<ScrollViewer>(modal).First().VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        // Reserve space for the panel title, close control, and presentation margins.
        layout.Height = Math.Max(220, modal.Height - 105);
        // Kept in step on resize. A 700-high modal gives 595, and any modal shorter than 325 gets
        // 220.
        modal.SizeChanged += (_, _) => layout.Height = Math.Max(220, modal.Height - 105);
        // The chat panel is already visible beneath the profile overlay; do not hold its state back to transparency.
        modal.BeginAnimation(OpacityProperty, null);
        modal.Opacity = 1;
        modal.RenderTransform = null;
        // Set before the profile load is queued. current() and the profile loader compare against
        // this value.
        activeChat52 = person.Username;
        // Left profile: the full account presentation, with the relationship controls
        // replaced by Add/Accept/Cancel beneath the status.
        var profileSlot = new Border(); profilePane.Children.Add(profileSlot);
        async Task<T> Work<T>(Task<T> work, string action = "complete social action") => await Perform24(work, action);
        // Queued at Background priority. The current() callback keeps a late load from filling a
        // chat that has since been closed or replaced.
        _ = Dispatcher.InvokeAsync(() => LoadChatProfile(profileSlot, person, user,
            () => activeChat52 == person.Username), DispatcherPriority.Background);
        TextBlock subtitle = PresenceSubtitle64(person, 15);
        subtitle.Margin = new Thickness(0, 0, 0, 12);
        profilePane.Children.Add(subtitle);
        var chat = new ChatSession { owner = this, layout = layout, modal = modal, user = user, peer = peer, person = person, profileSlot = profileSlot, shown = new(), liveCancel53 = new() };
#if LEFT_OUT // another program's page loader
        profilePane.Children.Add(Action("View profile", (_, _) => LoadPage(user, UsernameKind(person.Username), person.Username)));
#else
        profilePane.Children.Add(Action("View profile", chat.OnProfileClick));
#endif
        var messages = new StackPanel { Tag = "ChatMessages52" };
        var scroll = new ScrollViewer { Content = messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Background = ProfileBrush("#21192B", "#100C12"), Padding = new Thickness(12) };
        conversation.Children.Add(scroll);
        if (person.FriendState != "accepted") {
            scroll.Content = Text("Add this person as a friend to start a conversation.", 18, true);
            // The request is outgoing only while pending and sent by the current user, with case
            // ignored.
            bool outgoingRequest = person.FriendState == "pending" && person.RequestFrom.Equals(user, StringComparison.OrdinalIgnoreCase);
            profilePane.Children.Add(SocialButton(
                outgoingRequest ? "Cancel request" : person.FriendState == "pending" ? "Accept friend" : "Add friend",
                outgoingRequest ? "friend/remove" : person.FriendState == "pending" ? "friend/accept" : "friend/request", person.Username,
                async () => {
                    await Work(SocialService.FriendAction(user,
                        outgoingRequest ? "remove" : person.FriendState == "pending" ? "accept" : "request",
                        person.Username), outgoingRequest ? "cancel friend request" : "send friend request");
                    person = SocialService.PeerOverlay(user,
                        await Work(SocialService.SearchPeople(user, person.Username),
                            "refresh the conversation partner")).Single(p => p.Username.Equals(person.Username, StringComparison.OrdinalIgnoreCase));
                    // Reopens the whole chat with the refreshed relationship, so a friendship that
                    // is now accepted gets the composer and polling.
                    await OpenFriendChat52(person);
                }));
            // This branch has no composer or polling, so closing only releases activeChat52.
            panelClosed52 = () => { if (activeChat52 == person.Username) activeChat52 = null; };
            return;
        }
        var attachmentRow = new StackPanel { Orientation = Orientation.Horizontal, Visibility = Visibility.Collapsed }; // no competing upload preview before an image exists
        Grid.SetRow(attachmentRow, 1);
        conversation.Children.Add(attachmentRow);
        var composer = new Grid { Margin = new Thickness(0, 12, 0, 0) };
        composer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        composer.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        composer.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
        Grid.SetRow(composer, 2);
        conversation.Children.Add(composer);
        var attach = Action("Upload", (_, _) => { });
        attach.Content = new LanraroMenuIcon { Kind = "Upload", Width = 24, Height = 24 }; attach.Width = 50; attach.Padding = new Thickness(10);
        attach.ToolTip = "Attach image or GIF";
        composer.Children.Add(attach);
        // MaxLength matches the 2000-character cap applied when sending.
        TextBox input = new() { FontSize = 17, MaxLength = 2000, AcceptsReturn = true, MaxHeight = 110, MinHeight = 46, TextWrapping = TextWrapping.Wrap, ToolTip = "Message · Enter to send · Shift+Enter for a new line", Margin = new(8, 0, 8, 0) };
        Grid.SetColumn(input, 1);
        composer.Children.Add(input);
        Button send = Action("Send", (_, _) => { }); Grid.SetColumn(send, 2); composer.Children.Add(send);
        TextBlock status = Text("", 13, true); status.Margin = new(0, 6, 0, 0); Grid.SetRow(status, 3); conversation.Children.Add(status);
#if LEFT_OUT // written against another program's chat client (ApiClient key route api/friends/chat, appendToLog40, RenderPage29, ...); this program's chat is ChatSession
        string? chosenImage = null, pendingId = null, uploadedImage = null; long last = 0, lastRead = 0, draftVersion = 0;
        bool busy = false, sending = false;
        var shown = new HashSet<long>();
        void ChooseImage(string? path) {
            // Any change of choice also discards uploadedImage and bumps draftVersion.
            draftVersion++; chosenImage = path; uploadedImage = null; attachmentRow.Children.Clear();
            attachmentRow.Visibility = chosenImage is null ? Visibility.Collapsed : Visibility.Visible;
            if (chosenImage is null) return;
            var thumbnail = new Border { Width = 112, Height = 84, Background = Brush("#090B18"), CornerRadius = new(8), Margin = new(0, 0, 8, 0), ToolTip = Path.GetFileName(chosenImage) };
            // The whole file is read on the UI thread. An unreadable file throws from here.
            thumbnail.Child = MediaImage43(Path.GetExtension(path), File.ReadAllBytes(path), Stretch.UniformToFill);
            var remove = Action("×", (_, _) => ChooseImage(null)); remove.Padding = new(5, 0, 5, 0); remove.FontWeight = FontWeights.Black; remove.ToolTip = "Remove image";
            attachmentRow.Children.Add(thumbnail); attachmentRow.Children.Add(remove);
        }
        attach.Click += (_, _) => {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = MediaFilter(), CheckFileExists = true };
            if (dialog.ShowDialog() == true) ChooseImage(dialog.FileName);
        };
        CancellationTokenSource? liveCancel53 = new CancellationTokenSource();
        // Editing clears the last status or error line.
        input.TextChanged += (_, _) => { draftVersion++; status.Text = ""; };
        send.Click += async (_, _) => await Submit();
        // PreviewKeyDown catches Enter before the TextBox, which accepts returns, inserts a new
        // line.
        input.PreviewKeyDown += (_, e) => {
            if (!IsChatSendKey64(e.Key, e.KeyboardDevice.Modifiers)) return;
            e.Handled = true;
            // Going through the button means a disabled Send during an upload also blocks Enter.
            if (send.IsEnabled) send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        };
        if (testMode) {
            chatComposerProbe64 = new ChatComposerProbe64(input, attachmentRow, send, messages,
                ChooseImage, Submit);
        }

        async Task Submit() {
            // A second Send while an upload or post is in flight is dropped, not queued, so one
            // message never uploads twice.
            if (sending) return;
            // Read at the instant Send is invoked. Do not retain a path from an earlier attach, restore,
            // or removal: invoking Send before a delayed upload returns must never borrow a later choice.
            string? attachmentPath = chosenImage;
            if (CappedInput66(input.Text ?? "", status, 2000).Length == 0 && attachmentPath is null) return;
            // draftVersion goes up on every text edit and every ChooseImage call. Comparing it
            // later against this snapshot tells whether the user has touched the draft since
            // pressing Send.
            long sendVersion = draftVersion;
            await send24(user, peer, attachmentPath, sendVersion);
        }

        async Task send24(string user, string peer, string? attachmentPath, long sendVersion) => await exit43(() => TransmitMessage(user, peer, attachmentPath, sendVersion));

        async Task TransmitMessage(string user, string peer, string? attachmentPath, long sendVersion) {
                sending = true; status.Text = ""; send.IsEnabled = false;
                SharedMedia52? media = null;
                if (attachmentPath is not null) {
                    status.Text = "Uploading image…";
                    try {
                        media = chatUploadProbe64 is null ? await Work(SocialService.RegisterMedia36(user, attachmentPath), "upload shared media")
                            : await chatUploadProbe64(user, peer, attachmentPath);
                        uploadedImage = media.Id;
                        MainWindow.appendToLog40("S-SC Stage -- sending: after upload uid=" + (user ?? "(null)") + " id=" + (media.Id ?? "(null)"));
                    } catch (Exception failure) { sending = false; send.IsEnabled = true; status.Text = Friendly(failure); return; }
                }
                // The id is created once and kept through failures, so a retry reaches the server
                // with the same clientId; it is cleared only after the server accepts. "N" format
                // gives 32 hex digits with no hyphens, which the self-test checks.
                pendingId ??= Guid.NewGuid().ToString("N");
                string messageText = CappedInput66(input.Text ?? "", status, 2000);
                placeOptimistic40(messages, pendingId, media, () => {
                    // Clears the attachment only if the draft is unchanged since Send. ChooseImage
                    // itself bumps draftVersion, so after one clear the later draftVersion ==
                    // sendVersion checks for this send are false.
                    if (draftVersion == sendVersion) ChooseImage(null);
                    send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                });
                var sendWatch = System.Diagnostics.Stopwatch.StartNew();
                try {
                    object payload = new { from = user, to = peer, text = messageText, mediaId = media?.Id, clientId = pendingId };
                    if (chatSendProbe64 is not null) await chatSendProbe64(user, peer, payload);
                    else {
                        // With no API key the send fails through the catch below, the same as any
                        // other failure.
                        string apiKey = ApiClient.ApiKey ?? throw new OfflineException40();
                        var client = EffectiveClient(); var json = JsonContent(payload);
                        MainWindow.appendToLog40("S-SC Stage -- sending: before PostAsync uid=" + (user ?? "(null)"));
                        var response = await client.PostAsync("api/friends/chat?key=" + Uri.EscapeDataString(apiKey), json);
                        var text = await response.Content.ReadAsStringAsync();
                        MainWindow.appendToLog40("S-SC Stage -- sending: after PostAsync uid=" + (user ?? "(null)") + " elapsedMs=" + sendWatch.ElapsedMilliseconds + " status=" + (int)response.StatusCode + " outcome=" + (response.IsSuccessStatusCode ? "success" : "failure") + " body=" + (text.Length == 0 ? "(empty)" : text.Length > SocialService.ErrorBodyLogCap ? text[..SocialService.ErrorBodyLogCap] + "..." : text));
                        // A non-success status is turned into an exception so it goes through the
                        // same failed-bubble and Retry handling as a network error.
                        if (!response.IsSuccessStatusCode) throw new InvalidOperationException(RequestFailure24(response, text));
                    }
                    // The server accepted the row; a post-acceptance refresh cannot cause the bubble to be
                    // lost or invite a duplicate resend whose outcome the client never observed.
                    if (current()) {
                        pendingId = null;
                        if (draftVersion == sendVersion) ChooseImage(null);
                        // Passes empty text whenever an attachment was sent, as the failure path
                        // does.
                        CompleteOptimistic40(messages, attachmentPath is null ? messageText : "", media);
                        EnqueueRender27(CachedPage28(user, peer)); // Durable content appears while refresh is in flight.
                        _ = LoadPage(user, Friends, peer);
                    }
                } catch (Exception failure) {
                    MainWindow.appendToLog40("S-SC Stage -- sending: failure uid=" + (user ?? "(null)") + " elapsedMs=" + sendWatch.ElapsedMilliseconds + " cause=" + failure);
                    if (current()) {
                        bool untouched = draftVersion == sendVersion;
                        if (untouched) input.Text = messageText;
                        // Restores the attachment only when nothing newer was typed or chosen, so
                        // a failed older send cannot overwrite a newer draft.
                        if (untouched) ChooseImage(attachmentPath);
                        // The retry callback captures this send's path and version. pendingId is
                        // not cleared on failure, so the retry keeps the original clientId.
                        MarkOptimisticFailed40(messages, attachmentPath is null ? messageText : "", media, pendingId, () => send24(user, peer, attachmentPath, sendVersion));
                        status.Text = Friendly(failure) + " · Tap Retry on the failed message.";
                    }
                } finally {
                    MainWindow.appendToLog40("S-SC Stage -- sending: finally uid=" + (user ?? "(null)") + " elapsedMs=" + sendWatch.ElapsedMilliseconds);
                    // sending is always reset so Send works again. The button is re-enabled only
                    // while this chat is still the active one.
                    sending = false; if (current()) send.IsEnabled = true;
                }
        }

        bool current() => activeChat52 == person.Username;

        Func<Task> refresh = async () => await exit43(async () => await ReadMessages(user, peer));
        refreshCurrentChat = refresh;

        async Task ReadMessages(string user, string peer) {
                    // The busy flag stops overlapping reads, because a DispatcherTimer tick does
                    // not wait for an async handler to finish. The current() check stops reads for
                    // a chat that is no longer shown.
                    if (busy || !current()) return; busy = true;
                    try {
                        // Read the thread before verifying its peer so a non-friend cannot revoke the other
                        // participant's attachment by receiving a 403 from the ordinary message fetch.
                        long latestBefore = await Work(SocialService.LatestMessageIdSince36(user, peer, lastRead), "read new messages");
                        // Marks the thread read only when something newer than lastRead exists.
                        // Each await is followed by a current() check because the panel may have
                        // closed meanwhile.
                        if (!current()) return; if (latestBefore > lastRead) await Work(SocialService.MarkRead36(user, peer), "mark messages read");
                        MessagePage page = await Work(SocialService.Messages24(user, peer, last), "load messages");
                        if (!current()) return;
                        var profiles = await Work(SocialService.SearchPeople(user, peer), "refresh the conversation peer");
                        var refreshed = SocialService.PeerOverlay(user, profiles).FirstOrDefault(p => string.Equals(p.Username, peer, StringComparison.OrdinalIgnoreCase));
                        // A missing peer or one no longer "accepted" returns before last or
                        // lastRead move, so the next poll checks again.
                        if (refreshed is null || refreshed.FriendState != "accepted") {
                            // While the composer probe is set, Send is left enabled.
                            if (chatComposerProbe64 is null) send.IsEnabled = false; // immediately forbid a direct send after revocation
                            messages.Children.Add(Text("This conversation requires an existing mutual friendship.", 15, true)); return;
                        }
                        // lastRead never moves backwards, even if a page reports a lower latest
                        // id.
                        lastRead = Math.Max(lastRead, page.LatestMessageId);
                        // Measured before rendering changes the extent, with a 3-pixel tolerance.
                        // With extent 1000 and viewport 400, an offset of 597 or more counts as
                        // the bottom.
                        bool atBottom = scroll.ScrollableHeight == 0 || scroll.VerticalOffset >= scroll.ExtentHeight - scroll.ViewportHeight - 3;
                        // Only the very first load into an empty list counts as initial. It always
                        // jumps to the latest message, whatever the scroll position.
                        bool initial = last == 0 && messages.Children.Count == 0; last = page.LatestMessageId;
                        // Sticky bottom: decide before appending whether the viewport was at the tail; after append,
                        // jump forward to the latest message and re-pin.
                        RenderPage29(messages, page.Messages.AsEnumerable().Reverse(), user, peer, replaceOnSuccess24: true);
                        bool gateJumpPending = false;
                        if (page.Messages.Count > 0) {
                            page.Messages.ForEach(x => shown.Add(x.Id));
                            // The set is capped at 1000 ids by dropping the lowest. With 1005 ids,
                            // the 5 smallest are removed.
                            if (shown.Count > 1000) foreach (long old in shown.OrderBy(x => x).Take(shown.Count - 1000).ToArray()) shown.Remove(old);
                            if (initial || atBottom) {
                                gateJumpPending = true;
                                TryJumpToLatest8(messages, scroll, ref gateJumpPending, maxDeferredPasses: 10);
                            }
                        }
                    } catch (Exception failure) { status.Text = Friendly(failure); }
                    finally { busy = false; }
        }

        panelClosed52 = () => {
            friendsPoll?.Stop(); if (activeChat52 == person.Username) activeChat52 = null;
            // Cancel any still-delaying read when its modal leaves, so a stale chat cannot
            // continue polling after the route has changed.
            liveCancel53?.Cancel(); liveCancel53?.Dispose(); liveCancel53 = null; chatComposerProbe64 = null;
            refreshCurrentChat = null;
        };
        _ = StartChat();

        async Task StartChat() {
            TryJumpToLatest8(messages, scroll, ref pendingLatestJump42);
            // Wait for the panel to receive hit-test bounds before scheduling the first jump to the latest message.
            _ = ScheduleChatOpenScrollAfterReadyAsync(modal, layout, messages, scroll)
                .ContinueWith(task => {
                    // The continuation only logs a faulted setup. The chat opens regardless.
                    if (!task.IsCanceled && task.IsFaulted && task.Exception is not null)
                        Store.Log("S-19 ChatOpenScroll_Setup_Failed Reason=Async_Exception Mechanism=DeferredAwait; " + task.Exception.Flatten().InnerException?.Message);
                }, TaskContinuationOptions.OnlyOnFaulted);
            // The first read finishes before the timer exists, so polling starts from the loaded
            // state.
            await refresh();
            // Any older timer is stopped before being replaced, so two chats never poll at once.
            friendsPoll?.Stop();
            friendsPoll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(100) };
            // A tick after the message list has been detached stops the timer instead of polling a
            // dead view.
            friendsPoll.Tick += async (_, _) => { if (messages.Parent is not null) await refresh(); else friendsPoll?.Stop(); };
            friendsPoll?.Start();
        }
#else
        chat.attachmentRow = attachmentRow; chat.attach = attach; chat.input = input; chat.send = send; chat.status = status; chat.messages = messages; chat.scroll = scroll;
        attach.Click += chat.OnAttach; input.TextChanged += chat.OnDraftChanged; send.Click += chat.OnSendClick;
        // PreviewKeyDown catches Enter before the TextBox, which accepts returns, inserts a new line.
        input.PreviewKeyDown += chat.OnInputKeyDown;
        if (testMode) chatComposerProbe64 = new ChatComposerProbe64(input, attachmentRow, send, messages, chat.SetAttachment, chat.SendMessage);
        chat.refresh = chat.ReloadMessages; refreshCurrentChat = chat.refresh;
        panelClosed52 = chat.Close;
        _ = chat.PollMessages();
#endif
    }
    /// <summary>
    /// A send gate of the chat self-test: its continuations never run inline in SetResult.
    /// </summary>
    static TaskCompletionSource<bool> EmptyGate34() => new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Yields at least one UI pass, then waits until done holds; a wait past 10 s is a hang and fails the self-test.
    /// </summary>
    async Task UntilUi64(Func<bool> done) {
        var watch = System.Diagnostics.Stopwatch.StartNew();
        do { if (watch.Elapsed.TotalSeconds > 10) throw new TimeoutException("Chat64 wait timed out."); await Task.Delay(10); } while (!done());
    }
    /// <summary>
    /// Awaits a social request; a failure tells which action it stopped.
    /// </summary>
    static async Task<T> Perform24<T>(Task<T> work, string action) {
        try { return await work; } catch (Exception failure) { throw new IOException("Couldn't " + action + ": " + failure.Message, failure); }
    }
    internal async Task<object> VerifyChat64(string root) {
        // Runs only in test mode under a TestData store, because it replaces the signed-in account
        // and the network probes.
        if (!testMode || !Store.Root.Contains("TestData", StringComparison.OrdinalIgnoreCase))
            throw new IOException("Chat64 requires an isolated TestData process.");
        // The real account is kept and restored in finally.
        Directory.CreateDirectory(root); var cases = new List<object>(); var previous = account;
        int checks = 0, reads = 0, cancelled = 0, uploads = 0; var uploadFiles = new List<string>();
        var payloads = new List<(string Text, string? Media, string Client)>(); var accepted = new HashSet<string>();
        void Check64(bool condition, string message) { checks++; if (!condition) throw new IOException(message); }
        try {
            account = new() { Username = "LanraroTest", DisplayName = "Lanraro Test" };
            var images = new MessageTestState { root = root }; string firstFile = images.WriteImage("first", 240), secondFile = images.WriteImage("second", 100);
            SocialProfile peer = new() { Username = "FriendTest", DisplayName = "Friend Test", FriendState = "accepted", Online = true };
            // The first three reads wait 20 ms and later ones 150 ms. All honor cancellation.
            chatReadProbe64 = async (_, _, token) => { reads++; if (reads < 4) await Task.Delay(20, token);
                else await Task.Delay(150, token); return new MessagePage { LatestMessageId = 99, Messages = [] }; };
            TaskCompletionSource<bool>? sendGate = EmptyGate34();
            TaskCompletionSource<SharedMedia52>? uploadGate = null;
            chatUploadProbe64 = (_, _, path) => { uploads++; uploadFiles.Add(path!);
                return uploadGate?.Task ?? Task.FromResult(new SharedMedia52 { Id = "uploaded-first", Kind = "chat", Owner = "LanraroTest" }); };
            chatSendProbe64 = async (_, _, raw) => {
                var item = raw.GetType(); var text = (string)item.GetProperty("body")!.GetValue(raw)!;
                var media = (string?)item.GetProperty("mediaId")!.GetValue(raw);
                var client = (string)item.GetProperty("clientId")!.GetValue(raw)!; payloads.Add((text, media, client));
                // The send probe holds on sendGate before recording acceptance, so each step
                // controls when the "server" answers.
                await sendGate!.Task; accepted.Add(client);
            };
            await OpenFriendChat52(peer); await Task.Delay(100); UpdateLayout();
            var ui = chatComposerProbe64 ?? throw new IOException("No Chat64 composer hook.");
            foreach (bool state in new[] { true, false }) {
                peer.Online = state; var subtitle = Descendants<TextBlock>(Nameplate(peer, 300, true)).Single(t => Equals(t.Tag, "PresenceSubtitle64"));
                var run = subtitle.Inlines.OfType<Run>().Last(); Check64(run.Text == (state ? "Online" : "Offline"), "Presence text changed.");
                Check64(ReferenceEquals(run.Foreground, state ? OnlinePresence64 : Theme.Muted), "Presence color differs from online/muted contract.");
                // The handle in a nameplate is secondary information and must not inherit Online/Offline state color.
                Check64(subtitle.Foreground == Theme.Muted, "Username subtitle lost its muted color.");
            }
            peer.Online = true;
            var openModalSubtitle = Descendants<TextBlock>(ModalHost).Single(t => Equals(t.Tag, "PresenceSubtitle64"));
            Check64(ReferenceEquals(openModalSubtitle.Inlines.OfType<Run>().Last().Foreground, OnlinePresence64), "Chat Online subtitle is not green.");
            cases.Add(new { status_live = true, last_seen_online = true, online_color = true, offline_color = true });
            // RunContinuationsAsynchronously keeps SetResult from running the send continuation
            // inline in the self-test.
            uploadGate = new TaskCompletionSource<SharedMedia52>(TaskCreationOptions.RunContinuationsAsynchronously);
            ui.Input.Text = "  first message  "; ui.ChooseAttachment(firstFile);
            ui.Send.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Check64(ui.Input.Text.Length == 0 && ui.Attachment.Children.Count == 0 && ui.Attachment.Visibility == Visibility.Collapsed,
                "Send did not immediately clear text and attachment preview.");
            Check64(ui.Input.IsEnabled, "Typing is blocked by an upload.");
            Check64(ui.Messages.Children.OfType<Border>().Count(b => Equals(b.Tag, "ChatOptimistic64")) == 1, "Missing optimistic message.");
            ui.Input.Text = "new draft"; ui.ChooseAttachment(secondFile);
            var newerPreview = ui.Attachment.Children[0];
            // A second Submit while the first upload is pending must not upload or post anything.
            await ui.Submit();
            Check64(uploads == 1 && payloads.Count == 0, "Repeated Send duplicated the in-flight upload.");
            uploadGate!.SetResult(new SharedMedia52 { Id = "uploaded-first", Kind = "chat", Owner = "LanraroTest" });
            await UntilUi64(() => payloads.Count >= 1);
            Check64(uploadFiles[0] == firstFile, "Delayed upload used the newer attachment draft.");
            Check64(payloads[0].Text == "first message" && payloads[0].Media == "uploaded-first" && payloads[0].Client.Length == 32,
                "Delayed send read the newer draft or lost its payload.");
            sendGate!.SetResult(true); await UntilUi64(() => accepted.Count == 1);
            Check64(ui.Input.Text == "new draft" && ReferenceEquals(ui.Attachment.Children[0], newerPreview), "Success cleared a newer draft.");
            Check64(!ui.Messages.Children.OfType<Border>().Any(b => Equals(b.Tag, "ChatOptimistic64")), "Optimistic card survived successful send.");
            cases.Add(new { atomic_clear = true, queued_upload = true, late_upload_path = true, recorded_draft = true, optimistic = true });
            // A definite pre-send failure keeps a still-current draft and retries the same attachment exactly once.
            ui.Input.Clear(); ui.ChooseAttachment(null); ui.Input.Text = "  restore me  "; ui.ChooseAttachment(firstFile);
            uploadGate = null; sendGate = EmptyGate34(); int beforePayload = payloads.Count, beforeUploads = uploads, beforeAccepted = accepted.Count;
            var failed = ui.Submit();
            await UntilUi64(() => ui.Messages.Children.OfType<Border>().Count(b => Equals(b.Tag, "ChatOptimistic64")) == 1);
            // The failure arrives after the payload was recorded, like a timeout after the server
            // got the request.
            var retryId = payloads[^1].Client; sendGate.SetException(new IOException("Synthetic response timeout after acceptance"));
            await failed;
            Check64(ui.Input.Text == "  restore me  " && ui.Attachment.Visibility == Visibility.Visible,
                "Failed untouched draft was not restored.");
            Check64(ui.Messages.Children.OfType<Border>().Count(b => Equals(b.Tag, "ChatOptimistic64")) == 0,
                "Failed restored draft left a duplicate card.");
            sendGate = EmptyGate34(); var retried = ui.Submit();
            await UntilUi64(() => payloads.Count == beforePayload + 2);
            Check64(payloads[^1].Client == retryId && payloads[^1].Media == "uploaded-first", "Retry lost its idempotency id or uploaded attachment.");
            Check64(uploads == beforeUploads + 1 && accepted.Count == beforeAccepted + 1, "Retry uploaded again or changed its logical message id.");
            sendGate.SetResult(true); await retried;
            cases.Add(new { draft_preserved = true, one_optimistic = true, same_id_retry = true, upload_not_repeated = true });
            // A failure for an earlier send must report on its own bubble, not clear or overwrite the next draft.
            ui.Input.Text = "older failed message"; ui.ChooseAttachment(firstFile); sendGate = EmptyGate34();
            beforePayload = payloads.Count; beforeUploads = uploads;
            var changed = ui.Submit(); await UntilUi64(() => payloads.Count == beforePayload + 1);
            retryId = payloads[^1].Client;
            ui.Input.Text = "do not replace this"; ui.ChooseAttachment(secondFile);
            newerPreview = ui.Attachment.Children[0]; sendGate.SetException(new IOException("Synthetic failure with a newer draft")); await changed;
            Check64(ui.Input.Text == "do not replace this" && ReferenceEquals(ui.Attachment.Children[0], newerPreview),
                "Failure overwrote a newer draft.");
            var retryBox = Descendants<Button>(ui.Messages).Single(b => Equals(b.Tag, "ChatRetry64"));
            sendGate = EmptyGate34(); retryBox.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            await UntilUi64(() => payloads.Count == beforePayload + 2);
            Check64(payloads[^1].Item3 == retryId && payloads[^1].Item1 == "older failed message" && uploads == beforeUploads + 1,
                "Failed-bubble retry changed its payload or uploaded again.");
            sendGate.SetResult(true); await UntilUi64(() => !Descendants<Button>(ui.Messages).Any(b => Equals(b.Tag, "ChatRetry64")));
            Check64(ui.Input.Text == "do not replace this" && ReferenceEquals(ui.Attachment.Children[0], newerPreview), "Retry success altered the newer draft.");
            Check64(!Descendants<Button>(ui.Messages).Any(b => Equals(b.Tag, "ChatRetry64")), "Completed retry still has a Retry action.");
            cases.Add(new { failure_draft_preserved = true, context_bound_retry = true, retry_not_reuploaded = true, newer_draft_untouched = true });
            // Keyboard routing: Enter or Ctrl+Enter invokes the ordinary Send path; Shift+Enter and
            // modified ordinary-text shortcuts retain their normal editing behavior.
            Check64(IsChatSendKey64(Key.Enter, ModifierKeys.None) && IsChatSendKey64(Key.Return, ModifierKeys.Control), "Enter or Ctrl+Enter no longer sends.");
            Check64(!IsChatSendKey64(Key.Return, ModifierKeys.Shift) && !IsChatSendKey64(Key.Return, ModifierKeys.Control | ModifierKeys.Shift), "Shift+Enter no longer creates a new line.");
            Check64(!IsChatSendKey64(Key.A, ModifierKeys.None), "Ordinary typing invokes Send.");
            DismissModal(); await UntilUi64(() => reads >= 4); peer.Online = false;
            await OpenFriendChat52(peer); await Task.Delay(100); UpdateLayout();
            var offlineSubtitle = Descendants<TextBlock>(ModalHost).Single(t => Equals(t.Tag, "PresenceSubtitle64"));
            Check64(ReferenceEquals(offlineSubtitle.Inlines.OfType<Run>().Last().Foreground, Theme.Muted), "Chat Offline subtitle changed from muted.");
            DismissModal();
            // Yields one UI pass so the close handlers have run before the checks.
            await UntilUi64(() => true);
            Check64(chatComposerProbe64 is null && activeChat52 is null && refreshCurrentChat is null,
                "Chat closure retained composer/poll callbacks.");
            cases.Add(new { lifecycle_cleanup = true, composer_released = true, poll_released = true, chat_released = true });
            var result = new { success = true, checks, cases, reads, cancelled, uploads, sends = payloads.Count, accepted = accepted.Count, crashes = 0, hangs = 0, orphan = false };
            Store.Write(Path.Combine(root, "result.json"), result); return result;
        } catch (Exception failure) { Store.Write(Path.Combine(root, "result.json"), new { success = false, checks, cases, error = failure.ToString() }); throw; }
        finally { DismissModal(); chatComposerProbe64 = null; chatSendProbe64 = null; chatReadProbe64 = null; chatUploadProbe64 = null; account = previous; }
    }
    Grid ChatProfileCard39(Account view, double? width = null) {
        Account editable = view;
        // The default width is ActualWidth minus 500, clamped to 320–500. A 1200-wide window gives
        // 500 and an 800-wide one gives 320.
        var card = BuildProfileCard(editable, false, width ?? Math.Clamp(ActualWidth - 500, 320, 500));
        card.RowDefinitions[1].MinHeight = 220;
        card.Margin = new(32, 32, 32, 40);
        return card;
    }

    async Task LoadChatProfile(Border slot, SocialProfile person, string user, Func<bool> current) {
        // The JSON round trip gives a separate Account, so setting the media fields below never
        // changes person.
        Account view = System.Text.Json.JsonSerializer.Deserialize<Account>(
            System.Text.Json.JsonSerializer.Serialize<Account>(person, Store.Json), Store.Json)!;
        view.Avatar = SocialService.CachedMedia52(person, "avatar");
        view.Banner = SocialService.CachedMedia52(person, "banner");
        view.EffectImage = SocialService.CachedMedia52(person, "effect");
        // Matches the card width passed in ShowCard.
        slot.Width = 564;
        void ShowCard() { if (current()) slot.Child = ChatProfileCard39(view, 564); }
        ShowCard();
        try {
            var media = await Task.WhenAll(
                SocialService.DownloadMedia(user, person, "avatar"),
                SocialService.DownloadMedia(user, person, "banner"),
                SocialService.DownloadMedia(user, person, "effect"));
            // Skips the redraw when the chat has closed or all three downloads match what is
            // already shown.
            if (!current() || (view.Avatar == media[0] && view.Banner == media[1] && view.EffectImage == media[2])) return;
            view.Avatar = media[0]; view.Banner = media[1]; view.EffectImage = media[2];
            ShowCard();
        } catch (Exception failure) { Store.Log("Chat profile media: " + failure.Message); }
    }

    internal async Task VerifyClick47(string root, bool fixedInput) {
        Directory.CreateDirectory(root);
        try {
            Clip sample = Store.Read<Clip>(Path.Combine(root, "reference-clip.json"), null!) ?? throw new IOException("Missing reference clip");
            // The player gets at most 10 seconds to produce frames. WaitAsync throws
            // TimeoutException after that.
            OpenClip(sample); await player!.ReadyFrames36().WaitAsync(TimeSpan.FromSeconds(10));
            var metrics = await player.VerifyClickLatency47(fixedInput);
            Store.Write(Path.Combine(root, "result.json"), new { success = true, metrics });
        }
        catch (Exception failure) { Store.Write(Path.Combine(root, "result.json"), new { success = false, error = failure.ToString() }); }
        finally { player?.Dispose(); Application.Current.Shutdown(); }
    }

    /// <summary>
    /// Oldest first, with ties broken by ordinal Id so equal timestamps always sort the same way.
    /// </summary>
    void CacheClipNavigation69(IEnumerable<Clip> clips) => clipNavigation69 = [.. clips
        .OrderBy(c => c.Created).ThenBy(c => c.Id, StringComparer.Ordinal)];

    /// <summary>
    /// Hides the layer and clears both targets. The cached list stays.
    /// </summary>
    void ClearClipNavigation69() {
        if (clipNavigationLayer69 is not null) clipNavigationLayer69.Visibility = Visibility.Collapsed;
        if (olderClip69 is not null) olderClip69.Tag = null;
        if (newerClip69 is not null) newerClip69.Tag = null;
    }
}
