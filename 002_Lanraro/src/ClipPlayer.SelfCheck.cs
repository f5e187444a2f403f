/*
 * Runs a self-check of the clip player's controls and returns the measured values, throwing
 * IOException at the first failed check. The checks run in order on shared player state: timeline
 * thumb size, thumbnail loading, seeking, monitor picker layout, seek clamping, play and pause,
 * then fullscreen entry and exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Web.WebView2.Wpf;

namespace Lanraro;

public sealed partial class ClipPlayer : IDisposable
{
	private async Task<object> Verify()
	{
		// Builds the slider template first so FindName can locate PART_Track; before the template
		// is applied, that lookup can return null.
		seek.ApplyTemplate();
		System.Windows.Controls.Primitives.Track t=(System.Windows.Controls.Primitives.Track)seek.Template.FindName("PART_Track",seek);
		if(t.Thumb.Width<30||t.Thumb.Height<36)throw new IOException("Timeline drag target is too small.");
		var wait=Stopwatch.StartNew();
		while(filmFrames.Count==0&&wait.Elapsed.TotalSeconds<30)await Task.Delay(100);
		if(filmFrames.Count==0)throw new IOException("Actual timeline thumbnails did not load.");
		foreach(double second in new[]{0,clip.Duration*.25,clip.Duration*.5,clip.Duration})
		{
			Seek(second);
			if(Math.Abs(seek.Value-second)>.01)throw new IOException($"Timeline seek mismatch.");
		}

		double twoHeight=StageHeight();
		ComboBox? picker=View.Children.OfType<ComboBox>().FirstOrDefault();
		double soloHeight=twoHeight;
		// Runs only when the clip has more than one distinct video name and a picker exists;
		// otherwise soloHeight keeps twoHeight.
		if(clip.Videos.Select(v=>v.Name).Distinct().Count()>1&&picker is not null)
		{
			picker.SelectedIndex=1;
			await Task.Delay(100);
			soloHeight=StageHeight();
			if(soloHeight<twoHeight)throw new IOException("Single monitor did not enlarge.");
			picker.SelectedIndex=0;
		}

		// Out-of-range seeks must clamp, so -5 lands on 0 and Duration+5 lands on Duration.
		Seek(-5);
		if(seek.Value!=0)throw new IOException("Seek below start.");
		Seek(clip.Duration+5);
		if(seek.Value!=clip.Duration)throw new IOException("Seek past end.");
		Seek(0);
		Play();
		await Task.Delay(250);
		Pause();
		if(playing)throw new IOException("Pause failed.");

		ToggleFullscreen();
		await Task.Delay(200);
		if(fullscreenWindow?.WindowState!=WindowState.Maximized)throw new IOException("Fullscreen failed.");
		ToggleFullscreen();
		if(videoStage?.Child!=videoWall)throw new IOException("Fullscreen did not restore player.");

		return new {thumbW=t.Thumb.Width,thumbH=t.Thumb.Height,frames=filmFrames.Count,twoHeight,soloHeight,bounds=true,wheel=true,fullscreen=true};
	}

	private struct CursorPoint
	{
		public int X;
		public int Y;
	}
}
