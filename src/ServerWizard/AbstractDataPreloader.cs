/*
 * Base for background loaders: a subclass's StartLoading hands a function to StartLoadingData,
 * which runs it on the thread pool, stores the result and raises OnDataLoaded. Callers either read
 * Result, which is null until then, or await AwaitResult.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
  public abstract class AbstractDataPreloader : IDataPreloader
  {
    /// <summary>
    /// The empty default handler lets Invoke run when nothing has subscribed.
    /// </summary>
    public event EventHandler<object> OnDataLoaded = delegate { };

    private bool _isLoaded;
    private Task<object> _loadingTask;
    private CancellationTokenSource _cancellationTokenSource;
    private object _result;

    protected AbstractDataPreloader()
    {
      _isLoaded = false;
    }

    public abstract void StartLoading();
    
    public bool IsDataLoaded()
    {
      return _isLoaded;
    }

    private void RaiseDataLoaded(object result)
    {
      // Flag and result are stored before handlers run, so a handler that calls Result or
      // AwaitResult sees the value.
      _isLoaded = true;
      _result = result;
      OnDataLoaded.Invoke(this, _result);
    }

    protected async void StartLoadingData(Func<object> loadingAction)
    {
      _cancellationTokenSource = new CancellationTokenSource();

      _loadingTask = Task.Run(loadingAction, _cancellationTokenSource.Token);

      RaiseDataLoaded(await _loadingTask);
    }

    public void CancelLoadingData()
    {
      _cancellationTokenSource.Cancel();
    }

    /// <summary>
    /// Once loaded this returns the stored value at once; before that it awaits the same task
    /// StartLoadingData is awaiting, so both get one result.
    /// </summary>
    public async Task<object> AwaitResult()
    {
      if (_isLoaded)
      {
        return _result;
      }

      return await _loadingTask;
    }

    public object Result()
    {
      return _result;
    }
  }
}
