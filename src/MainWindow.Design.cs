/*
 * Renders the window offscreen into PNG screenshots for every combination of two window sizes, two
 * themes and seven pages, 28 images in all. It then writes report.json listing the files and shuts
 * the application down with exit code 0; any failure shows the error and exits with code 1.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CysaTia.Windows;

public partial class MainWindow
{
    private async Task RenderDesignAsync(string directory)
    {
        try
        {
            // Runs only in preview mode and only into an absolute directory that does not yet
            // exist, so an existing export is never overwritten.
            if (!Model.IsPreview || !Path.IsPathFullyQualified(directory) ||
                Directory.Exists(directory))
            {
                throw new IOException("Choose a new absolute directory for design exports.");
            }
            Directory.CreateDirectory(directory);
            List<string> files = [];
            foreach ((int width,int height) in new[]{(1100,800),(900,680)})
            {
                foreach (string theme in new[]{"light","dark"})
                {
                    foreach (string page in new[]{"login","overview","connections","account",
                        "settings","settings-support","account-invitation"})
                    {
                        Width=width; Height=height; Appearance.Apply(theme,false);
                        ThemePicker.SelectedIndex=theme=="light"?1:2;
                        // A hyphenated name selects the page before the hyphen and scrolls to the
                        // end; for example settings-support shows the bottom of the settings page.
                        if (page=="login") Model.SignOut(); else { Model.SignIn("Google"); Model.Navigate(page.Split('-')[0]); }
                        if (page.Contains('-')) PageScroll.ScrollToEnd(); else PageScroll.ScrollToTop();
                        // Awaiting an empty ApplicationIdle dispatch lets the pending layout and
                        // rendering for the new size, theme and page finish before the capture.
                        await Dispatcher.InvokeAsync(() => {}, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        var root=(FrameworkElement)Content; root.UpdateLayout();
                        // The bitmap is sized from the laid-out root at 96 DPI, rounding up; for
                        // example an ActualWidth of 1084.4 gives 1085 pixels.
                        var bitmap=new RenderTargetBitmap(
                            (int)Math.Ceiling(root.ActualWidth),(int)Math.Ceiling(root.ActualHeight),
                            96,96,PixelFormats.Pbgra32);
                        bitmap.Render(root);
                        var encoder=new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        // Names combine page, theme and width, for example overview-dark-900.png.
                        string file=$"{page}-{theme}-{width}.png";
                        using(var stream=File.Create(Path.Combine(directory,file)))encoder.Save(stream);
                        files.Add(file);
                    }
                }
            }
            File.WriteAllText(Path.Combine(directory,"report.json"),
                JsonSerializer.Serialize(new{
                    schema=1,engine="WPF RenderTargetBitmap",external_fonts=true,
                    network=false,private_data=false,files},
                new JsonSerializerOptions{WriteIndented=true}));
            System.Windows.Application.Current.Shutdown(0);
        }
        catch(Exception ex)
        {
            MessageBox.Show($"Não foi possível exportar a prévia: {ex.Message}","CysaTia");
            System.Windows.Application.Current.Shutdown(1);
        }
    }
}
