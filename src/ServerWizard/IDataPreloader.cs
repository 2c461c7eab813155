/*
 * Background loading contract: start, cancel, await the result as a task, or read it directly.
 */
using System.Threading.Tasks;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.ServerWizard.ServerWizard
{
  public interface IDataPreloader
  {
    void StartLoading();

    void CancelLoadingData();

    Task<object> AwaitResult();

    object Result();
  }
}
