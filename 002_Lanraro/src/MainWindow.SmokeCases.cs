/*
 * Runs UI smoke checks against the main window and holds small helpers for the friends page. Each
 * check drives real controls, waits briefly so the UI can settle, and throws an Exception naming
 * the first failed condition; on success it returns an anonymous object of flags and measured
 * values. The checks share window state such as the player view, Body, ModalHost, the selection
 * set and the clip folder, so several call ShowClips(0) or clear the selection before returning.
 * The layout and search helpers are static and only touch the controls passed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using XamlAnimatedGif;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using TextBox = System.Windows.Controls.TextBox;
using Size = System.Windows.Size;
using Brushes = System.Windows.Media.Brushes;
namespace Lanraro;
public partial class MainWindow
{
    private async Task<object?> DevicePreferenceSmoke(Clip fixture, string root)
    {
        // Round-tripping through JSON gives an independent copy, so the edits below leave the
        // fixture untouched.
        var first = JsonSerializer.Deserialize<Clip>(JsonSerializer.Serialize(fixture, Store.Json), Store.Json);
        // Each audio track gets a device id from its index, so the second track becomes
        // "delta-device-1"; the second clip keeps these ids.
        first.Audio = first.Audio.Select((t,i)=>t with{DeviceId = "delta-device-"+i}).ToList();
        OpenClip(first);
        CheckBox[] checks = Descendants<CheckBox>(player.View).ToArray();
        Slider[] volume = Descendants<Slider>(player.View).Where(s=>s.ToolTip?.ToString()=="Track volume").ToArray();
        // Assumes the player shows at least one checkbox and one "Track volume" slider; the first
        // track is disabled and set to 0.42.
        checks[0].IsChecked = false; volume[0].Value = 0.42;
        await Task.Delay(350);
        ShowClips(0);
        // The second clip gets a new id, name, folder and renamed tracks. Its media paths point
        // into the first clip's folder, so only the device ids still match, and any kept setting
        // must come from them.
        var different = JsonSerializer.Deserialize<Clip>(JsonSerializer.Serialize(first, Store.Json), Store.Json);
        different.Id = Guid.NewGuid().ToString("N");
        different.Name="Different clip";
        different.Folder = Path.Combine(root,"different-clip");
        Directory.CreateDirectory(different.Folder);
        different.Videos = different.Videos.Select(t=>t with{File = Path.Combine(first.Folder,t.File)}).ToList();
        different.Audio = different.Audio.Select(t=>t with{File = Path.Combine(first.Folder,t.File), Name = "Renamed "+t.Name}).ToList();
        OpenClip(different);
        bool? off = Descendants<CheckBox>(player.View).First().IsChecked;
        // Passes when the first track is still unchecked and its volume is within 0.01 of 0.42, so
        // anything from 0.41 to 0.43 is accepted.
        if (off != false ||
            Math.Abs(Descendants<Slider>(player.View).First(s=>s.ToolTip?.ToString()=="Track volume").Value-0.42)>.01)
            throw new Exception("Device preference lost on another clip.");
        ShowClips(0);
        return new { passed=true, disabledKept=true, volumeKept=true, volume=0.42 };
    }
    private async Task<object?> MutationVariantSmoke()
    {
        ShowProfile();
        Show();
        Activate();
        var image=new AnimatedProfileImage(ProfileArt.FileFor(1),this){Width=160,Height=160};
        Body.Children.Add(image);
        await Task.Delay(500);
        if (image.Paused) throw new Exception("Initial GIF paused.");
        // After removal the image must drop its GIF source within 70 ms; re-adding the same
        // instance must restore the source and leave it unpaused.
        Body.Children.Remove(image);
        await Task.Delay(70);
        if (AnimationBehavior.GetSourceUri(image) is not null)
            throw new Exception("Removed GIF retained source.");
        Body.Children.Add(image);
        await Task.Delay(600);
        if (image.Paused || AnimationBehavior.GetSourceUri(image) is null)
            throw new Exception("GIF failed reload.");
        return new
        {
            passed=true,
            gifReload=true
        };
    }
    async Task<object?> FontVariantSmoke(string sample, string font, string root)
    {await Task.Yield();
        var renderer=new FixedProfileName{Text=sample,FontFamily=ProfileFont(font),Foreground=Brushes.White};
        renderer.Measure(new Size(600,100));
        renderer.Arrange(new Rect(renderer.DesiredSize));
        // All four edges of the normalized ink must match the reference ink to within 0.0001, or
        // the outline is treated as moved.
        Rect inkReserved=renderer.ReferenceInk,ink=renderer.NormalizedInk().Bounds;
        if(Math.Abs(ink.X-inkReserved.X)>.0001||Math.Abs(ink.Y-inkReserved.Y)>.0001||
            Math.Abs(ink.Width-inkReserved.Width)>.0001||Math.Abs(ink.Height-inkReserved.Height)>.0001)
            throw new Exception("Visible outline dimensions moved.");
        // At 96 DPI one pixel equals one device-independent unit. The renderer was measured at
        // 600x100, so content below 70 units is cut from the saved image.
        var bitmap=new RenderTargetBitmap(600,70,96,96,PixelFormats.Pbgra32);
        bitmap.Render(renderer);
        var encoder=new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var stream=File.Create(Path.Combine(root,"name-"+sample+"-"+font.Replace(" ","-")+".png"));
        encoder.Save(stream);
        return new { sample, font, inkX=ink.X, inkY=ink.Y, inkWidth=ink.Width, inkHeight=ink.Height, fitted=true};
    }
    private async Task<object?> MultiDeleteSmoke(Clip fixture)
    {
        ShowClips(0);
        // Builds three clips, each with a copy of the fixture's first video, and writes them to
        // the library so the clip view lists them.
        var clips = new List<Clip>(); for(int i=0;i<3;i++) {var c=new Clip{Name="Bulk "+i,Duration=3,Videos=[new("Monitor 1","video.mp4",0)]};c.Folder=Path.Combine(preferences.ClipFolder,c.Id);Directory.CreateDirectory(c.Folder);File.Copy(Path.Combine(fixture.Folder,fixture.Videos[0].File),Path.Combine(c.Folder,"video.mp4"));ClipLibrary.Write(c);clips.Add(c);}
        // Only the first two clips are selected; the third is the control case that must survive.
        selectionMode=true;selectedClips.Add(clips[0].Id);selectedClips.Add(clips[1].Id);ShowClips(0);
        var deleteButton=Descendants<Button>(Body).First(b=>b.ToolTip?.ToString()=="Delete selected");
        deleteButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(70);
        // The first click opens a confirmation, which is cancelled here; all three folders must
        // then still exist.
        nestedModalCancel();
        await Task.Delay(70);
        if (clips.Any(c=>!Directory.Exists(c.Folder))) throw new Exception("Cancel removed clip.");
        deleteButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(70);
        var destroy=Descendants<Button>(ModalHost).First(b=>b.ToolTip?.ToString()=="Delete");
        destroy.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await Task.Delay(150);
        // After confirming, the two selected folders must be gone and the third must remain.
        if (Directory.Exists(clips[0].Folder) || Directory.Exists(clips[1].Folder) || !Directory.Exists(clips[2].Folder)) throw new Exception("Selected subset deletion failed.");
        selectionMode=false;selectedClips.Clear();
        return new { resolved = true,
            deleted = 2,
            untouched = 1 };
    }
    private async Task<object?> TrayNotificationSmoke()
    {
        // Hiding the window makes the popup appear as it would for a hidden app.
        Hide();
        using var controller = new CaptureNotifications();
        controller.Show(CaptureSignal.ReplaySaving);
        if (controller.Visible) throw new Exception("Saving popup shown.");
        controller.Show(CaptureSignal.ReplaySaved);
        await Task.Delay(300);
        // Success needs the saved popup visible, not active, and its left edge within 1 unit of
        // the work area's left edge plus 18. The window is shown again only on success.
        if (controller.Visible &&
            !controller.Popup.IsActive &&
            Math.Abs(controller.Popup.Left-(SystemParameters.WorkArea.Left+18))<=1)
        {
            Show(); Activate();
            return new { passed=true,savingClosed=true,movesLeft=true };
        }
        throw new Exception($"Hidden-app popup failed: visible={controller.Visible}, active={controller.Popup?.IsActive}, left={controller.Popup?.Left}, expected={SystemParameters.WorkArea.Left+18}.");
    }
    static bool ShowsButton(ScrollViewer viewer, Button last) => Descendants<Button>(viewer).Contains(last);
    static void ArrangeChatLayout(Grid layout, StackPanel chat)
    {
        // Wide layouts put chat in a second column. The first column is 46% of the width, capped
        // at 564: 1000 gives 460 and 1400 gives 564. Narrow layouts use one star column with chat
        // in row 1 below.
        bool wide = layout.ActualWidth >= 1000;
        layout.ColumnDefinitions[0].Width = wide ? new GridLength(Math.Min(564, layout.ActualWidth * 0.46)) : new GridLength(1, GridUnitType.Star);
        layout.ColumnDefinitions[1].Width = wide ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
        Grid.SetColumn(chat, wide ? 1 : 0);
        Grid.SetRow(chat, wide ? 0 : 1);
        chat.Margin = wide ? new Thickness(24, 32, 0, 0) : new Thickness(0, 20, 0, 0);
    }
    static bool SameUsername(SocialProfile profile, string username) =>
        profile.Username.Equals(username, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Used to drop results after an await when the page, the navigation version or the signed-in
    /// user has changed since the request began.
    /// </summary>
    bool FriendsPageCurrent(int version, string user) =>
        page == "Friends" && navigationVersion == version && account?.Username == user;
    /// <summary>
    /// The snapshot cache is keyed by username, so a repeated person overwrites the earlier entry.
    /// The ref parameter lets the caller keep one four-column grid across calls: it is created on
    /// the first tile and added to people once.
    /// </summary>
    void AddPersonTile(SocialProfile person, StackPanel people, ref UniformGrid? personTiles)
    {
        profileSnapshots52[person.Username] = person;
        personTiles ??= new UniformGrid { Columns = 4 };
        if (!people.Children.Contains(personTiles)) people.Children.Add(personTiles);
        var tile = IdentityButton55(person, 280, true, async (_, _) => await OpenFriendChat52(person));
        personTiles.Children.Add(tile);
    }
    static void AttachFriendSearch(Button search, TextBox query, Func<Task> runSearch)
    {
        search.Click += async (_, _) => await runSearch();
        query.KeyDown += async (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                // Handled is set before the await, because the handler returns to WPF at the first
                // await and the key event keeps routing after that.
                e.Handled = true;
                await runSearch();
            }
        };
    }
}
