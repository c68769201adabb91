using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Threading;
using Application = System.Windows.Application;

namespace ObreVia.UI.ViewModels;

public partial class TasksListViewModel : ObservableObject
{
	/// <summary>
	/// Runs at most this many tasks at once; the rest wait in the pending queue.
	/// </summary>
	private const int MaxConcurrentActive = 10;

	[ObservableProperty] private bool isPanelVisible;
	[ObservableProperty] private bool thereIsAnyTask;
	/// <summary>
	/// Counts started tasks whose slot has not been released; changed with Interlocked and read by
	/// PumpQueue.
	/// </summary>
	private int _activeCount;
	private int _pendingCount;

	public ObservableCollection<AbstractFileTaskViewModel> TasksView => this.FileTasks;
	public ObservableCollection<AbstractFileTaskViewModel> FileTasks { get; } = [];
	private readonly ConcurrentQueue<Func<AbstractFileTaskViewModel>> _pendingQueue = new();

	public int PendingCount
	{
		get => _pendingCount;
		private set => SetProperty(ref _pendingCount, value);
	}

	public bool HasPending => _pendingCount > 0;
	public string PendingMessage => $"+{_pendingCount:N0} files pending to process";


	public TasksListViewModel() => FileTasks.CollectionChanged +=
		(_, __) => ThereIsAnyTask = FileTasks.Count > 0 || _pendingCount > 0;

	// Método legacy, direto ao UI thread, para uso quando sabes que não é em massa
	public void AddTask(AbstractFileTaskViewModel task)
	{
		HookTask(task);
		// Counts against the limit but bypasses the queue, so the active count can go above the
		// maximum.
		Interlocked.Increment(ref _activeCount);
		FileTasks.Insert(0, task);
		task.Start();
	}

	// Enfileirar 1 tarefa
	public void Enqueue(Func<AbstractFileTaskViewModel> factory)
	{
		_pendingQueue.Enqueue(factory);
		PendingCount = _pendingQueue.Count;
		OnPropertyChanged(nameof(HasPending));
		OnPropertyChanged(nameof(PendingMessage));
		ThereIsAnyTask = true;
		PumpQueue();
	}

	// Enfileirar várias tarefas
	public void EnqueueMany(IEnumerable<Func<AbstractFileTaskViewModel>> factories)
	{
		foreach (var f in factories)
			_pendingQueue.Enqueue(f);

		PendingCount = _pendingQueue.Count;
		OnPropertyChanged(nameof(HasPending));
		OnPropertyChanged(nameof(PendingMessage));
		ThereIsAnyTask = _pendingQueue.Count > 0 || FileTasks.Count > 0;
		PumpQueue();
	}

	private void PumpQueue()
	{
		// Reserves the slot before building the task; a factory that throws gives the slot back
		// and is dropped.
		while (_activeCount < MaxConcurrentActive && _pendingQueue.TryDequeue(out var factory))
		{
			Interlocked.Increment(ref _activeCount);

			AbstractFileTaskViewModel task;
			try { task = factory(); }
			catch { Interlocked.Decrement(ref _activeCount); continue; }

			HookTask(task);

			// Adiciona à UI e arranca
			((DispatcherObject)Application.Current)
				?.Dispatcher.InvokeAsync(() =>
				{
					// Newest first; Start runs on the UI thread after insertion.
					FileTasks.Insert(0, task);
					task.Start();
				});
		}

		PendingCount = _pendingQueue.Count;
		OnPropertyChanged(nameof(HasPending));
		OnPropertyChanged(nameof(PendingMessage));
	}

	private void HookTask(AbstractFileTaskViewModel task)
		=> task.PropertyChanged += OnTaskPropertyChanged;

	private void OnTaskPropertyChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (sender is not AbstractFileTaskViewModel task) return;
		if (e.PropertyName != nameof(AbstractFileTaskViewModel.Complete)) return;
		if (!task.Complete) return;

		((DispatcherObject)Application.Current)?.Dispatcher.InvokeAsync(() =>
		{
			if (task.ShowOk)
			{
				// Only tasks with no errors and no info leave the list; the others stay visible
				// until cleared, but their slot is still freed.
				task.PropertyChanged -= OnTaskPropertyChanged;
				FileTasks.Remove(task);
			}

			// Liberta o slot e tenta arrancar mais trabalho
			Interlocked.Decrement(ref _activeCount);
			PumpQueue();
		});
	}

	[RelayCommand]
	private void ClosePanel() => IsPanelVisible = false;

	[ObservableProperty] private bool isPanelPhysicallyVisible;

	[SuppressMessage("CodeQuality", "IDE0051:Remover membros privados não utilizados", Justification = "Usado pelo MVVM Toolkit")]
	partial void OnIsPanelVisibleChanged(bool value)
	{
		// Quando vira true, tornamos o painel fisicamente visível de imediato
		if (value)
		{
			IsPanelPhysicallyVisible = true;
		}
		else
		{
			// Quando for pra false, espera 300ms antes de ocultar
			_ = Task.Run(async () =>
			{
				// Matches the hide animation length so the panel disappears after the slide-out.
				await Task.Delay(300);

				// Oculta o painel no final da animação
				// A panel opened again during the wait stays shown.
				((DispatcherObject)Application.Current).Dispatcher.Invoke(() =>
				{
					IsPanelPhysicallyVisible = IsPanelVisible;
				});
			});
		}
	}


	[RelayCommand]
	private void ClearComplete()
	{
		((DispatcherObject)Application.Current).Dispatcher.Invoke(() =>
		{
			// Copied to a list first because the collection is modified while iterating.
			foreach (var e in FileTasks.Where(d => d.Complete).ToList())
			{
				e.PropertyChanged -= OnTaskPropertyChanged;
				FileTasks.Remove(e);
			}
		});
	}
}
