/*
 * Holds the outcome of one download (a completion event, a cancel flag, an error and a saved path)
 * as plain read-write state with no locking.
 */
using System;
using System.Threading;

namespace Ixtelin.UpdateClient
{
   internal class IxtelinDownloadDetails
   {
      public AutoResetEvent CompletedEvent
      {
         get { return completedEvent; }
         set { completedEvent = value; }
      }

      public bool Cancelled
      {
         get { return cancelled; }
         set { cancelled = value; }
      }

      public Exception Error
      {
         get { return error; }
         set { error = value; }
      }

      public string DownloadPath
      {
         get { return downloadPath; }
         set { downloadPath = value; }
      }

      /// <summary>
      /// The event defaults to null, so signalling CompletedEvent needs a null check; the other
      /// fields start as not cancelled, no error and an empty path.
      /// </summary>
      public IxtelinDownloadDetails(AutoResetEvent _dlCompletedEvent = null)
      {
         this.CompletedEvent = _dlCompletedEvent;
         this.Cancelled = false;
         this.Error = null;
         this.DownloadPath = string.Empty;
      }

      #region FIELDS

      private AutoResetEvent completedEvent;
      private bool cancelled;
      private Exception error;
      private string downloadPath;

      #endregion
   }
}
