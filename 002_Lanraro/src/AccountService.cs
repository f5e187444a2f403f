/*
 * Routes register, login and recovery either to a remote account service, when an address is
 * configured, or to local Store methods run on a worker thread. The address comes from
 * account-service.json beside the executable and is re-read on every access, and remote calls
 * accept only HTTPS or loopback HTTP. A remote call posts the credentials, saves the returned
 * recovery code into the user's account.json, and encrypts the session token for the current
 * Windows user. It also records which service issued the token. Login then pulls the server
 * profile and media down, while register and recover push the local profile up.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Lanraro;

public static class AccountService {
    /// <summary>
    /// The trailing slash is trimmed so routes such as "/login" can be appended by plain
    /// concatenation; an empty value makes Online false.
    /// </summary>
    private static string Url => Store.Read(Path.Combine(AppContext.BaseDirectory, "account-service.json"), new Configuration()).Url.TrimEnd('/');
    public static bool Online => Url.Length > 0;
    public static string Endpoint {
        get {
            var address=new Uri(Url);
            if(address.Scheme!="https"&&!(address.Scheme=="http"&&address.IsLoopback))throw new IOException("The account service requires HTTPS.");
            return Url;
        }
    }
    public static string NormalizeAddress(string value) {
        value=value.Trim().TrimEnd('/');
        if(value.Length>0&&(!Uri.TryCreate(value,UriKind.Absolute,out var address)||(address.Scheme!="https"&&(address.Scheme!="http"||!address.IsLoopback))||address.UserInfo.Length>0||address.Query.Length>0||address.Fragment.Length>0))throw new ArgumentException("Enter an HTTPS service address.");
        return value;
    }
    public static void Configure(string value) => Store.Write(Path.Combine(AppContext.BaseDirectory,"account-service.json"),new Configuration{Url=NormalizeAddress(value)});
    public static string Address => Url;
    public class Configuration{public string Url{get;set;}="";}
    private class Response{public string Username{get;set;}="";public string Token{get;set;}="";public string RecoveryCode{get;set;}="";public string Error{get;set;}="";}
    private static async Task<Account> Call(string route,string user,string password,string code="") {
        var address=new Uri(Url);
        if(address.Scheme!="https"&&!(address.Scheme=="http"&&address.IsLoopback))throw new IOException("The account service requires HTTPS.");
        using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};
        using var result=await http.PostAsJsonAsync(Url+route,new{user,password,code});
        // The body is parsed before the status check so a failure response can still supply its
        // Error text; a null body throws.
        var response=await result.Content.ReadFromJsonAsync<Response>(Store.Json)??throw new IOException("The account service returned an invalid response.");
        // A non-success status becomes an ArgumentException carrying the server's message.
        if(!result.IsSuccessStatusCode)throw new ArgumentException(response.Error);
        // The folder is chosen by the username the server returns, not by the typed one.
        var account=Store.Read(Path.Combine(Store.UserRoot(response.Username),"account.json"),new Account{Username=response.Username});
        account.RecoveryCode=response.RecoveryCode;
        Store.Write(Path.Combine(Store.UserRoot(response.Username),"account.json"),account);
        var folder=Store.UserRoot(response.Username);
        var service=Path.Combine(folder,"service-origin.txt");
        // When no origin is recorded or it differs from the current service, the uploaded-avatar,
        // uploaded-banner and uploaded-effect markers are deleted, because they refer to another
        // service.
        if(!File.Exists(service)||File.ReadAllText(service)!=Url)foreach(var item in new[]{"avatar","banner","effect"})File.Delete(Path.Combine(folder,$"uploaded-{item}.txt"));
        // DPAPI with CurrentUser scope and no extra entropy, so only the same Windows user can
        // decrypt the token file.
        var token=ProtectedData.Protect(Encoding.UTF8.GetBytes(response.Token),null,DataProtectionScope.CurrentUser);
        File.WriteAllBytes(Path.Combine(folder,"service-token.bin"),token);
        File.WriteAllText(service,Url);
        // Login pulls the server profile into the local account, whereas register and recover
        // upload the local profile.
        if(route=="/login") {
            var profile=await SocialService.Profile(account.Username,account.Username);
            account.DisplayName=profile.DisplayName;
            account.Bio=profile.Bio;
            account.ProfileColor=profile.ProfileColor;
            account.NameColor=profile.NameColor;
            account.NameFont=profile.NameFont;
            account.ProfileEffect=profile.ProfileEffect;
            // The three downloads run concurrently; Task.WhenAll keeps argument order, so the
            // results are avatar, banner, effect.
            var downloaded=await Task.WhenAll(SocialService.DownloadMedia(account.Username,profile,false),SocialService.DownloadMedia(account.Username,profile,true),SocialService.DownloadMedia(account.Username,profile,"effect"));
            account.Avatar=downloaded[0];
            account.Banner=downloaded[1];
            account.EffectImage=downloaded[2];
            Store.Write(Path.Combine(folder,"account.json"),account);
        }else await SocialService.UploadProfile(account);
        return account;
    }
    /// <summary>
    /// When offline, the Store call runs via Task.Run so the UI thread is not blocked.
    /// </summary>
    public static async Task<Account> Register(string user,string password) => Online?await Call("/register",user,password):await Task.Run(() => Store.Register(user,password));
    public static async Task<Account> Login(string user,string password) => Online?await Call("/login",user,password):await Task.Run(() => Store.Login(user,password));
    public static async Task<Account> Recover(string user,string code,string password) => Online?await Call("/recover",user,password,code):await Task.Run(() => Store.Recover(user,code,password));
}
