// Stand-in for the OxyPlot.Wpf package, which NuGet does not serve here. It holds only the PlotView
// control with the Model property that MainWindow sets, and draws the model through the served
// OxyPlot.SkiaSharp PngExporter at the control's size, so the latency chart still shows (without
// the real control's panning, zooming and tracker).
using System.IO;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using OxyPlot.SkiaSharp;

[assembly: XmlnsDefinition("http://oxyplot.org/wpf", "OxyPlot.Wpf")]

namespace OxyPlot.Wpf;

public sealed class PlotView : FrameworkElement
{
    private PlotModel? _model;

    /// <summary>
    /// Setting a new model redraws the control; a change of size redraws it too, through OnRender.
    /// </summary>
    public PlotModel? Model
    {
        get => _model;
        set
        {
            _model = value;
            InvalidateVisual();
        }
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        int width = (int)ActualWidth;
        int height = (int)ActualHeight;
        if (_model is null || width <= 0 || height <= 0)
        {
            return;
        }

        using var stream = new MemoryStream();
        new PngExporter { Width = width, Height = height }.Export(_model, stream);
        stream.Position = 0;
        BitmapFrame picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        drawingContext.DrawImage(picture, new Rect(0, 0, width, height));
    }
}
