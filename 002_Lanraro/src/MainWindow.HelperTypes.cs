/*
 * Declares small nested helper types for the main window: an audio device option record, an
 * endless pulsing test-tone wave provider, two types bundling chat composer controls and per-send
 * state, a dark WinForms menu renderer with its color table, and an empty Border subclass. The
 * types hold no shared state with each other.
 */
using Microsoft.Win32;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Buffers.Binary;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Channels;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using IOPath = System.IO.Path;
using Microsoft.Win32.SafeHandles;
using NexusMods.Paths;
using GameFinder.StoreHandlers.EGS;
using GameFinder.StoreHandlers.Steam;
using GameFinder.StoreHandlers.Origin;
using GameFinder.StoreHandlers.GOG;
using GameFinder.StoreHandlers.Xbox;
using GameFinder.StoreHandlers.EADesktop;
using GameFinder.StoreHandlers.Steam.Models;
using System.Windows.Interop;
using WF = System.Windows.Forms;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Text.Json.Serialization.Metadata;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Image = System.Windows.Controls.Image;

namespace Lanraro
{
    public partial class MainWindow : Window
    {
        private record AudioOption(string Id, string Name, bool Output, bool Default);

        /// <summary>
        /// Produces a repeating beep once per second so audio output can be checked by ear.
        /// </summary>
        private sealed class SyncPulse : IWaveProvider
        {
            /// <summary>
            /// Running sample index kept across Read calls, so the tone continues smoothly from one
            /// buffer to the next instead of restarting.
            /// </summary>
            private long sample;
            public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 1);

            /// <summary>
            /// Writes one 4-byte float per sample and always reports the full count, so the stream
            /// never signals its end.
            /// </summary>
            public int Read(byte[] buffer, int offset, int count)
            {
                for (int i = 0; i < count; i += 4)
                {
                    double time = sample++ / 48000.0;
                    // The tone sounds only in the window from 0.2 s up to 0.5 s of each second;
                    // for example, sample 14400 gives time 0.3 and is active, while sample 28800
                    // gives 0.6 and is silent.
                    bool active = time % 1.0 >= 0.2 && time % 1.0 < 0.5;
                    // A 1780 Hz sine scaled to 0.18 of full range during the active window, and
                    // silence outside it.
                    float value = active ? (float)(Math.Sin(time * 1780.0 * 2.0 * Math.PI) * 0.18) : 0f;
                    BitConverter.TryWriteBytes(buffer.AsSpan(offset + i, 4), value);
                }
                return count;
            }
        }
        /// <summary>
        /// Groups the composer's input, attachment panel, send button and message list with
        /// callbacks for choosing an attachment and submitting.
        /// </summary>
        private sealed record ChatComposerProbe64(System.Windows.Controls.TextBox Input, System.Windows.Controls.StackPanel Attachment, System.Windows.Controls.Button Send, System.Windows.Controls.StackPanel Messages, Action<string> ChooseAttachment, Func<Task> Submit);
        private sealed class ChatSendSnapshot64
        {
            /// <summary>
            /// The string fields start empty rather than null.
            /// </summary>
            internal string Text = "", OriginalText = "", ClientId = "";
            internal string? File;
            internal SharedMedia52? Uploaded;
            internal long ClearedVersion;
            internal bool Complete;
        }
        /// <summary>
        /// Draws WinForms tool strip menus using the dark colors defined below.
        /// </summary>
        private sealed class DarkRenderer : System.Windows.Forms.ToolStripProfessionalRenderer { public DarkRenderer() : base(new DarkColors()) { } }
        private sealed class DarkColors : System.Windows.Forms.ProfessionalColorTable
        {
            public override System.Drawing.Color ToolStripDropDownBackground => System.Drawing.Color.Black;
            public override System.Drawing.Color MenuItemSelected => System.Drawing.Color.FromArgb(25, 25, 25);
            public override System.Drawing.Color MenuBorder => System.Drawing.Color.FromArgb(40, 40, 40);
            public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.FromArgb(50, 50, 50);
            /// <summary>
            /// The image margin gradient is black at all three stops, so the margin matches the
            /// black drop-down background.
            /// </summary>
            public override System.Drawing.Color ImageMarginGradientBegin => System.Drawing.Color.Black;
            public override System.Drawing.Color ImageMarginGradientMiddle => System.Drawing.Color.Black;
            public override System.Drawing.Color ImageMarginGradientEnd => System.Drawing.Color.Black;
        }
        private sealed class ImageHost59 : Border;
    }
}
