// Stand-in for XamlAnimatedGif's AnimationBehavior (the package is not served on NuGet): the attached properties and
// events Lanraro uses. Setting SourceUri on an Image starts an Animator for that GIF file; clearing it ends it.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace XamlAnimatedGif;

public delegate void AnimationErrorEventHandler(object sender, AnimationErrorEventArgs e);

public sealed class AnimationErrorEventArgs(object source, Exception exception) : RoutedEventArgs(AnimationBehavior.ErrorEvent, source)
{
    public Exception Exception { get; } = exception;
}

public static class AnimationBehavior
{
    /// <summary>
    /// In this stub, changing SourceUri reads the file only through Uri.LocalPath, so only local
    /// file URIs load; other URIs end in the Error event. The XamlAnimatedGif library also loads
    /// pack and web URIs.
    /// </summary>
    public static readonly DependencyProperty SourceUriProperty = DependencyProperty.RegisterAttached("SourceUri", typeof(Uri), typeof(AnimationBehavior),
        new PropertyMetadata(null, (image, _) => Animator.Start((Image)image)));
    public static readonly DependencyProperty AutoStartProperty = DependencyProperty.RegisterAttached("AutoStart", typeof(bool), typeof(AnimationBehavior), new PropertyMetadata(true));
    public static readonly DependencyProperty CacheFramesInMemoryProperty = DependencyProperty.RegisterAttached("CacheFramesInMemory", typeof(bool), typeof(AnimationBehavior), new PropertyMetadata(false));
    public static readonly DependencyProperty RepeatBehaviorProperty = DependencyProperty.RegisterAttached("RepeatBehavior", typeof(RepeatBehavior), typeof(AnimationBehavior), new PropertyMetadata(default(RepeatBehavior)));
    static readonly DependencyPropertyKey AnimatorKey = DependencyProperty.RegisterAttachedReadOnly("Animator", typeof(Animator), typeof(AnimationBehavior), new PropertyMetadata(null));
    public static readonly RoutedEvent LoadedEvent = EventManager.RegisterRoutedEvent("Loaded", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(AnimationBehavior));
    public static readonly RoutedEvent ErrorEvent = EventManager.RegisterRoutedEvent("Error", RoutingStrategy.Bubble, typeof(AnimationErrorEventHandler), typeof(AnimationBehavior));

    public static Uri? GetSourceUri(Image image) => (Uri?)image.GetValue(SourceUriProperty);
    public static void SetSourceUri(Image image, Uri? value) => image.SetValue(SourceUriProperty, value);
    public static void SetAutoStart(Image image, bool value) => image.SetValue(AutoStartProperty, value);
    public static void SetCacheFramesInMemory(Image image, bool value) => image.SetValue(CacheFramesInMemoryProperty, value);
    public static void SetRepeatBehavior(Image image, RepeatBehavior value) => image.SetValue(RepeatBehaviorProperty, value);
    public static Animator? GetAnimator(Image image) => (Animator?)image.GetValue(AnimatorKey.DependencyProperty);
    internal static void SetAnimator(Image image, Animator? animator) => image.SetValue(AnimatorKey, animator);
    public static void AddLoadedHandler(DependencyObject element, RoutedEventHandler handler) => ((UIElement)element).AddHandler(LoadedEvent, handler);
    public static void AddErrorHandler(DependencyObject element, AnimationErrorEventHandler handler) => ((UIElement)element).AddHandler(ErrorEvent, handler);
}
