using System;
using System.ComponentModel;
using Dratavo.FenlaLia.Enumerations;

namespace Dratavo.FenlaLia.Common
{
  public interface IDownloadTask : INotifyPropertyChanged
  {
    int ID { get; }
    string KindIconPath { get; }
    string Name { get; }
    string Description { get; }
    int Progress { get; }
    string StatusText { get; }
    bool IsCancellable { get; }
    EInstallState State { get; set; }
    DateTime DownloadDate { get; }
    /// <summary>
    /// Used to sort by status. Use instances of <see cref="EInstallState"/> to determine unique order description.
    /// </summary>
    long StatusSort { get; }

    string Empty { get; }

    /// <summary>
    /// IsCancellable tells whether this call is expected to have any effect.
    /// </summary>
    void CancelDownload();
  }
}
