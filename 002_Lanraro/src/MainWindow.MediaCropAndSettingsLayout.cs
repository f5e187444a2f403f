/*
 * Reworks two parts of the window: it picks, crops and stores profile avatar or banner images, and
 * it regroups the flat settings page into tabbed cards. PickDraftMedia runs the file dialog and
 * the size check, and routes .webp files through Media.Run into a temporary .png. It then awaits
 * CropInApp, which shows the ImageCrop content as an overlay in ModalHost until a
 * TaskCompletionSource is completed. FinishSettingsLayout splits Body's existing children into
 * sections by heading text, adds more built sections, and wires tile buttons that show one card at
 * a time. Descendants and SettingsRows later find the tagged setting rows in the visual tree.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;

namespace Lanraro;

public partial class MainWindow
{
    private async Task PickDraftMedia(bool banner)
    {
        // The draft is captured before any await so a result can be dropped if profileDraft is
        // replaced meanwhile. When BeginProfileMedia returns false the method exits before the
        // try, so EndProfileMedia is not called.
        var draft = profileDraft;
        if (draft == null || !BeginProfileMedia()) return;
        try
        {
            var picker = new OpenFileDialog
            { Filter = "Images|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif" };
            // ShowDialog returns a nullable bool; null and false both count as cancel, and the
            // finally block still runs EndProfileMedia.
            if (!(picker.ShowDialog(this) ?? false)) return;
            try
            {
                // The limit is 20 × 1048576 = 20,971,520 bytes; the thrown message reaches the
                // user through the catch and Notify.
                if (new FileInfo(picker.FileName).Length > 20 * 1048576L)
                    throw new IOException("Choose an image smaller than 20 MB.");
                var input = picker.FileName;
                var converted = Path.GetExtension(input)
                    .Equals(".webp", StringComparison.OrdinalIgnoreCase);
                // Only .webp, in any letter case, takes this path. One frame is written to a
                // uniquely named .png in UserFolder, and the crop reads that file instead of the
                // original.
                if (converted)
                {
                    input = Path.Combine(UserFolder,
                        "crop-source-" + Guid.NewGuid().ToString("N") + ".png");
                    await Media.Run(["-y", "-v", "error", "-i", picker.FileName,
                        "-frames:v", "1", input]);
                }
                var crop = new ImageCrop(input, banner, this);
                if (!await CropInApp(crop))
                {
                    // A cancelled crop removes the temporary .png and leaves the draft unchanged.
                    if (converted) File.Delete(input);
                    return;
                }
                // GIF sources keep a .gif output and every other type becomes .png.
                // CropProfileMedia reads the originally picked file, not the converted copy, using
                // the selection made on the preview.
                var extension = Path.GetExtension(picker.FileName)
                    .Equals(".gif", StringComparison.OrdinalIgnoreCase) ? ".gif" : ".png";
                var path = Path.Combine(UserFolder,
                    "draft-" + Guid.NewGuid().ToString("N") + extension);
                await CropProfileMedia(picker.FileName, path, crop.Selection, banner);
                if (converted) File.Delete(input);
                // If another draft took over during the awaits, the new file is left unassigned.
                if (!ReferenceEquals(profileDraft, draft)) return;
                if (banner) draft.Banner = path; else draft.Avatar = path;
                refreshProfilePreview?.Invoke();
            }
            catch (Exception exception) { Notify(exception.Message); }
        }
        finally { EndProfileMedia(); }
    }

    /// <summary>
    /// Returns true only when the crop reports a save. Cancel comes from a backdrop click, from
    /// nestedModalCancel, or from crop.Complete(false).
    /// </summary>
    private async Task<bool> CropInApp(ImageCrop crop)
    {
        var completion = new TaskCompletionSource<bool>();
        var content = (UIElement)crop.Content!;
        // The content is detached from the crop first because a WPF element can have only one
        // logical parent, and it is about to become the Border's child.
        crop.Content = null;
        var shell = new Border
        {
            Child = content,
            Background = Theme.Yellow,
            BorderBrush = Theme.Pink,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(18),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        var layer = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0))
        };
        // PreviewMouseDown sees every click in the overlay. The OriginalSource check limits cancel
        // to clicks on the dark backdrop itself, not on the cropping panel.
        layer.PreviewMouseDown += (_, e) =>
        {
            if (ReferenceEquals(e.OriginalSource, layer))
            {
                crop.Complete?.Invoke(false);
                e.Handled = true;
            }
        };
        // The size follows the window: at ActualWidth 600 the width is min(650, 520) = 520.
        // DownOnly lets the Viewbox shrink the panel but never enlarge it.
        layer.Children.Add(new Viewbox
        {
            Child = shell,
            Width = Math.Min(650, ActualWidth - 80),
            MaxHeight = Math.Min(560, ActualHeight - 90),
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        });
        ModalHost.Children.Add(layer);
        // TrySetResult makes only the first completion count, so a later backdrop click or cancel
        // does not throw.
        crop.Complete = value => completion.TrySetResult(value);
        nestedModalCancel = () => completion.TrySetResult(false);
        layer.Focusable = true;
        layer.Focus();
        // Cleanup runs only after the task completes: the cancel hook is cleared, the overlay is
        // removed and the crop is closed.
        var saved = await completion.Task;
        nestedModalCancel = null;
        ModalHost.Children.Remove(layer);
        crop.Close();
        return saved;
    }

    /// <summary>
    /// Body must hold at least one TextBlock, because the last one is taken as the footer title and
    /// Last throws on none.
    /// </summary>
    private void FinishSettingsLayout(Button apply)
    {
        var original = Body.Children.Cast<UIElement>().ToArray();
        var sections = new Dictionary<string, StackPanel>();
        var current = "Recording";
        foreach (var name in new[] { "Recording", "Displays", "Audio", "Hotkeys" })
            sections[name] = new StackPanel();

        var title = original.OfType<TextBlock>().Last();
        var back = original.OfType<Button>()
            .FirstOrDefault(b => Equals(b.ToolTip, "‹ Clips"));
        // The back button is found by its tooltip and the page heading by font size 36. Either may
        // be missing and is then simply not re-added.
        var heading = original.OfType<TextBlock>().FirstOrDefault(t => t.FontSize == 36);
        Body.Children.Clear();
        if (back != null)
        {
            back.HorizontalAlignment = HorizontalAlignment.Left;
            Body.Children.Add(back);
        }
        if (heading != null)
        {
            heading.HorizontalAlignment = HorizontalAlignment.Center;
            Body.Children.Add(heading);
        }
        // Children are walked in their original order. A TextBlock whose text is a section name
        // switches the target section and is itself dropped, and items before any such heading go
        // to Recording.
        foreach (var child in original.Where(c => c != back && c != heading))
        {
            if (ReferenceEquals(child, title)) continue;
            if (child is TextBlock { Text: var text } && sections.ContainsKey(text))
                current = text;
            else sections[current].Children.Add(child);
        }

        sections["Interface"] = InterfaceOptions();
        sections["Privacy"] = PrivacyOptions52();
        sections["Update"] = UpdateOptions();

        var buttons = new WrapPanel
        {
            Margin = new Thickness(0, 14, 0, 20),
            HorizontalAlignment = HorizontalAlignment.Center,
            MaxWidth = 1600
        };
        Body.Children.Add(new Viewbox
        {
            Child = buttons,
            Stretch = Stretch.Uniform,
            StretchDirection = StretchDirection.DownOnly,
            HorizontalAlignment = HorizontalAlignment.Center
        });
        // The width is Body's width clamped to 360–1080: a 300 Body gives 360 and a 1400 Body
        // gives 1080.
        var holder = new Grid
        {
            MaxWidth = 1080,
            HorizontalAlignment = HorizontalAlignment.Center,
            Width = Math.Min(1080, Math.Max(360, Body.ActualWidth))
        };
        Body.Children.Add(holder);
        SizeChangedEventHandler resizeHolder = (_, _) =>
            holder.Width = Math.Min(1080, Math.Max(360, Body.ActualWidth));
        // The resize handler is attached only while the holder is loaded, so Body does not keep
        // updating a detached holder.
        holder.Loaded += (_, _) => Body.SizeChanged += resizeHolder;
        holder.Unloaded += (_, _) => Body.SizeChanged -= resizeHolder;
        var buttonsBySection = new Dictionary<string, Button>();
        foreach (var section in sections)
        {
            var panel = section.Value;
            panel.MaxWidth = 1020;
            foreach (var setting in panel.Children.OfType<Button>())
                setting.HorizontalAlignment = HorizontalAlignment.Center;
            if (section.Key == "Update") panel.Tag = "SettingsNoDraft";
            // All cards share the holder's single cell and start collapsed, so whichever one is
            // made visible occupies the area alone.
            var card = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(225, 7, 5, 10)),
                BorderBrush = Theme.Pink,
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(18),
                Child = panel,
                Visibility = Visibility.Collapsed
            };
            holder.Children.Add(card);
            panel.SizeChanged += (_, _) =>
            {
                // Rows retain a width-responsive readable maximum without
                // separately scaling text inside a crowded fixed-size column.
                foreach (var row in panel.Children.OfType<Grid>()
                    .Where(g => Equals(g.Tag, "SettingRow")))
                    row.Width = Math.Clamp(panel.ActualWidth, 360, 1020);
            };
            // The Audio section's tile is labelled "Voice & Audio". A click shows only this card,
            // marks this tile's border, and passes the section key to RotateAtmosphere.
            var button = Action(section.Key == "Audio"
                ? "Voice & Audio" : section.Key, (_, _) =>
            {
                foreach (var entry in holder.Children.OfType<Border>())
                    entry.Visibility = ReferenceEquals(entry, card)
                        ? Visibility.Visible : Visibility.Collapsed;
                foreach (var entry in buttonsBySection)
                    entry.Value.BorderBrush = entry.Key == section.Key
                        ? ProfileBrush("#8B6579", "#100C12") : Theme.Pink;
                RotateAtmosphere(section.Key);
            });
            button.FontSize = 17;
            button.Style = (Style)FindResource("LanraroTile");
            // The Tag is the tile's creation index, 0 for the first tile added.
            button.Tag = buttonsBySection.Count;
            button.MinWidth = 145;
            button.Margin = new Thickness(5);
            button.SizeChanged += (_, _) => ClipSettingsTile(button);
            buttonsBySection[section.Key] = button;
            buttons.Children.Add(button);
            if (section.Key == "Update") RegisterUpdateTab61(button);
            // Recording is the card shown and the tile marked when the page first appears.
            if (section.Key == "Recording")
            {
                card.Visibility = Visibility.Visible;
                button.BorderBrush = ProfileBrush("#8B6579", "#100C12");
            }
        }
        title.Margin = new Thickness(8, 0, 16, 0);
        title.VerticalAlignment = VerticalAlignment.Center;
        title.TextWrapping = TextWrapping.Wrap;
        // The title fills the star column and wraps, and the apply button sits in the auto-sized
        // right column.
        var footer = new Grid();
        footer.ColumnDefinitions.Add(new ColumnDefinition());
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        footer.Children.Add(title);
        Grid.SetColumn(apply, 1);
        apply.MinWidth = 148;
        apply.Margin = new Thickness(0);
        footer.Children.Add(apply);
        SettingsFooter.Child = footer;
        SettingsFooter.Visibility = Visibility.Visible;
        // Keep the scaled control block fully above the fixed footer even on
        // short windows; Viewbox shrinks rather than relying on scrollbars.
        Body.Margin = new Thickness(32, 10, 32, 140);
    }

    /// <summary>
    /// Walks the visual tree depth-first, yielding the node itself before its children. Results are
    /// produced lazily as the caller enumerates.
    /// </summary>
    private static IEnumerable<T> Descendants<T>(DependencyObject node)
        where T : DependencyObject
    {
        if (node is T match) yield return match;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            foreach (var child in Descendants<T>(VisualTreeHelper.GetChild(node, i)))
                yield return child;
    }

    /// <summary>
    /// Copies the matching rows to an array, so the result does not change if the tree changes
    /// afterward.
    /// </summary>
    private Grid[] SettingsRows() =>
        Descendants<Grid>(Body).Where(g => Equals(g.Tag, "SettingRow")).ToArray();
}
