/*
 * Setup log shown in the UI: WriteInfo and WriteError append one formatted line to SetupLogText,
 * raising PropertyChanged so bound views update, and also forward the text to ApplicationLog;
 * WriteConsoleOutput goes only to ApplicationLog.
 */
using System;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using Oblatix.ManicTime.ServerWizard.Infrastructure.Logging;

namespace Oblatix.ManicTime.ServerWizard.SetupLogs
{
  public class SetupLog : INotifyPropertyChanged
  {
    private string _setupLogText;
    public string SetupLogText
    {
      get { return _setupLogText; }
      set
      {
        // Equal values return early so no PropertyChanged is raised when nothing changed.
        if (_setupLogText == value)
        {
          return;
        }

        _setupLogText = value;

        OnPropertyChanged();
      }
    }

    public void WriteInfo(string format, params object[] args)
    {
      var text = string.Format(format, args);
      // The whole text is rebuilt each call; starting from null, writing "a" then "b" gives "a",
      // newline, "b", newline.
      SetupLogText = SetupLogText + text + Environment.NewLine;

      ApplicationLog.WriteInfo(text);
    }

    public void WriteError(string format, params object[] args)
    {
      var text = string.Format(format, args);
      SetupLogText = SetupLogText + text + Environment.NewLine;

      ApplicationLog.WriteError(text);
    }

    public void WriteConsoleOutput(string format, params object[] args)
    {
      string text;
      try
      {
        text = string.Format(format, args);
      }
      catch
      {
        // A format that string.Format rejects, such as console text with an unmatched brace, is
        // logged as given instead of throwing.
        text = format;
      }

      ApplicationLog.WriteInfo(string.Format("***{0}", text));
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(propertyName));
      }
    }
  }
}
