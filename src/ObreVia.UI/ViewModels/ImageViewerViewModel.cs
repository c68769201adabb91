using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ObreVia.Core.API;
using ObreVia.Core.API.Models.Interfaces;
using ObreVia.Core.API.Models.Results;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace ObreVia.UI.ViewModels;

public partial class ImageViewerViewModel : ObservableObject
{
	/// <summary>
	/// Shows or hides the viewer, caches the last shown image by physical id, and loads new images
	/// off the UI thread.
	/// </summary>
	[ObservableProperty] private bool isVisible = false;
	[ObservableProperty] private bool isLoading = false;
	[ObservableProperty] private ImageSource? imgSource;

	private CancellationTokenSource? _cancellationTokenSource;
	private Guid? _lastPhysicalId;
	private IDocumentDownload? _documentDownload;

	public event Action? ImageChanged;

	public ImageViewerViewModel()
	{ }

	/// <summary>
	/// Returns as soon as the load is started, so the command is only blocked for the setup, not
	/// for the download.
	/// </summary>
	[RelayCommand(AllowConcurrentExecutions = false)]
	public async Task ViewImageAsync(DocumentViewModel documentViewModel, System.Threading.CancellationToken cancellation)
	{
		// Only image documents with a physical document are shown; anything else leaves the viewer
		// untouched.
		if (documentViewModel is null ||
			!documentViewModel.PhysicalDocument.HasValue ||
			documentViewModel.Type != DocumentTypeEnum.file)
			return;

		_documentDownload = documentViewModel;

		Dispatcher.CurrentDispatcher.Invoke(() =>
		{
			IsVisible = true;

			// The spinner and blank image appear only for another physical document; the same
			// image shown again keeps its picture, and LoadFromApi skips the reload.
			if (documentViewModel.PhysicalDocument != _lastPhysicalId)
			{
				IsLoading = true;
				ImgSource = null;
			}
		});

		// Links the command token with the app-wide token, so closing the viewer or shutting down
		// the app both cancel the load. A load still running for an earlier image is cancelled, so
		// it can't overwrite this one, and its source is disposed.
		_cancellationTokenSource?.Cancel();
		_cancellationTokenSource?.Dispose();
		_cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellation, App.appCancellationTokenSource.Token);

		_ = Task.Run(async () => await LoadFromApi(documentViewModel, _cancellationTokenSource.Token));

		await Task.CompletedTask;
	}

	/// <summary>
	/// Cancellation is swallowed and errors are shown; the finally block always clears the loading
	/// flag and raises ImageChanged.
	/// </summary>
	private async Task LoadFromApi(IDocumentDownload documentDownload, CancellationToken cancellationToken)
	{
		try
		{
			// Evita reload se já é a mesma imagem
			if (documentDownload.PhysicalDocument == _lastPhysicalId && ImgSource != null)
			{
				return;
			}

			using var contentStream = new DecryptedDocumentStream(documentDownload, ((App)Application.Current).ApiClient);

			// The name suffix alone decides the renderer: names ending in "svg" become a vector
			// drawing, everything else is decoded as a bitmap.
			var imageSource = documentDownload.Name.EndsWith("svg", StringComparison.OrdinalIgnoreCase)
				? LoadSvgAsDrawingImage(contentStream) : LoadAsBitmap(contentStream);

			// This runs on a pool thread, so the image is published through the UI dispatcher. The
			// token is checked there, where a newer image or Close cancels it, so a cancelled load
			// never shows its image.
			Application.Current.Dispatcher.Invoke(() =>
			{
				cancellationToken.ThrowIfCancellationRequested();
				this.ImgSource = imageSource;
			});


			// Set only after the image is published, so a failed load never marks the id as
			// already shown.
			_lastPhysicalId = documentDownload.PhysicalDocument;

			await Task.CompletedTask;
		}
		catch (OperationCanceledException) { }
		catch (Exception x)
		{
			// A load that Close or a newer image cancelled ends quietly.
			if (!cancellationToken.IsCancellationRequested)
				Application.Current.Dispatcher.Invoke(() => System.Windows.MessageBox.Show($"The image could not be shown: {x.Message}"));
		}
		finally
		{
			Application.Current.Dispatcher.Invoke(() =>
			{
				IsLoading = false;
				ImageChanged?.Invoke();
			});
		}
	}

	private static BitmapSource LoadAsBitmap(Stream contentStream)
	{
		var bitmap = new BitmapImage();
		bitmap.BeginInit();
		// OnLoad reads the whole stream during EndInit, so the bitmap stays usable after the
		// stream is disposed.
		bitmap.CacheOption = BitmapCacheOption.OnLoad;
		bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
		bitmap.StreamSource = contentStream;
		bitmap.EndInit();
		// Frozen so the bitmap, built on a worker thread, can be used by the UI thread.
		bitmap.Freeze();

		var newBitmap = FixExifOrientation(bitmap);
		newBitmap.Freeze();
		return newBitmap;
	}

	private static ImageSource LoadSvgAsDrawingImage(Stream svg)
	{
		var settings = new SharpVectors.Renderers.Wpf.WpfDrawingSettings
		{
			TextAsGeometry = false,
			IncludeRuntime = false,
			OptimizePath = true
		};

		var converter = new SharpVectors.Converters.FileSvgReader(settings, false);

		var newBitmap = new DrawingImage(converter.Read(svg));
		newBitmap.Freeze();
		return newBitmap;
	}

	/// <summary>
	/// Returns the source unchanged when there is no orientation tag, the value is 1 or outside
	/// 2..8, or reading metadata throws.
	/// </summary>
	private static BitmapSource FixExifOrientation(BitmapSource src)
	{
		try
		{
			if (src.Metadata is BitmapMetadata meta)
			{
				if (meta.GetQuery("/app1/ifd/exif/{ushort=274}") is ushort orientation && orientation >= 2 && orientation <= 8)
				{
					// Size in device-independent units, so the pivot is the visual centre; e.g.
					// 1920 px at 192 dpi gives 960.
					double width = src.PixelWidth * 96.0 / src.DpiX;
					double height = src.PixelHeight * 96.0 / src.DpiY;

					TransformGroup transformGroup = new();
					switch (orientation)
					{
						case 2: transformGroup.Children.Add(new ScaleTransform(-1, 1, width / 2, height / 2)); break;
						case 3: transformGroup.Children.Add(new RotateTransform(180, width / 2, height / 2)); break;
						case 4: transformGroup.Children.Add(new ScaleTransform(1, -1, width / 2, height / 2)); break;
						// Children apply in order: rotate about the centre first, then mirror.
						case 5: // mirror + rotate 90
							transformGroup.Children.Add(new RotateTransform(90, width / 2, height / 2));
							transformGroup.Children.Add(new ScaleTransform(-1, 1, width / 2, height / 2));
							break;
						case 6: transformGroup.Children.Add(new RotateTransform(90, width / 2, height / 2)); break;
						case 7: // mirror + rotate 270
							transformGroup.Children.Add(new RotateTransform(270, width / 2, height / 2));
							transformGroup.Children.Add(new ScaleTransform(-1, 1, width / 2, height / 2));
							break;
						case 8: transformGroup.Children.Add(new RotateTransform(270, width / 2, height / 2)); break;
					}

					var transformed = new TransformedBitmap(src, transformGroup);
					transformed.Freeze();
					return transformed;
				}
			}
		}
		catch { }

		return src;
	}

	[RelayCommand]
	public async Task Close()
	{
		// Cancels the in-flight load; the viewer is hidden even if the image was still loading.
		await _cancellationTokenSource.CancelAsync();
		IsVisible = false;
	}
}
