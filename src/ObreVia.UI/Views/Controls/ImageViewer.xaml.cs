using ObreVia.UI.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObreVia.UI.Views.Controls
{
    /// <summary>
    /// Interaction logic for ImageViewer.xaml
    /// </summary>
    public partial class ImageViewer : UserControl
    {
        /// <summary>
        /// Taken from DataContext once on load; a later DataContext change is not picked up.
        /// </summary>
        private ImageViewerViewModel _model;

        // Reasonable defaults
        public double MinScale { get; set; } = 0.05;
        public double MaxScale { get; set; } = 20.0;
        /// <summary>
        /// Multiplier per wheel notch; zooming out divides by it, so one step in and one step out
        /// cancel.
        /// </summary>
        public double WheelStep { get; set; } = 1.15;
        /// <summary>
        /// Shrinks the fitted image slightly to leave a margin, e.g. 0.95 leaves 5% free.
        /// </summary>
        public double AdditionalScale { get; set; } = 0.95;

        // Pan state
        private bool _panning = false;
        private Point _panStart;
        private Matrix _matrixOnPanStart;

        /// <summary>
        /// While true, resizing or a new image refits; any manual zoom, pan or reset turns it off.
        /// </summary>
        private bool _autoFit = true;

        public ImageViewer()
        {
            InitializeComponent();
            Loaded += ImageViewer_Loaded;
            // Loaded hooks the model again each time, so each unload unhooks it.
            Unloaded += (_, __) => { if (_model != null) _model.ImageChanged -= _model_ImageChanged; };
            // Keeps the image fitted as the control resizes until the user takes over.
            SizeChanged += (_, __) => { if (_autoFit) Fit(); };

            // Mouse input
            PreviewMouseWheel += OnMouseWheelZoom;
            Image.MouseLeftButtonDown += OnMouseDown;
            Image.MouseLeftButtonUp += OnMouseUp;
            Image.MouseMove += OnMouseMove;
            // Leaving the image ends a pan just as a button release does.
            Image.MouseLeave += OnMouseUp;

            // Handy handles
            Image.MouseRightButtonUp += (_, __) => Reset();        // right-click reset
            Image.MouseDown += (_, e) => { if (e.ClickCount == 2) Fit(); }; // double-click fit
        }

        private void ImageViewer_Loaded(object sender, RoutedEventArgs e)
        {
            _model = DataContext as ImageViewerViewModel;
            if (_model != null)
            {
                _model.ImageChanged += _model_ImageChanged;
            }
        }

        private void _model_ImageChanged()
        {
            if (_model?.ImgSource != null)
            {
                // The event may be raised off the UI thread, and the transform can only be changed
                // on it.
                Dispatcher.Invoke(() =>
                {
                    _autoFit = true;
                    Fit();
                });
            }
        }

        private Matrix Matrix
        {
            get => Transform.Matrix;
            set => Transform.Matrix = value;
        }

        /// <summary>
        /// Uniform scaling is always applied, so M11 alone gives the current zoom.
        /// </summary>
        private double CurrentScale => Matrix.M11;

        private void OnMouseWheelZoom(object? sender, MouseWheelEventArgs e)
        {
            if (Image.Source == null) return;
            _autoFit = false;

            // Zoom around the mouse position
            var cursor = e.GetPosition(Image);

            double factor = e.Delta > 0 ? WheelStep : 1.0 / WheelStep;

            // Clamp total scale (check before applying)
            double targetScale = Math.Clamp(CurrentScale * factor, MinScale, MaxScale);
            // Convert target absolute scale to the factor applied to current matrix
            factor = targetScale / CurrentScale;

            var m = Matrix;
            // Scaling about the cursor keeps the point under the mouse fixed.
            m.ScaleAt(factor, factor, cursor.X, cursor.Y);
            Matrix = m;

            e.Handled = true;
        }

        private void OnMouseDown(object? sender, MouseButtonEventArgs e)
        {
            if (Image.Source == null || e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            // A press handled here never reaches the MouseDown double-click handler, so a left
            // double-click fits here instead of starting a pan.
            if (e.ClickCount == 2)
            {
                Fit();
                e.Handled = true;
                return;
            }

            _autoFit = false;
            _panning = true;
            // Positions are taken relative to this control, which does not move as the image is
            // transformed.
            _panStart = e.GetPosition(this);
            _matrixOnPanStart = Matrix;
            // Capture keeps move events coming when the cursor leaves the image during a drag.
            Image.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            if (!_panning) return;

            var pos = e.GetPosition(this);
            var delta = pos - _panStart;

            // Each move starts from the matrix at pan start plus the total offset, so errors do
            // not build up.
            var m = _matrixOnPanStart;
            m.Translate(delta.X, delta.Y);
            Matrix = m;
        }

        private void OnMouseUp(object? sender, MouseEventArgs e)
        {
            if (!_panning) return;
            _panning = false;
            Image.ReleaseMouseCapture();
        }

        public void Reset()
        {
            _autoFit = false;
            Matrix = Matrix.Identity;
        }

        public void Fit()
        {
            if (_model?.ImgSource == null) return;

            BitmapSource? src = _model?.ImgSource as BitmapSource;
            if (src == null) return;

            // Available client area of this UserControl
            double viewW = ActualWidth;
            double viewH = ActualHeight;
            // Before layout the size is zero and no fit is possible.
            if (viewW <= 0 || viewH <= 0) return;

            // Use *logical units* (DIPs). src.Width/Height are in DIPs when DPI isn't 96.
            // Fall back to PixelWidth/PixelHeight only if needed.
            double imgW = src.Width;
            double imgH = src.Height;
            // Falls back to pixel size when logical size is missing.
            if (double.IsNaN(imgW) || imgW <= 0) imgW = src.PixelWidth;
            if (double.IsNaN(imgH) || imgH <= 0) imgH = src.PixelHeight;
            if (imgW <= 0 || imgH <= 0)
            {
                Matrix = Matrix.Identity;
                return;
            }

            // This prevents upscaling beyond 1:1.
            if (viewW > imgW && viewH > imgH)
            {
                Matrix = Matrix.Identity;
                return;
            }

            // Fit to the control (never exceed max zoom)
            double fit = Math.Min(viewW / imgW, viewH / imgH);

            fit *= AdditionalScale; // apply additional scale

            fit = Math.Clamp(fit, MinScale, MaxScale);

            var m = Matrix.Identity;
            // Scales about the image centre.
            m.ScaleAt(fit, fit, imgW / 2d, imgH / 2d);
            Matrix = m;
        }
    }
}
