namespace Replay.Core.Implementation.Events
{
   using System;

   /// <summary>
   /// Event args for database attachability checks
   /// </summary>
   public class AttachabilityCheckEventArgs : EventArgs
   {
      /// <summary>
      /// Gets or sets InstanceName
      /// </summary>
      public string InstanceName { get; set; }

      /// <summary>
      /// Gets or sets DatabaseName
      /// </summary>
      public string DatabaseName { get; set; }

      /// <summary>
      /// Gets or sets FailureException
      /// </summary>
      public Exception FailureException { get; set; }
   }
}
