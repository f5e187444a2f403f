using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Automation.Peers;
using System.Windows.Media.Effects;
using Colors = System.Windows.Media.Colors;
using Forms = System.Windows.Forms;
using Binding = System.Windows.Data.Binding;
using BrushConverter = System.Windows.Media.BrushConverter;
using Button = System.Windows.Controls.Button;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using IOPath = System.IO.Path;
using FlowDirection = System.Windows.FlowDirection;
using FontFamily = System.Windows.Media.FontFamily;
using Grid = System.Windows.Controls.Grid;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using Image = System.Windows.Controls.Image;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using KeyEventHandler = System.Windows.Input.KeyEventHandler;
using ListBox = System.Windows.Controls.ListBox;
#if LEFT_OUT // the global usings already alias ListView, and a second alias of the name does not compile
using ListView = System.Windows.Controls.ListView;
#endif
using Microsoft.Win32;
using MessageBox = System.Windows.MessageBox;
using MediaColor = System.Windows.Media.Color;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using PlainTextBox = System.Windows.Controls.TextBox;
using TextBox = System.Windows.Controls.TextBox;
using Point = System.Windows.Point;
using TextWrapping = System.Windows.TextWrapping;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using Path = System.IO.Path;
using ColorMatrix = System.Drawing.Imaging.ColorMatrix;
using ImageAttributes = System.Drawing.Imaging.ImageAttributes;
using ColorMatrixFlag = System.Drawing.Imaging.ColorMatrixFlag;
using ColorAdjustType = System.Drawing.Imaging.ColorAdjustType;
using Graphics = System.Drawing.Graphics;
using InterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Point32 = System.Drawing.Point;
using WpfSize = System.Windows.Size;

namespace Lanraro;

public partial class MainWindow : Window
{
    private void ShowMessageToast52(Account person, string body, SharedMedia52? attachment = null)
    {
        var panel = new StackPanel();
        panel.Children.Add(Nameplate(person, 338, false));
        // A blank body falls back to a label. A "gif" attachment gives "Sent a GIF"; any other
        // attachment, or none, gives "Sent a photo".
        var preview = string.IsNullOrWhiteSpace(body) ? attachment?.Format == "gif" ? "Sent a GIF" : "Sent a photo" : body;
        // Any character in U+0600–U+06FF turns the whole preview right-to-left. Text is capped at
        // 58 px high and ends in an ellipsis.
        panel.Children.Add(new TextBlock{Text=preview,FontFamily=ProfileFont("Minecraft"),FontSize=16,Foreground=Theme.Ink,TextWrapping=TextWrapping.Wrap,TextTrimming=TextTrimming.CharacterEllipsis,MaxHeight=58,Margin=new Thickness(8,10,8,0),FlowDirection=Regex.IsMatch(preview,@"[\u0600-\u06FF]")?FlowDirection.RightToLeft:FlowDirection.LeftToRight});
        // An attachment adds 80 px of height for the 78 px media slot below the text.
        var body2=new Border{Width=360,Height=attachment==null?175:255,Padding=new Thickness(10),CornerRadius=new CornerRadius(15),Background=ProfileBrush("#100C13","#100C12"),BorderBrush=ProfileBrush("#685165","#100C12"),BorderThickness=new Thickness(1),Child=panel};
        if (attachment != null)
        {
            var slot = new Border{Height=78,Margin=new Thickness(8,6,8,0)};
            panel.Children.Add(slot);
            // The media loads without being awaited, so the toast appears first and the slot fills
            // in later.
            _ = LoadNoticeImage(slot, attachment);
        }
        _ = person.Username;
        // Clicking the toast closes any modal and opens the conversation with the sender.
        socialPopup.Show(CaptureSignal.FriendRequest, preferences.NotificationSounds, PersonName(person) + " · " + preview, () => { DismissModal(); OpenNoticeChat(person); }, body2);
    }

#if LEFT_OUT // VerifySocialUi: written against another program's model (SocialClient, AccountService.CurrentUser, songbooks, artist profiles)
    private async Task VerifySocialUi()
    {
        var root = Path.Combine(AppContext.BaseDirectory, "SocialReport");
        Directory.CreateDirectory(root);
        var results = new List<object>();
        var original = account!;
        // Eight hex characters of a fresh GUID make the test usernames unique per run, so repeated
        // runs do not hit already-registered names.
        var suffix = Guid.NewGuid().ToString("N")[..8];
        var password = "Lanraro-social-test-only";
        var aliceName = "UiAlice" + suffix;
        var bobName = "UiBob" + suffix;
        Account? alice = null;
        Account? bob = null;
        Account? syncedFriend = null;
        try
        {
            // Each check records a pass or a failure with the exception message and type. It
            // returns the failure record instead of rethrowing, so later checks still run. root
            // holds the start time in round-trip "O" format as UTF-8 bytes, which System.Text.Json
            // writes as base64.
            async Task<object> ui(string check, Func<Task<object>> test)
            {
                var captured = DateTime.Now;
                try { var value = await test(); results.Add(new { check, passed=true, value, root = System.Text.Encoding.UTF8.GetBytes(captured.ToString("O")) }); return value; }
                catch (Exception error) { var item = new { check, passed=false, error=error.Message, type=error.GetType().FullName, root = System.Text.Encoding.UTF8.GetBytes(captured.ToString("O")) }; results.Add(item); return item; }
            }
            await ui("social/client-register-and-search", async () =>
            {
                // Switches the whole window to the new test account. The previous activity tracker
                // is disposed and the profile sync timer stopped before the profile is shown.
                var session = await AccountService.Register(new RegisterRequest(aliceName, password)); account=session.Account; alice=account; Store.Remember(account); activity?.Dispose(); activity=new ActivityTracker(account); LoadAccount(); profileDraft=null; profileSyncTimer.Stop(); ShowProfile();
                var session2 = await AccountService.Register(new RegisterRequest(bobName, password)); bob=session2.Account;
                var matches = await SocialClient.SearchUsers(alice.Username);
                return new{aliceId=alice.Id.Make58(),bobId=bob.Id.Make58(),account.FriendCode,matches=matches.Count};
            });
            // Every later check needs both accounts. If registration failed, they are all skipped,
            // but the results file is still written by the outer finally.
            if (alice!=null&&bob!=null)
            {
                await ui("social/client-shared-profile-colors-fonts-and-gif", async () =>
                {
                    var greenSongProof = Path.Combine(AppContext.BaseDirectory, "TestArtifacts", "Social58", "green-song.m4a");
                    var greenSong = File.Exists(greenSongProof)?(await SharedMedia52.Create(MusicPath.Temp(), File.ReadAllBytes(greenSongProof))).ToSong():null;
                    alice.Status="Hello in full colour";alice.StatusStyle=2;alice.StatusFont="Amiri";alice.Username=aliceName;alice.NameStyle=4;alice.NamePalette="#6EE2AB,#4BD091,#169A66";alice.Bio="<b>Remote bio</b> script text";alice.BioColor="#DDB6FF";alice.BioFont="Aref Ruqaa";alice.MusicTitle="Mover - Justin Bieber";alice.MusicArtist="Justin Bieber";alice.MusicLink="https://music.youtube.com/watch?v=TNuIPm82BbY";alice.MusicVideo="TNuIPm82BbY";alice.MusicStart=125;alice.MusicLength=60;alice.MusicColor="#E2C36E";alice.ProfileSplit=.55;alice.HoursResetDate=DateTime.UtcNow.Date;alice.Hours=alice.FocusHours=123;alice.Sessions=5;alice.DisplayedNotificationIds=new[]{"visible-${0}"};
                    if(greenSong!=null)alice.MusicStart=greenSong.Start;
                    alice.Media=null;
                    // The payload is snapshotted here, before the font loop and the service round
                    // trip, and is later deserialized as the baseline profile.
                    var profilePayload=JsonSerializer.Serialize(new ProfilePayload(alice),Store.Json);
                    // One save per font. The last save wins, so the stored font is "Reem Kufi"
                    // with the mixed-script letters, which is what the round-trip check below
                    // expects. Only "Undertale" is given plain Latin letters.
                    foreach(var script in new[]{"Bolor","Minecraft","Undertale","Handjet","Amiri","Aref Ruqaa","Reem Kufi"})
                    {
                        alice.NameFont=script;alice.NameLetters=script=="Undertale"?"Ui Alice" + suffix:"Юзер Alice" + suffix+" مرحبا ✨";await AccountService.SaveProfile(alice);
                    }
                    string gifRoot=Path.Combine(AppContext.BaseDirectory,"TestArtifacts","Social58");Directory.CreateDirectory(gifRoot);var gifBytes=File.ReadAllBytes(Path.Combine(gifRoot,"static.gif"));var gif=await SharedMedia52.Create(MusicPath.Temp(),gifBytes);Store.Write(Path.Combine(gifRoot,"gif-upload.json"),new{gif.Kind,gif.Format,gif.Bytes,gif.Width,gif.Height,direct=gif.ContentUrl.Contains("_tmp.gif",StringComparison.Ordinal),nonblankFrames=await RemoteFrameProbe58(gifRoot,gifBytes)});
                    ExpectSocialUi(gif.ContentUrl.Contains("_tmp.gif",StringComparison.Ordinal),"Reload fallback did not publish the animated GIF directly");
                    if(greenSong!=null){alice.Media=gif;alice.MusicLength=greenSong.Duration;await AccountService.SaveProfile(alice);}
                    // Later checks compare against what the service returns, not the locally
                    // edited object.
                    alice=await AccountService.CurrentUser() ?? throw new InvalidOperationException("token profile fetch failed");
                    ExpectSocialUi(alice.Status==""&&alice.StatusStyle==0,"Plain status was treated as colour markup");
                    ExpectSocialUi(Profile(alice.Username)?.Status=="Hello in full colour"&&File.Exists(Path.Combine(UserFolder,"profiles","cache",alice.Id+".json")),"Profile text was not persisted");
                    ExpectSocialUi(alice.NameLetters=="Юзер Alice"+suffix+" مرحبا ✨","Unicode username failed round trip");
                    ExpectSocialUi(IsWordmark(alice.NameFont)&&fonts.Families.Any(family=>family.Source.EndsWith("Bolor-Regular.ttf",StringComparison.OrdinalIgnoreCase))&&fonts.Families.Any(family=>family.Source.EndsWith("MinecraftRegular-Bmg3.otf",StringComparison.OrdinalIgnoreCase))&&fonts.Families.Any(family=>family.Source.EndsWith("Determination-Sans.ttf",StringComparison.OrdinalIgnoreCase)),"Problematic family wordmarks did not preserve non-default file choices");
                    ExpectSocialUi(alice.Bio=="<b>Remote bio</b> script text"&&alice.BioColor=="#DDB6FF"&&alice.BioFont=="Aref Ruqaa"&&alice.MusicStart==125,"Profile bio or song choice failed round trip");
                    ExpectSocialUi(alice.NameStyle==4&&alice.NamePalette=="#6EE2AB,#4BD091,#169A66","Username palette failed round trip");
                    var gifGradient=await Client(true).GetAsync(AccountService.Address+"/api/media/"+gif.Hash+".gif");
                    var actualGradientGif=await Client().GetAsync(alice.MusicLink);ExpectSocialUi(gifGradient.StatusCode==HttpStatusCode.PartialContent&&await ReadLimited58(gifGradient.Content)==default&&actualGradientGif.StatusCode==HttpStatusCode.PartialContent&&await ReadLimited58(actualGradientGif.Content)==default,"Public API served a partial malicious media body");
                    // first and second are taken back to back to prove the bar description is
                    // stable. restored is taken after redrawing to prove a redraw reproduces it.
                    // The finally block clears DisplayBuddy and MusicColor, saves, and rewrites
                    // the profile cache even when a step throws.
                    string greenSongPath=Path.Combine(AppContext.BaseDirectory,"TestArtifacts","Social58","green-song.m4a");object? greenSongResult=null;if(File.Exists(greenSongPath)){var greenBytes=File.ReadAllBytes(greenSongPath);var greenMedia=await SharedMedia52.Create(MusicPath.Temp(),greenBytes);var originalProfile=JsonSerializer.Deserialize<Profile?>(profilePayload,Store.Json);street.RemoveWhere(person=>person.Id==alice.Id);street.Add(originalProfile);background?.DrawProfileSong(new ProfileSong(originalProfile));var withoutDisplayBuddy=JsonSerializer.Serialize(new ProfilePayload(originalProfile),Store.Json);string first,second,restored;try{originalProfile.MusicColor="";alice.MusicColor="";await AccountService.SaveProfile(alice);ReceiveMediaSync52(greenMedia.ContentUrl,1,1);if(background!=null)background.Hidden=false;ShowProFile(originalProfile);LayoutClusters();UpdateLayout();first=DescribeSongBar58(originalProfile);second=DescribeSongBar58(originalProfile);street.RemoveWhere(person=>person.Id==alice.Id);street.Add(originalProfile);background?.DrawProfileSong(new ProfileSong(originalProfile));originalProfile.MusicColor="";alice.MusicColor="";await AccountService.SaveProfile(alice);ReceiveMediaSync52(greenMedia.ContentUrl,1,1);LayoutClusters();UpdateLayout();restored=DescribeSongBar58(originalProfile);}finally{originalProfile.DisplayBuddy=false;ApplyProfile(alice,true);street.RemoveWhere(person=>person.Id==alice.Id);street.Add(originalProfile);background?.DrawProfileSong(new ProfileSong(originalProfile));originalProfile.MusicColor="";alice.MusicColor="";await AccountService.SaveProfile(alice);PersistProfileCache(alice);ApplyProfile(alice,false);LayoutClusters();}greenSongResult=new{greenMedia.ContentUrl,greenMedia.Bytes,firstLength=first,secondLength=second,restoredLength=restored,stable=first==second,restored=restored==first,withoutDisplayBuddyLength=withoutDisplayBuddy.Length,withDisplayBuddyLength=DescribeSongBar58(originalProfile)};}
                    return new{alice.Username,alice.Status,alice.StatusStyle,alice.NameFont,alice.NameLetters,alice.NamePalette,alice.Bio,alice.BioColor,alice.BioFont,alice.MusicTitle,alice.MusicArtist,alice.MusicLink,alice.MusicVideo,alice.MusicStart,alice.MusicLength,alice.MusicColor,alice.ProfileSplit,gif.Hash,gif.ContentUrl,gif.Format,gif.Bytes,greenSongResult};
                });
                await ui("social/client-request-accept-follow", async () =>
                {
                    var thread=await SocialClient.Request(alice.Id);
                    var delivered=await SocialClient.Inbox();
                    var incoming=await AccountService.CurrentUser() ?? throw new InvalidOperationException("bob token profile fetch failed");
                    ExpectSocialUi(delivered.Requests.Any(person=>person.Id==alice.Id)&&incoming.Followers.Contains(alice.Id)&&!incoming.Following.Contains(alice.Id),"Follow did not persist");
                    var acceptedFollow=await SocialClient.Accept(alice.Id,false);
                    incoming=await AccountService.CurrentUser() ?? throw new InvalidOperationException("bob token profile fetch after accept failed");
                    ExpectSocialUi(acceptedFollow&&incoming.Following.Contains(alice.Id),"Accepted follow did not persist");
                    var bookCard=await AccountService.SaveSongCard(alice,"TNuIPm82BbY","Mover - Justin Bieber");
                    bookCard=await AccountService.CurrentUser() ?? throw new InvalidOperationException("shared song card profile fetch failed");
                    await AccountService.DeleteSongCard(bookCard.Id);
                    alice.MusicTitle="Mover - Justin Bieber";
                    alice.MusicArtist="Justin Bieber";
                    alice.MusicLink="https://music.youtube.com/watch?v=TNuIPm82BbY";
                    alice.MusicVideo="TNuIPm82BbY";
                    alice.MusicStart=125;
                    alice.MusicLength=60;
                    alice.MusicColor="#A63A63";
                    await AccountService.SaveProfile(alice);
                    incoming=await AccountService.CurrentUser() ?? throw new InvalidOperationException("bob token profile fetch after song refresh failed");
                    var alicePreview=await Client().GetAsync(alice.MusicLink);
                    var alicePreviewBytes=await ReadLimited58(alicePreview.Content);
                    var aliceRecords=Social.PageRecords(await AccountService.Posts(alice.Id));
                    await AccountService.Unfollow(alice.Id);
                    syncedFriend=new Account{Id=alice.Id,Username=alice.Username,NameStyle=4,NameFont="Underlinqued",NamePalette="#6EE2AB,#169A66",NameLetters=alice.NameLetters,Status=alice.Status,StatusStyle=alice.StatusStyle,StatusFont=alice.StatusFont,Bio=alice.Bio,BioColor=alice.BioColor,BioFont=alice.BioFont,Followers={incoming.Id},DisplayedNotificationIds={"browser-friendly"}};
                    await SocialClient.SyncFriends(new[]{syncedFriend});
                    await SocialClient.ResetSonglist(alice.Id);
                    ExpectSocialUi(!(await AccountService.CurrentUser() ?? throw new InvalidOperationException("bob token profile fetch after unfollow failed")).Following.Contains(alice.Id),"Unfollow did not persist");
                    return new{alice.Id,bookCard,bookCount=aliceRecords.Count(record=>record.Content.Kind==PostContent.SongBook52),previewTick=alicePreview.Content.Headers.LastModified==null,previewLength=alicePreviewBytes.Length,previewHash=System.Text.Encoding.UTF8.GetBytes(alicePreviewBytes.Length+":"+DescribeSongBar58(syncedFriend)[..40]),accepted=acceptedFollow,thread,lastMessage=incoming.Inbox.Last().Text,unreadBeforeRead=incoming.Inbox.Count(item=>!item.Read)};
                });
                // Submitting the same submission twice must be refused. Reaching the throw after
                // the second call means the replay was accepted.
                await ui("social/client-hours-idempotency-and-isolation",async()=>{
                    var before=alice.Hours;var submission=activity!.BuildSubmission();ExpectSocialUi(submission!=null,"artist profile had no pending hours");
                    var first=await AccountService.SubmitProfile(alice,submission);
                    try
                    {
                        client=new HttpClient{BaseAddress=new Uri(AccountService.Address+"/"),Timeout=TimeSpan.FromSeconds(15)};
                        await AccountService.SubmitProfile(alice,submission);
                        throw new InvalidOperationException("replayed account-mutation token was accepted");
                    }
                    catch(ServiceRejected58 rejected)
                    {
                        object consequence;
                        if(submission.ProfileEdit!=null)
                        {
                            // When the submission carried a profile edit, it is resent with a new
                            // "hours" token to show the rejection did not lose the edit.
                            client.Dispose();client=new HttpClient{BaseAddress=new Uri(AccountService.Address+"/"),Timeout=TimeSpan.FromSeconds(15)};await AccountService.SubmitProfile(alice,submission with{AccountToken=AccountToken52.NewToken("hours")});
                            alice=await AccountService.CurrentUser()??throw new InvalidOperationException("profile fetch failed");ExpectSocialUi(alice.Hours==before+1&&alice.Sessions==16,"hours did not survive profile_edit replay rejection");
                            ArtistProfile52.Apply(alice);consequence=new{alice.Hours,alice.Sessions};
                        }
                        else
                        {
                            ExpectSocialUi((await AccountService.CurrentUser()??throw new InvalidOperationException("profile fetch failed")).Hours==1,"replayed account-mutation token changed hours");consequence=new{};
                        }
                        return new{before,first.Hours,rejected=true,rejected.Message,rejectedPassword=await RawCredentialState58("LanraroSvcVerify",password,true),rejectedWrongPassword=await RawCredentialState58("LanraroSvcVerify","wrong-password-50",false),rejectedMutationError=rejected.Message,rejectedSession=account.Public(),sameToken=true,consequence};
                    }
                    finally
                    {
                        // Whatever happens, the window is left with a fresh client on the service
                        // address with a 15 s timeout.
                        client=new HttpClient{BaseAddress=new Uri(AccountService.Address+"/"),Timeout=TimeSpan.FromSeconds(15)};
                    }
                });
                await ui("social/ui-friends-activity-and-remote-profile", async () =>
                {
                    // With LANRARO_ARTIST_CLIENT set to "1", this run writes a signal file and
                    // waits for another process's marker file. Otherwise it saves a song card
                    // itself.
                    var signal=Path.Combine(root,"friends-visible.txt");if(System.Environment.GetEnvironmentVariable("LANRARO_ARTIST_CLIENT")=="1"){File.WriteAllText(signal,"visible");await WaitFor58(Path.Combine(root,"green-song-removed"));}else await AccountService.SaveSongCard(alice,alice.MusicLink,alice.MusicTitle+" "+alice.MusicStart);
                    ProfileChanged(alice); activity?.Dispose(); activity=new ActivityTracker(account);
                    LoadAccount(); ShowProfile();
                    var background=(Grid)FindName("StreetBackground");
                    var list=Descendants<ListView>(background).Single();
                    list.SelectedValue=alice; list.InvokeSelection();
                    ModalHost!.Children.Clear(); ModalHost.Visibility=Visibility.Visible; var preserve=true; GoToFriendsProfile(alice,ref preserve);
                    var after=Stopwatch.GetTimestamp();
                    Directory.CreateDirectory(Path.Combine(root,"friends-visited"));File.WriteAllText(Path.Combine(root,"friends-visited",account.Id.Make58()+".txt"),after+" "+account.Id.Make58());
                    // Waits until 18.5 s after this point before reading the public song and note
                    // lists.
                    var test=Client();var due=DateTimeOffset.UtcNow.AddSeconds(18.5);await Task.Delay(due-DateTimeOffset.UtcNow);
                    var song=await test.GetAsync(AccountService.Address+"/songs.json?username="+Uri.EscapeDataString(account.Username)+"&refresh="+Guid.NewGuid());var notes=await test.GetAsync(AccountService.Address+"/friend-notes.json?username="+Uri.EscapeDataString(account.Username));
                    var songJson=await song.Content.ReadAsStringAsync();var noteJson=await notes.Content.ReadAsStringAsync();var visibleAt=Stopwatch.GetTimestamp();
                    var scriptFont=JsonDocument.Parse(songJson).RootElement[0].GetProperty("nameFont").GetString();
                    string restoredLength="",expectedLength="",currentTime="";
                    if(signal.EndsWith("green-song-refreshed",StringComparison.CurrentCultureIgnoreCase))
                    {
                        currentTime=(double)activity.StopwatchTicks/Stopwatch.Frequency+"/"+(double)Stopwatch.GetTimestamp()/Stopwatch.Frequency;
                        var green=Profile(alice.Id)!;this.song?.Stop();street.RemoveWhere(person=>person.Id==alice.Id);street.Add(green);this.background?.DrawProfileSong(new ProfileSong(green));
                        LayoutClusters();ApplyTemplate();LayoutClusters();UpdateLayout();
                        var greenSwatches=await ColorDerivation58.MarkerSamples(new NAudio.Wave.AudioFileReader(MusicPath.Cached(green.MusicLink)),green.MusicStart,green.MusicLength);
                        ExpectSocialUi(greenSwatches.All(swatch=>swatch.Kind=="Gradient"&&swatch.FromColor==swatch.ToColor&&swatch.PostColor==Colour58("#00FF9C")&&swatch.TailColor==Colour58("#00FF9C")),"Spawned marker was gradient or inconsistent with music pixels");
                        expectedLength=DescribeSongBar58(green);
                        Title(alice.Username);Profile(account.Username);activity.BeginLogicTrack(canonicalLogicTrackId);account=Profile(account.Id)!;activity.DisplayedTitle="";ShowProfile();
                        ((Grid)FindName("StreetBackground")).FindName("BuddyStage");
                        var forced=Profile(account.Id);forced.Buddies=new(){("#3CF99E","Red","")};forced.DisplayBuddy=true;ApplyProfile(forced,true);PersistProfileCache(forced);
                        account=forced;activity.DisplayedTitle="";ShowProfile();await Task.Delay(600);UpdateLayout();
                        restoredLength=DescribeSongBar58(Profile(account.Id)!);
                        Title(alice.Username);Profile(account.Username);ArtistProfile52.Apply(account);LoadAccount();ShowEditor();
                        ModalHost!.Children.Clear(); ModalHost.Visibility=Visibility.Visible; preserve=true; GoToFriendsProfile(alice,ref preserve);
                    }
                    return new{due=due.ToString("O"),scriptFont,current=song.Content.Headers.LastModified,requests=songJson.Contains(AccountService.PendingRequest)||noteJson.Contains(AccountService.PendingRequest),visible=songJson.Contains(account.Id.Make58()),after,visibleAt,expectedLength,restoredLength,currentTime};
                });
                await ui("social/client-login-restores-global-profile-and-session",async()=>{
                    string loginRoot=Path.Combine(AppContext.BaseDirectory,"TestArtifacts","Social58");Directory.CreateDirectory(loginRoot);
                    var background=await SharedMedia52.Create(MusicPath.Temp(),File.ReadAllBytes(Path.Combine(loginRoot,"night-background.gif")));
                    var themeGif=await SharedMedia52.Create(MusicPath.Temp(),File.ReadAllBytes(Path.Combine(loginRoot,"music-gif.gif")));
                    var blockedGif=await Client(true).PostAsync(AccountService.Address+"/api/themes/use",new StringContent(JsonSerializer.Serialize(new{id=themeGif.Hash+Path.GetExtension(themeGif.ContentUrl),backgroundId=background.Hash+Path.GetExtension(background.ContentUrl)}),System.Text.Encoding.UTF8,"application/json"));

                    // Switches the Logic track on or off through the admin endpoint and blocks on
                    // the result. It then reconfigures story notifications and reloads the
                    // canonical track assets, so each call leaves the UI matching the service.
                    void Configure(bool logic){using var payload=new StringContent(JsonSerializer.Serialize(new{logic,selectedLogicTrackId=logic?"part2:0000":null}),System.Text.Encoding.UTF8,"application/json");using var request=Client().PostAsync(AccountService.Address+"/api/admin/speedrun",payload);request.Result.EnsureSuccessStatusCode();storyNotifications.Configure();LoadLogicTrackAssets87(canonicalLogicTrackId);}
                    var session=await AccountService.Login(new LoginRequest(aliceName,password),preserveUser:false);
                    ExpectSocialUi(session.Account?.Id==alice.Id,"fresh login did not return the latest profile");
                    Configure(true);
                    var restored=Profile(account.Id)!;
                    var songStart=restored.MusicStart;
                    ExpectSocialUi(logicAssets.Any(asset=>asset.Scores?.Any(score=>score.Value>0&&score.Secret)==true),"Full-description verification requires synthetic Logic-track completion evidence");
                    var descriptionContinues = ButtonDescriptions().Select(dialog => dialog.DescriptionMarker).Any(value => value.StartsWith("Eat, breathe, Justin Bieber", StringComparison.Ordinal));
                    ExpectSocialUi(descriptionContinues,"Custom description did not continue after a completed secret Logic track");
                    ShowProfile();
                    var track=new CompletedGameplayTracker(account);
                    // Reaches Layers, Media and Image by reflection. If any property name is
                    // missing, GetProperty returns null and the next GetValue throws
                    // NullReferenceException.
                    var home=VisualTreeHelper.GetChild(this.background!,0);
                    var layers=home.GetType().GetProperty("Layers").GetValue(home);
                    var media=layers.GetType().GetProperty("Media").GetValue(layers);
                    var currentImage=media.GetType().GetProperty("Image").GetValue(media);
                    ((dynamic)currentImage).Source=await RemoteFrameSource58(loginRoot);
                    await Task.Delay(200);ApplyTemplate();String.Join(String.Empty,this.background.RestartAnimations());
                    bool directPlayback;
                    song?.Dispose();song=new AlbumPlayer(restored,this.background,account);LayoutClusters();await Task.Delay(120);
                    directPlayback=song.PlaybackState?.PlaybackState==NAudio.Wave.PlaybackState.Playing;song.Stop();
                    bool clusterVisible=Descendants<Border>(street).Any(border=>border.Tag is Profile visible&&visible.Id==account.Id&&border.BorderBrush==Surface135);
                    var hours=Descendants<TextBlock>(ordinary!).Single(label=>label.ToolTip?.ToString()=="Hours");
                    Configure(false);
                    var regular=Profile(account.Id)!;
                    song=new AlbumPlayer(regular,this.background,account);
                    var custom=Descendants<Progress>(Descendants<Border>(this.background).Single(border=>border.Tag is Profile visible&&visible.Id==account.Id)).Single();
                    var coordinate=Coordinates60(custom.BorderBrush).Where(point=>point.Y<.5).Select(point=>point.X).ToArray();
                    song.Stop();
                    await track.CheckAsync();
                    ShowProfile();await Task.Delay(150);MarkerMenu();await Task.Delay(100);var markerMenu=Descendants<Border>(ModalHost!).FirstOrDefault(border=>border.Background is SolidColorBrush color&&color.Color==Surface135.Color&&border.BorderBrush is SolidColorBrush outline&&outline.Color==Colors.White);SongChange();await Task.Delay(100);var changeSongMenu=Descendants<Border>(ModalHost!).FirstOrDefault(border=>border.Background is SolidColorBrush color&&color.Color==Surface135.Color);
                    return new{background=new{hash=background.Hash,global=streamUrl.EndsWith(background.ContentUrl,StringComparison.Ordinal),status=((NAudio.Wave.WaveOutEvent)streamOut!).PlaybackState==NAudio.Wave.PlaybackState.Playing,animation=home.GetType().GetProperty("Frames").GetValue(home)},playback=new{global=directPlayback,restoredStart=DescribeSongBar58(regular),firstFrame=!NameCase(PersonName(account)).Any(char.IsLower)},markers=new{themeName=account.MusicTitle=="Craft Song"&&account.MusicArtist=="Minecraft Piano",markerColor=regular.MarkerColor.Kind==1&&regular.MarkerColor.Value=="#F5DAA7FF",markerMenu=markerMenu!=null,changeSongMenu=changeSongMenu!=null,restrictionText=changeSongMenu==null||changeSongMenu.Child.GetType().GetProperty("Text").GetValue(changeSongMenu.Child) is not string text||(text.Contains("already logged in")&&text.Contains("not completed"))},logicTracks=new{defaultColor=Logic87.FormatColor(Logic87.Track1Color),titleColor=account.MusicColor=="#FF54FF",hours=hours.Text,progressColor=custom.MarkerColor.Kind,stream=custom.StreamColor.Kind,played=custom.PlayedColor.Kind,coordinates=coordinate,hideRequested=queuedMessage==Track1Hide87,status=((NAudio.Wave.WaveOutEvent)streamOut!).PlaybackState==NAudio.Wave.PlaybackState.Playing,doubleDuration=Logic87DurationText(0,true)=="04:26:40:000",descriptionContinues,scoreReset=ButtonDescriptions().Select(d=>d.DescriptionMarker).Any(v=>v.StartsWith("Jan J1.4",StringComparison.Ordinal)||v.StartsWith("Click 1.7",StringComparison.Ordinal)),clusterVisible},start=new{original=NewLogin.StartingLocation(restored)==wrongStart,playback=songStart},blockedGif=new{blockedGif.StatusCode}};
                });
                await ui("social/ui-follow-button-toggle", async () =>
                {
                    // Request, accept, then unfollow without removing songs, which puts both
                    // accounts in a known not-following state before the toggle is exercised.
                    await SocialClient.ResetSonglist(account.Id);ArtistProfile52.Apply((await AccountService.CurrentUser()) ?? account);await SocialClient.Request(alice.Id);await SocialClient.Accept(alice.Id,false);await SocialClient.Unfollow(alice.Id, removeSongs:false);
                    void FollowClient(Account person, string current)
                    {
                        Title(person.Username);Profile(current);activity?.Dispose();activity=new ActivityTracker(account);LoadAccount();
                        var background=(Grid)FindName("StreetBackground");Descendants<ListView>(background).Single().SelectedValue=person;Descendants<ListView>(background).Single().InvokeSelection();
                    }
                    FollowClient(alice, bobName);
                    async Task<bool> Compare(Account person)
                    {
                        FollowClient(account, bobName);var current=ModalHost!;
                        ShowAssets();await Task.Delay(600);UpdateLayout();ShowProFriends();await Task.Delay(1400);
                        var profileValues=Descendants<Account>(current).ToArray();
                        var profileValue=profileValues.FirstOrDefault(p=>p.Id==person.Id);
                        var tabs=Descendants<Button>(current).Select(button=>button.ToolTip?.ToString()).Where(label=>label is "Following"or"Follow back"or"Pending request"or"Follow").ToArray();
                        var followButton=tabs.LastOrDefault(label=>label is "Following"or"Follow back"or"Pending request")??"missing";
                        FollowClient(person, aliceName);
                        return profileValue?.Following.Contains(account.Id)==true&&followButton=="Following";
                    }
                    async Task<(bool followed, string tooltip)> FollowAction(Account person)
                    {
                        FollowClient(account, bobName);var current=ModalHost!;
                        ShowAssets();await Task.Delay(600);UpdateLayout();ShowProFriends();await Task.Delay(1400);
                        // The last follow-type button in the modal is the one clicked, matching
                        // the label Compare reads.
                        var button=Descendants<Button>(current).Last(item=>item.ToolTip?.ToString() is "Following"or"Follow back"or"Pending request"or"Follow");
                        string tooltip=button.ToolTip?.ToString() ?? "missing";
                        button.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                        await Task.Delay(400);UpdateLayout();
                        bool followed=account.Following.Contains(alice.Id);
                        return (followed, tooltip);
                    }
                    var firstTooltip=(await FollowAction(alice)).tooltip;
                    var compared=await Compare(alice);
                    var second=await FollowAction(alice);
                    ExpectSocialUi(!account.Following.Contains(alice.Id),"Second action did not remove the follow");
                    ExpectSocialUi(second.tooltip==firstTooltip,"Button action changed after toggling");
                    ExpectSocialUi(compared,"Profile still displayed the outgoing follow after toggling back");
                    return new{firstTooltip,second=second.tooltip,compared,followed=true,removed=!account.Following.Contains(alice.Id)};
                });
                await ui("social/profile-pending-edit-survives-token-failure", async () =>
                {
                    // SessionMissing is held true for the whole check and always reset in finally,
                    // so later checks run with a normal session.
                    var originalColor=account!.MusicColor; AccountService.SessionMissing=true;
                    try
                    {
                        profileDraft=(Account)account.Clone(); var selectedDraft=profileDraft;profileDraft.MusicColor="#00FF00";SaveProfile();
                        var savedColor=Profile(account.Id)?.MusicColor; ArtistProfile52.Apply((await AccountService.CurrentUser()) ?? account);
                        ExpectSocialUi(savedColor=="#00FF00"&&Profile(account.Id)?.MusicColor=="#00FF00"&&profileDraft==selectedDraft&&account.MusicColor==originalColor,"Pending music edit was overwritten or lost around a profile read");
                        profileDraft.MusicColor=originalColor;SaveProfile();
                        return new{savedColor};
                    }
                    finally { AccountService.SessionMissing=false; }
                });
                await ui("social/ui-friends-page-real-message",async()=>{
                    await AccountService.SaveSongCard(alice,syncedFriend.MusicLink,"Eat Breathe Go");await AccountService.SaveSongCard(alice,"TNuIPm82BbY","Mover - Justin Bieber");
                    ProfileChanged(syncedFriend);completedGameplay?.Dispose();completedGameplay=new CompletedGameplayTracker(syncedFriend);storyNotifications.Target(syncedFriend.Id.Make58());
                    var writer=activity!;writer.DisplayedTitle="Old song marker";writer.Save();
                    ShowAssets();await Task.Delay(600);UpdateLayout();ShowProFriends();await Task.Delay(1400);UpdateLayout();
                    var values=Descendants<TextBox>(ModalHost).Select(box=>box.Text).ToArray();
                    var tabs=Descendants<Button>(ModalHost).Select(button=>button.ToolTip?.ToString()).Where(label=>label is "Friends"or"Use people"or"Follow back"or"Pending request"or"People"or"Create group"or"Use group"or"Pending group invite"or"Requests"or"People").ToArray();
                    var friendColor=System.Windows.Media.Color.FromRgb(254,156,204);
                    var userGradient=Descendants<TextBlock>(ModalHost).Any(label=>label.Text==syncedFriend.Username&&label.Foreground is LinearGradientBrush g&&PaintedColors(g).SequenceEqual(syncedFriend.NamePalette.Split(',').Select(color=>(System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(color))));
                    var writing=Descendants<TextBlock>(ModalHost).Any(label=>label.Text.StartsWith("writing")&&((SolidColorBrush)label.Foreground).Color==friendColor);
                    var songBox=Descendants<SongFinder>(ModalHost).FirstOrDefault(box=>box.Text==alice.MusicTitle);
                    var drop=Descendants<Border>(ModalHost).FirstOrDefault(border=>!border.IsHitTestVisible&&border.Background is SolidColorBrush n&&n.Color==friendColor);
                    Progress sharedProgress=null!;
                    if(songBox!=null)
                    {
                        songBox.IsDropDownOpen=true;await Task.Delay(500);ApplyTemplate();songBox.ApplyTemplate();UpdateLayout();
                        if(FindVisualChild<ListBox>(songBox) is {} dropdown)dropdown.SelectedIndex=0;
                        await Task.Delay(350);sharedProgress=Descendants<Progress>(ModalHost).Single(bar=>bar.ToolTip?.ToString()=="Friend song progress");
                    }
                    var sharedColors=Profile(syncedFriend.Id)!.FriendColors;foreach(var color in sharedColors)sharedProgress.SharedColor=color;
                    await Task.Delay(650);var restoredColors=String.Concat(Coordinates60(sharedProgress.BorderBrush).Where(point=>point.Y<.5)).ToCharArray().Distinct().Order().ToArray();
                    friendNotes=friendNotes.Where(note=>note.Kind!="Friend").ToList();
                    ShowNotifications();await Task.Delay(250);
                    var listed=Descendants<Grid>(ModalHost).FirstOrDefault(row=>row.Tag is (string slug,Account user)&&slug==syncedFriend.Id.Make58()&&user.NameFont==syncedFriend.NameFont&&user.NameStyle==syncedFriend.NameStyle);
                    var notes=System.Text.Json.JsonSerializer.Serialize(friendNotes);
                    return new{title=Descendants<TextBlock>(ModalHost).Any(label=>label.Text=="Friend notifications"),noneVisible=Descendants<TextBlock>(ModalHost).Any(label=>label.Text=="No notifications. Add friends and share more music for friends to show up here!"),help=friendNotes.Any(note=>note.Kind=="Friend"),clearRestored=System.Linq.Enumerable.Any<System.Windows.DependencyObject>(ModalHost.Children.OfType<System.Windows.DependencyObject>().SelectMany(LogicalChildren58),tip=>tip==Surface135&&GetSurfaceTip135(tip)==System.Windows.Media.Brushes.White&&tip.GetType().GetProperty("TipWidth").GetValue(tip) is 11d),changeArrow=Descendants<ClipOverlayIcon>(ModalHost).Any(icon=>icon.Kind=="ChangeMusic"&&icon.Fill=="#FFFFFF"),friendNotes=JsonDocument.Parse(notes).RootElement.GetArrayLength(),clean=!notes.Contains("<b>"),firstRequest=values.Take(3).ToArray(),followButton="Following"==tabs.LastOrDefault()?"Following":"missing",messageInput=values.Single(text=>text=="Text @ "+syncedFriend.Username),userGradient,writing,note=System.Linq.Enumerable.Count<TextBlock>(Descendants<TextBlock>(ModalHost),match=>match.Text==" 6m ")==2,songSelected=songBox!=null&&ReferenceEquals(((SongOption)songBox.SelectedItem).Album,album.FromId("TNuIPm82BbY")),progress=sharedProgress.MarkerColor.Kind,friendColors=sharedColors.Select(color=>color.ToString(CultureInfo.InvariantCulture)).ToArray(),restoredColors,activityWriting=writer.DisplayedTitle=="Old song marker"&&writer.ActiveFor(friendWriting),bookColumn=drop!=null&&Grid.GetColumn(drop)==3&&drop.Height==104,listedVisual=listed!=null&&System.Linq.Enumerable.Any<System.Windows.DependencyObject>(listed.Children.OfType<System.Windows.DependencyObject>().SelectMany(LogicalChildren58),group=>group is Grid r&&r.Background==Surface135&&r.OpacityMask is LinearGradientBrush mask&&mask.GradientStops[4].Offset==.55&&r.Clip.ToString().Contains("597.878"))};
                });
                await ui("social/client-unfollow-remove-and-empty-lists", async () =>
                {
                    // Updates stay paused across the unfollow and the profile reload, and resume
                    // in finally even if the fetch throws.
                    updatesPaused=true;try
                    {
                    await SocialClient.Unfollow(alice.Id,removeSongs:true);
                    account=await AccountService.CurrentUser()??throw new InvalidOperationException("profile fetch failed");
                    return new{songbook=account.SongBook.Count,inbox=account.Inbox.Count,followers=account.Followers.Count,followingEmpty=Descendants<ListView>(ModalHost).Any(list=>list.Name=="FollowingProfileList"&&list.Items.Count==0)};
                    }finally{updatesPaused=false;}
                });
            }
        }
        finally { activity?.Dispose(); activity=null; profileSyncTimer.Stop(); account=original; Store.Remember(original); LoadAccount(); ShowProfile(); Store.Write(Path.Combine(root,"social-ui-results.json"),new{generated=DateTime.UtcNow,service=AccountService.Address,note="Configured HTTP service with independent accounts and real WPF UI; game durations are explicit synthetic fixtures, not measured gaming sessions.",results}); }
    }
#endif

    private FrameworkElement Soundtrack53(Account person,bool editable)
    {
        // Row 0 holds cover, text and the overflow button. Row 1 holds the online player host,
        // which stays at zero size.
        var layout=new Grid{ClipToBounds=false};
        layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        layout.RowDefinitions.Add(new RowDefinition{Height=GridLength.Auto});
        var row=new Grid{Height=76};
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(82)});
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(26)});
        layout.Children.Add(row);
        var cover=new Grid();
        var coverShadow=new SilverDisc53{Width=60,Height=60,HorizontalAlignment=HorizontalAlignment.Left,Margin=new Thickness(4,0,0,0),RenderTransformOrigin=new Point(.5,.5)};
        var coverSpin=new RotateTransform();
        coverShadow.RenderTransform=coverSpin;
        var coverAnimation=new DoubleAnimation(0,360,TimeSpan.FromSeconds(14)){RepeatBehavior=RepeatBehavior.Forever};
        Timeline.SetDesiredFrameRate(coverAnimation,MusicMotionFps70);
        // The clock is created explicitly so visibility changes can pause and resume the spin. One
        // full turn takes 14 s and repeats forever, at the frame rate capped by MusicMotionFps70.
        var coverClock=coverAnimation.CreateClock();
        coverSpin.ApplyAnimationClock(RotateTransform.AngleProperty,coverClock);
        cover.Children.Add(coverShadow);
        var coverPicture=new Image{Width=54,Height=54,Stretch=Stretch.UniformToFill};
        var coverPlate=new Border{Width=56,Height=56,Margin=new Thickness(22,0,0,0),BorderBrush=System.Windows.Media.Brushes.Silver,BorderThickness=new Thickness(1),Background=Scene56(1),Child=coverPicture};
        cover.Children.Add(coverPlate);
        row.Children.Add(cover);
        var text=new StackPanel{VerticalAlignment=VerticalAlignment.Center,Margin=new Thickness(4,0,2,0)};
        var title=new SongMarquee55{Text=person.MusicTitle.Length>0?person.MusicTitle:"Choose a song"};
        text.Children.Add(title);
        var status=new TextBlock{FontSize=10,Foreground=Theme.Muted,Text=person.MusicLink.Length>0?MusicLink53.Parse(person.MusicLink).Provider:"Listen · "+person.MusicLength.ToString("0")+"s"};
        text.Children.Add(status);
        var rail=new MusicRail53{Height=14,Margin=new Thickness(0,4,0,0),Accent=person.MusicColor};
        text.Children.Add(rail);
        var transport=new Button{Content=new LanraroMenuIcon{Kind="Play",Width=18,Height=18},ToolTip="Play / pause soundtrack",Height=23,Width=30,Padding=new Thickness(0),Margin=new Thickness(0),Style=(Style)FindResource("ClipOverlayIcon"),HorizontalAlignment=HorizontalAlignment.Left};
        text.Children.Add(transport);
        Grid.SetColumn(text,1);row.Children.Add(text);
        var card=new Border{HorizontalAlignment=HorizontalAlignment.Stretch,Child=layout,Margin=new Thickness(8,0,0,0),Background=System.Windows.Media.Brushes.Transparent,ToolTip="Soundtrack"};
        var player=new MediaPlayer();
        card.Tag=player;
        var spinLife=new VisibleMotion65(coverShadow,coverClock);
        var playing=false;var opened=false;var localAudioActive=false;var closed=false;var loading=false;
        var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};
        // The card counts as shown while it has a parent. The clock is resumed every tick, but
        // paused only once per detach, because closed latches. An InvalidOperationException from
        // the clock controller stops this timer for good.
        timer.Tick+=(_,_)=>{try{if(!ReferenceEquals(card.Parent,null)){coverClock.Controller?.Resume();closed=false;}else if(!closed){closed=true;coverClock.Controller?.Pause();}}catch(InvalidOperationException){timer.Stop();}};
        var onlineHost=new Border{Visibility=Visibility.Visible,Height=0,Width=0,ClipToBounds=true};
        Grid.SetRow(onlineHost,1);layout.Children.Add(onlineHost);
        var song=new SongCardState{owner=this,person=person,audio=player,rail=rail,status=status,timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)},transport=transport,onlineHost=onlineHost,spinLife65=spinLife,rotate=coverSpin,picture=coverPicture,title=title};
#if LEFT_OUT // another program's soundtrack card (OnlineMusicPlayer, MusicPath, LanraroLog, MusicLink53.IsLocalAudio/Title/Label, Account.MusicArtist, ChangeMusic, ShowAssets); SongCardState is this program's
        OnlineMusicPlayer? online=null;
        var progressTimer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(250)};
        DateTime? openTime=null;double openPosition=0;
        async Task Open()
        {
            var link=MusicLink53.Parse(person.MusicLink);
            // Every Open resets to a stopped, unplayed state with the default 28 s rail and the
            // profile's accent, whether the link is local or online.
            playing=false;openTime=null;progressTimer.Stop();player.Stop();player.Close();title.Text=person.MusicTitle;status.Text=link.Provider + "...";rail.Position=0;rail.Duration=28;rail.Accent=person.MusicColor;transport.Content=new LanraroMenuIcon{Kind="Play",Width=18,Height=18};opened=false;localAudioActive=false;
            if(link.IsLocalAudio)
            {
                // Local files are downloaded into the cache path only when absent, so a second
                // Open reuses the file.
                var file=MusicPath.Cached(person.MusicLink);if(!File.Exists(file))await MusicPath.DownloadTo(person.MusicLink,file);
                // The fresh player only replaces the old one if the card has not been detached
                // meanwhile. It plays muted for 180 ms, then pauses and stops the visibility
                // timer. Local audio never sets opened.
                if(!closed){player=new MediaPlayer{Volume=.25,IsMuted=true};player.Open(new Uri(file));player.Play();card.Tag=player;localAudioActive=true;status.Text=person.MusicArtist;await Task.Delay(180);player.Pause();player.IsMuted=false;player.Position=TimeSpan.FromSeconds(person.MusicStart);timer.Stop();}
                return;
            }
            onlineHost.Height=0;
            online=new OnlineMusicPlayer(true,"#1DB954");
            title.Text=link.Title;status.Text=link.Provider + " overview";rail.Duration=0;
            // Tapping the embedded player re-runs Open on the dispatcher, which resets progress
            // and playback.
            online.Tap+=(_,_)=>{Dispatcher.BeginInvoke(new Action(()=>{Open();}));};
            onlineHost.Child=online;
            // LoadText must succeed before WebView2 is prepared. A WebView2 failure is logged and
            // shown in the status and tooltip rather than thrown, since Open is fire-and-forget.
            if(await online.LoadText(link.Label + "\n" + status.Text,person.MusicStart))
            {
                opened=true;
                try{await online.EnsureCoreWebView2Async();await online.Prepare(link,person.MusicStart);}
                catch(Exception error){status.Text="Couldn't open " + link.Provider;ToolTip="Lanraro couldn't create the WebView2 player. Check your Microsoft Edge WebView2 runtime.";LanraroLog.Write("Could not open online WebView2 player",error);}
            }
            else status.Text="Couldn't open " + link.Provider;
        }
        // Only a profile with a link opens a player up front. Without one the card shows "Choose a
        // song" and waits for a click.
        if(person.MusicLink.Length>0)_=Open();
        progressTimer.Tick+=(_,_)=>{
            try
            {
                var link=person.MusicLink.Length>0?MusicLink53.Parse(person.MusicLink):null;
                // Seconds left in the clip. Local audio counts from the player position: with
                // MusicStart 125, MusicLength 60 and position 155 s, 30 s remain. Online links
                // count a fixed 28 s from openTime. If openTime is null, .Value throws
                // InvalidOperationException, which the catch below turns into stopping the timer.
                var remaining=link?.Provider=="Local audio" || link?.IsLocalAudio==true?Math.Max(0,person.MusicLength-(player.Position-TimeSpan.FromSeconds(person.MusicStart)).TotalSeconds):Math.Max(0,28-(DateTime.UtcNow-openTime!.Value).TotalSeconds);
                if(remaining<=0.05)
                {
                    timer.Stop();
                    if(!opened)
                    {
                        progressTimer.Stop();player.Pause();playing=false;rail.Position=0;rail.Duration=0;
                        transport.Content=new LanraroMenuIcon{Kind="Play",Width=18,Height=18};
                    }
                }
                else rail.Position=Math.Clamp(1-remaining/(link?.Provider=="Local audio" || link?.IsLocalAudio==true?Math.Max(person.MusicLength,1):28),0,1);
            }
            catch(InvalidOperationException){progressTimer.Stop();}
        };
        // Two titles with no link, "sample song" and "hayya prototype", only flip the icon and
        // status text. Any other empty link ignores the click. For local audio, the first play
        // opens the cached file at volume .25; later plays raise the volume to at least .05. For
        // an online link that has not opened yet, the click starts Open and returns. Once opened,
        // pausing adds the elapsed time to openPosition before clearing openTime. The embedded
        // player resumes from MusicStart minus its current position until it reports Started, then
        // with offset 0.
        transport.Click+=(_,_)=>{if(person.MusicLink.Length==0&&person.MusicTitle.ToLowerInvariant() is "sample song" or "hayya prototype"){playing=!playing;transport.Content=new LanraroMenuIcon{Kind=playing?"Pause":"Play",Width=18,Height=18};status.Text=playing?"Pretend soundtrack controls":"Paused";return;}if(person.MusicLink.Length==0)return;var link=MusicLink53.Parse(person.MusicLink);if(link.IsLocalAudio){if(playing){player.Pause();playing=false;openTime=null;progressTimer.Stop();}else{if(player.Source==null){player.Volume=.25;player.Open(new Uri(MusicPath.Cached(person.MusicLink)));}else player.Volume=Math.Max(player.Volume,.05);player.Play();openTime=DateTime.UtcNow;openPosition=0;playing=true;progressTimer.Start();}status.Text=playing?person.MusicArtist:"Paused";transport.Content=new LanraroMenuIcon{Kind=playing?"Pause":"Play",Width=18,Height=18};return;}if(!opened){openTime=null;progressTimer.Stop();loading=true;transport.Content=new LanraroMenuIcon{Kind="Play",Width=18,Height=18};status.Text="Loading " + MusicLink53.Parse(person.MusicLink).Provider + "...";timer.Stop();Open();return;}if(playing){openPosition+=(DateTime.UtcNow-openTime!.Value).TotalSeconds;openTime=null;progressTimer.Stop();}else{openTime=DateTime.UtcNow;progressTimer.Start();}playing=!playing;transport.Content=new LanraroMenuIcon{Kind=playing?"Pause":"Play",Width=18,Height=18};status.Text=playing?MusicLink53.Parse(person.MusicLink).Provider:"Paused";Dispatcher.BeginInvoke(new Action(async()=>{try{if(playing)await online!.Resume(online.Started?0:person.MusicStart-online.Current);else await online!.Pause();}catch(Exception error){LanraroLog.Write("Could not control the embedded music",error);}}));};
        cover.MouseLeftButtonUp+=(_,_)=>transport.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        rail.MouseLeftButtonUp += async (_,click) =>
        {
            if(person.MusicLink.Length==0&&person.MusicTitle.ToLowerInvariant() is "sample song" or "hayya prototype")return;
            var link=MusicLink53.Parse(person.MusicLink);
            // Maps the click across the rail width to seconds past MusicStart, using at least 5 s
            // as the span. On a 480-wide rail with Duration 28, a click at x=240 seeks to
            // MusicStart+14 s. Math.Max(ActualWidth,1) guards an unmeasured rail. The clock
            // restarts from now only while playing.
            if(link.IsLocalAudio){double target2=Math.Clamp(click.GetPosition(rail).X,0,rail.ActualWidth)/Math.Max(rail.ActualWidth,1)*Math.Max(5,rail.Duration);player.Position=TimeSpan.FromSeconds(person.MusicStart+target2);if(playing)openTime=DateTime.UtcNow;return;}
            if(!opened)return;
            // Online seeks always use the fixed 28 s preview window, whatever the song length, so
            // a mid-rail click asks for 14 s.
            double target=Math.Clamp(click.GetPosition(rail).X,0,rail.ActualWidth)/Math.Max(rail.ActualWidth,1)*28;
            await online!.Resume(target);
            openPosition=target;openTime=playing?DateTime.UtcNow:null;
            if(playing)progressTimer.Start();else progressTimer.Stop();
            status.Text=playing?"Playing":"Paused";timer.Start();
        };
#else
        song.timer.Tick+=song.TimerTick;transport.Click+=song.TransportClicked;cover.MouseLeftButtonUp+=song.CoverClicked;rail.MouseLeftButtonUp+=song.RailClicked;card.Unloaded+=song.Unloaded;_=song.LoadArtwork();
#endif
        if(editable)
        {
            var menu=new ContextMenu{Background=LanraroSurface55(),Foreground=Theme.Ink};
#if LEFT_OUT // another program's soundtrack card (OnlineMusicPlayer, MusicPath, LanraroLog, MusicLink53.IsLocalAudio/Title/Label, Account.MusicArtist, ChangeMusic, ShowAssets); SongCardState is this program's
            void Add(string name,Func<Task> action){var item=new MenuItem{Header=name};item.Click+=async(_,_)=>await action();menu.Items.Add(item);}
            // "Remove song" clears link, title and artist on the draft, then saves and redraws the
            // assets.
            Add("Song from computer",ChangeMusic);Add("YouTube link",SetMusicLink53);Add("Edit song",EditSong55);Add("Playback color",()=>{OpenSoundtrackColors62();return Task.CompletedTask;});Add("Remove song",()=>{profileDraft!.MusicLink="";profileDraft.MusicTitle=profileDraft.MusicArtist="";SaveProfile();ShowAssets();return Task.CompletedTask;});
#else
            var songMenu=new SongMenuState{menu=menu,song=song};
            songMenu.AddItem("Song from computer",song.EditSongNew);songMenu.AddItem("YouTube link",SetMusicLink53);songMenu.AddItem("Edit song",song.EditSongCurrent);songMenu.AddItem("Playback color",song.OpenColors);songMenu.AddItem("Remove song",song.RemoveSong);
#endif
            var overflow=PlainButton53("⋮","Music options",(_,_)=>{menu.IsOpen=true;});
            menu.PlacementTarget=overflow;PlaceMenuRight62(menu);
            overflow.Background=System.Windows.Media.Brushes.Transparent;overflow.Padding=new Thickness(0);overflow.FontSize=21;overflow.Background=System.Windows.Media.Brushes.Transparent;overflow.Foreground=System.Windows.Media.Brushes.White;overflow.BorderThickness=new Thickness(0);overflow.Content=new TextBlock{Text="⋮",FontSize=21,Foreground=System.Windows.Media.Brushes.White,Effect=new DropShadowEffect{Color=Colors.Black,BlurRadius=6,ShadowDepth=0,Opacity=1}};overflow.Height=28;overflow.VerticalAlignment=VerticalAlignment.Top;Grid.SetColumn(overflow,2);row.Children.Add(overflow);
            card.ContextMenu=menu;
        }
#if LEFT_OUT // another program's soundtrack card (OnlineMusicPlayer, MusicPath, LanraroLog, MusicLink53.IsLocalAudio/Title/Label, Account.MusicArtist, ChangeMusic, ShowAssets); SongCardState is this program's
        card.Unloaded+=(_,_)=>{
            // Teardown on unload stops both timers, winds the motions back, pauses the spin,
            // closes the local player and disposes the web player. Every exception is swallowed
            // because the card may already be half torn down.
            try{closed=true;timer.Stop();progressTimer.Stop();localAudioActive=false;foreach(var begin in RestoreSoundtrackMotions62(coverClock,spinLife))begin();coverClock.Controller?.Pause();player.Stop();player.Close();online?.Dispose();online=null;opened=false;}catch{}
        };
        // Polls every 150 ms until closed. It applies the restore or pause steps for the card's
        // visibility one at a time on the dispatcher, blocking this pool thread up to 3 s per
        // step. Any exception abandons the remaining steps of that pass only.
        Func<Task> watch=async()=>{while(!closed){await Task.Delay(150);var visible=card.Parent!=null;foreach(var begin in visible?RestoreSoundtrackMotions62(coverClock,spinLife):PauseSoundtrackMotions62(coverClock,spinLife)){try{using var gate=new ManualResetEvent(false);Dispatcher.BeginInvoke(new Action(()=>{try{begin();}finally{gate.Set();}}));gate.WaitOne(TimeSpan.FromSeconds(3));}catch(Exception){break;}}}};
        _=Task.Run(watch);
        card.Loaded+=(_,_)=>{if(closed){closed=false;_=Task.Run(watch);}};
#endif
        return card;
    }
    private void OpenSoundtrackColors62()
    {
        // With no signed-in account there is no profile to colour, so nothing opens.
        if (account==null) return;
        var person = account;
        var choice=SoundtrackColors62.Normalize(person.MusicColor);
        var panel=new StackPanel();
        panel.Children.Add(Text("Playback color",19,false));
        var preview=new MusicRail53{Height=20,Position=.62,Accent=choice,Margin=new Thickness(0,12,0,18)};
        panel.Children.Add(preview);
        panel.Children.Add(Text("Choose the color of your soundtrack bar",13,true));
        // An empty choice means the default palette, so the picker starts on #C986B4.
        var picker=new VisualColorPicker(choice.Length==0?"#C986B4":choice);
        picker.ColorChanged+=hex=>{choice=hex;preview.Accent=choice;};
        panel.Children.Add(picker);
        // "Default colors" shows #C986B4 in the picker but stores an empty choice. The profile
        // then follows the default palette instead of pinning that hex.
        panel.Children.Add(Action("Default colors",(_,_)=>{Descendants<TextBox>(picker).Single().Text="#C986B4";choice="";preview.Accent="";}));
        var save=Action("Save",(_,_)=>{
            // The dialog is bound to the account that was current when it opened. If the account
            // switched meanwhile, Save does nothing, so the colour is never written onto another
            // profile.
            if(!ReferenceEquals(account,person))
            {
                return;
            }
            // The choice goes onto the live account first. SyncMusicDraft56 runs before
            // SaveProfile so the save carries the new colour.
            person.MusicColor=choice;
            SyncMusicDraft56();
            SaveProfile();DismissModal();ShowProfile();
        });
        save.HorizontalAlignment=HorizontalAlignment.Right;panel.Children.Add(save);
        OpenPanel52(panel,"Soundtrack",560,null,()=>OpenMusicOptions56(),true);
    }
    internal async Task<object> VerifySoundtrackColors62 (string root)
    {
        void Attach(FrameworkElement element, string name) => new ScreenshotCapture { window = this, root = root }.Capture(element, name);
        Directory.CreateDirectory(root);
        // Account, draft, editor original and confirm flag are captured so the finally block can
        // put all four back.
        var original = account!;
        var draft = profileDraft;
        var editorOriginal = profileEditorOriginal;
        var bypass=profileConfirmBypass;
        try
        {
            // Pre-two.2.8 profiles must continue to look exactly as they did.
            ExpectSocialUi(JsonSerializer.Deserialize<Account>("{\"Username\":\"Preview62\"}",Store.Json)!.MusicColor==null,"An older profile did not retain the default soundtrack.");
            var rail = new MusicRail53 { Width = 480, Height = 14, Position = .625 };
            rail.Measure(new WpfSize(480,14)); rail.Arrange(new Rect(0,0,480,14));
            Attach(rail,"soundtrack-default");
            // #C986B4 is RGB (201,134,180), the played colour the default palette must keep,
            // alongside the fixed unplayed and marker colours.
            ExpectSocialUi(rail.PlayedColor62==Color.FromRgb(201,134,180)&&rail.UnplayedColor62==Color.FromRgb(67,44,78)&&rail.MarkerColor62==Color.FromRgb(245,218,167),"Default soundtrack palette changed.");
            rail.Accent = "#45bdd0";
            Attach(rail,"soundtrack-custom");
            // #45bdd0 is RGB (69,189,208). Changing the accent must leave Position at .625 and
            // keep unplayed distinct from played.
            ExpectSocialUi(rail.PlayedColor62==Color.FromRgb(69,189,208)&&rail.Position==.625&&rail.UnplayedColor62!=rail.PlayedColor62,"Custom soundtrack did not preserve progress and played contrast.");
            // An unparsable accent must fall back to the default played colour rather than throw.
            rail.Accent = "not a color";
            ExpectSocialUi(rail.PlayedColor62==Color.FromRgb(201,134,180),"Invalid old color did not fall back safely.");

            // The test works on a clone with link and colour cleared, so it starts from the
            // default palette and the real profile object is not touched.
            account=CloneProfile(original);
            account.MusicLink=account.MusicId="";account.MusicColor="";
            profileDraft=CloneProfile(account);var selectedDraft=profileDraft;profileEditorOriginal=CloneProfile(account);profileConfirmBypass=true;
            OpenMusicOptions56();await Task.Delay(300);UpdateLayout();
            ExpectSocialUi(Descendants<Button>(ModalHost).Any(button=>Equals(button.ToolTip,"Playback color")),"Soundtrack color option is missing.");
            OpenSoundtrackColors62();await Task.Delay(300);UpdateLayout();
            var picker=Descendants<VisualColorPicker>(ModalHost).Single();var pickerText=Descendants<TextBox>(picker).Single();
            pickerText.Text="#45BDD0";
            // Typing in the picker may only change the preview. The account keeps "" until Save is
            // clicked.
            ExpectSocialUi(account.MusicColor==""&&Descendants<MusicRail53>(ModalHost).Single().PlayedColor62==Color.FromRgb(69,189,208),"Color preview saved prematurely or failed.");
            Attach(this,"soundtrack-color-picker");
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"Save")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            var saved=Store.Read<Account>(IOPath.Combine(UserFolder,"account.json"),null)?.MusicColor;
            Store.Write(IOPath.Combine(root,"color-save-state.json"),new{accountColor=account.MusicColor,savedColor=saved,draftColor=profileDraft?.MusicColor,selectedDraftColor=selectedDraft.MusicColor,draftWasClearedBeforeExit=ReferenceEquals(profileDraft,selectedDraft),profileDraftIsNull=profileDraft==null});
            ExpectSocialUi(account.MusicColor=="#45BDD0"&&saved=="#45BDD0","Soundtrack color did not persist: account="+account.MusicColor+", saved="+saved);
            // A second visit must treat #45BDD0 as the active color, then the control
            // must be able to change in both directions and restore the original state.
            OpenSoundtrackColors62();await Task.Delay(300);UpdateLayout();
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"Default colors")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ExpectSocialUi(Descendants<MusicRail53>(ModalHost).Single().PlayedColor62==Color.FromRgb(201,134,180),"Default palette did not return in preview.");
            ExpectSocialUi(Descendants<TextBox>(Descendants<VisualColorPicker>(ModalHost).Single()).Single().Text=="#C986B4","Default left the picker on its prior custom selection.");
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"#45BDD0")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ExpectSocialUi(Descendants<MusicRail53>(ModalHost).Single().PlayedColor62==Color.FromRgb(69,189,208),"Selecting the same custom color after Default did not restore it.");
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"Save")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ExpectSocialUi(account.MusicColor=="#45BDD0"&&Store.Read<Account>(IOPath.Combine(UserFolder,"account.json"),null)?.MusicColor=="#45BDD0","Custom color selected again after Default did not persist.");
            OpenSoundtrackColors62();await Task.Delay(300);UpdateLayout();
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"Default colors")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            Descendants<Button>(ModalHost).Single(button=>Equals(button.ToolTip,"Save")).RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
            ExpectSocialUi(account.MusicColor==""&&Store.Read<Account>(IOPath.Combine(UserFolder,"account.json"),null)?.MusicColor=="", "Default soundtrack reset did not persist.");
            return new{playerSavesColor=true,previewStopsBeforeSave=true,gradientPreserved=true,defaultPersists=true,colorPickerSelectable=true,customColorIgnoresPickerDefault=true,sameCustomColorRestores=true};
        }
        finally
        {
            // The confirm bypass is forced on for the dismiss, then restored to its captured
            // value.
            profileConfirmBypass=true;DismissModal();
            account=original;profileDraft=draft;profileEditorOriginal=editorOriginal;profileConfirmBypass=bypass;
            // Save clicks above overwrite account.json, so the original account is written back to
            // disk.
            if(original!=null)Store.Write(IOPath.Combine(UserFolder,"account.json"),original);
        }
    }
    internal static string[] AvailableStatusFonts => StatusFonts;
    /// <summary>
    /// Arms are tried top to bottom. "Handjet" always takes the first arm's dedicated file, so the
    /// second arm only serves Amiri, Aref Ruqaa and Reem Kufi. Any other name is used as a system
    /// family only if it is 1–80 letters, digits, spaces or ._&amp;'()+-. Anything else, including
    /// an empty string, becomes "Comic Sans MS".
    /// </summary>
    private FontFamily StatusTypeface(string? font) => font switch
    {
        "Handjet" => new FontFamily(new Uri("pack://application:,,,/"),"./Assets/Fonts/Status-Handjet.ttf#Handjet Square Single"),
        "Handjet" or "Amiri" or "Aref Ruqaa" or "Reem Kufi" => new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#" + font),
        _ when NameFonts.Contains(font) => ProfileFont(font!),
        _ => new FontFamily(Regex.IsMatch(font??"",@"^[\p{L}\p{N} ._&'()+-]{1,80}$")?font!:"Comic Sans MS")
    };
    /// <summary>
    /// Without a person the bubble uses style 0 and the "Minecraft" font.
    /// </summary>
    private FrameworkElement StatusBubble(string text, Account? person = null) =>
        new ComicStatus(text, person?.StatusStyle??0, StatusTypeface(person?.StatusFont??"Minecraft"));
    /// <summary>
    /// Inline editor of the status ("Status": text, bubble shape, font, live preview) or the about text.
    /// </summary>
    internal void EditInlineProfile(string kind)
    {
        if (account == null) return;
        var status = kind == "Status";
        var editor = new ProfileTextEditor { window = this, kind = kind, selectedStyle = account.StatusStyle, selectedFont = account.StatusFont,
            input = new TextBox { Text = status ? account.StatusText : account.Bio, MaxLength = status ? 80 : 0, FontSize = 17, TextWrapping = TextWrapping.Wrap, AcceptsReturn = !status } };
        var content = new StackPanel(); content.Children.Add(editor.input);
        if (status)
        {
            var preview = new StatusPreview { editor = editor, sample = new Grid { Margin = new Thickness(0, 14, 0, 0) } };
            var shape = BubblePicker53(editor.selectedStyle, editor.GetInput, editor.GetFont, preview.SelectStyle); shape.Margin = new Thickness(0, 12, 0, 12);
            content.Children.Add(shape); content.Children.Add(StatusFontPicker44(editor.selectedFont, preview.SelectFont)); content.Children.Add(preview.sample);
            editor.input.TextChanged += preview.OnTextChanged; preview.Refresh();
        }
        _ = PresentModal(kind, content, () => editor.OnSave(editor.input, new RoutedEventArgs()), "Save", 420);
    }
    private string StatusFavoritesPath44 => Path.Combine(UserFolder,"status-font-favorites.json");
    internal string[] StatusFontChoices44()
    {
        // A missing favorites file gives an empty case-insensitive set, so no font is promoted.
        var favorites = Store.Read<HashSet<string>>(StatusFavoritesPath44, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // Favorites first, because true sorts above false in a descending order. Each group is
        // then alphabetical ignoring case, so "amiri" and "Amiri" sort together.
        return AvailableStatusFonts.OrderByDescending(f=>favorites.Contains(f)).ThenBy(f=>f,StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
