/*
 * Drives an editor for a start/end range of audio in a media player: a timer tick moves the range
 * marker to the playback position and loops playback back to the start at the end. Range changes
 * refresh the labels and, unless the range is being dragged, seek both the local player and the
 * linked online audio.
 */
namespace Lanraro;

using System;
using System.Globalization;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

public partial class MainWindow
{
    sealed partial class RangeEditor
    {
        public bool ready;
        public AudioRange55 range;
        public MediaPlayer media;
        public bool playing;
        public ComboBox seconds;
        public TextBlock numbers;
        public bool closed;
        public DispatcherTimer timer;
        public LinkedAudio55 online;
        public TextBlock state;
        public Button playback;
        public string source;
        public string link;
        public Account person;
        public TextBox songName;
        public MainWindow owner;

        internal void Tick(object sender, EventArgs e)
        {
            if (!ready)
            {
                return;
            }
            range.Position = media.Position.TotalSeconds;
            range.InvalidateVisual();
            // Loops only while playing and not editing: for a range of 10–15 s, reaching 15 s
            // jumps back to 10 s.
            if (!range.Editing && playing && media.Position.TotalSeconds >= range.End)
            {
                media.Position = TimeSpan.FromSeconds(range.Start);
                media.Play();
            }
        }

        internal void ShowRange()
        {
            // For example, a range of 2.5 to 7.25 s shows "4.75".
            seconds.Text = (range.End - range.Start).ToString("0.##", CultureInfo.InvariantCulture);
            numbers.Text = $"{ClipPlayer.Format(range.Start)} → {ClipPlayer.Format(range.End)} · {range.End - range.Start:0.00} seconds";
        }

        /// <summary>
        /// Ignored once the editor is closed, and errors are only displayed while it is still open,
        /// so a late failure does not write to a closed window.
        /// </summary>
        internal async void SeekToRange()
        {
            if (closed)
            {
                return;
            }
            try
            {
                if (ready)
                {
                    media.Position = TimeSpan.FromSeconds(range.Start);
                    if (playing)
                    {
                        media.Play();
                        timer.Start();
                    }
                }
                // Online audio is only updated once it reports Ready; a null link is skipped.
                if (online?.Ready ?? false)
                {
                    await online.ChangeRange58(range.Start, range.End);
                }
            }
            catch (Exception e)
            {
                if (!closed)
                {
                    state.Text = e.Message;
                }
            }
        }

        internal void RangeChanged()
        {
            ShowRange();
            // Skipping the seek while editing avoids seeking on every drag step; the seek happens
            // once editing has ended.
            if (!range.Editing)
            {
                SeekToRange();
            }
        }
    }
}
