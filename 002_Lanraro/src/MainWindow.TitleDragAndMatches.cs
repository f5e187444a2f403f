/*
 * MaximizedTitleDrag follows mouse moves until the button is released. Past the system drag
 * threshold, it restores the window at the pointer and hands off to DragMove. The small match
 * classes compare checkbox labels with audio devices and installed games with a name.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Lanraro;

public partial class MainWindow
{
    sealed partial class MaximizedTitleDrag
    {
        public MainWindow Host;
        public MouseEventHandler Move;
        public MouseButtonEventHandler Up;
        public Point Start;
        public double Fraction;

        internal void OnUp(object sender, MouseButtonEventArgs e) => Release();

        /// <summary>Stops tracking: both handlers come off the window and the mouse is let go.</summary>
        void Release() { Host.MouseMove -= Move; Host.MouseLeftButtonUp -= Up; Host.ReleaseMouseCapture(); }

        internal void OnMove(object sender, MouseEventArgs next)
        {
            // A move with the button already up ends tracking, just as OnUp would.
            if (next.LeftButton != MouseButtonState.Pressed)
            {
                Release();
                return;
            }
            var position = next.GetPosition(Host);
            if (Math.Abs(position.X - Start.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - Start.Y) < SystemParameters.MinimumVerticalDragDistance)
                return;
            // Converted to screen coordinates before the window is restored, while the position
            // still refers to the current layout.
            var screen = Host.PointToScreen(position);
            Release();
            Host.RestoreTitleAt(screen, Fraction);
            Host.DragMove();
        }
    }

    sealed class SavedClip
    {
        public Clip Clip;

        internal void OnSaved(Clip saved) => Clip = saved;
    }

    sealed class AudioMatch
    {
        public AudioOption Device;

        /// <summary>
        /// Output devices carry the "PC Audio - " prefix, so an output named Speakers matches "PC
        /// Audio - Speakers".
        /// </summary>
        internal bool Matches(CheckBox c) => object.Equals(c.Content, (Device.Output ? "PC Audio - " : "") + Device.Name);
    }

    sealed class GameMatch
    {
        public string Game;

        /// <summary>
        /// Names match when their GameIdentity keys are equal, not by raw text.
        /// </summary>
        internal bool Matches(InstalledGames.Entry g) => GameIdentity.Key(g.Name) == GameIdentity.Key(Game);
    }
}
