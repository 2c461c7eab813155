using System.Linq;
using System.Reflection;
using System.Windows;

namespace Oblatix.ManicTime.ServerWizard.Infrastructure.Ui
{
  /// <summary>
  /// Adds a data template to the application resources for each XViewModel that has an XView
  /// beside it, so a ContentControl shows the view for a view model.
  /// </summary>
  public class ViewModelBinder
  {
    public void BindAll(Assembly assembly)
    {
      var types = assembly.GetTypes();
      foreach (var viewModelType in types.Where(t => t.IsClass && !t.IsAbstract && t.Name.EndsWith("ViewModel")))
      {
        var viewName = viewModelType.FullName.Substring(0, viewModelType.FullName.Length - "Model".Length);
        var viewType = types.FirstOrDefault(t => t.FullName == viewName && typeof(FrameworkElement).IsAssignableFrom(t));
        if (viewType == null) continue;

        var template = new DataTemplate(viewModelType) { VisualTree = new FrameworkElementFactory(viewType) };
        Application.Current.Resources[new DataTemplateKey(viewModelType)] = template;
      }
    }
  }
}
