namespace PelleNex
{
    /// <summary>
    /// TransferOngoing is reported repeatedly during a transfer; the other three values end it.
    /// </summary>
    public enum TransferStatus 
    { 
        /// <summary>The transfer of binary data is ongoing</summary>
        TransferOngoing, 
        /// <summary>The transfer of binary data has been cancelled</summary>
        TransferCancelled, 
        /// <summary>The transfer of binary data is completed</summary>
        TransferCompleted,
        /// <summary>There was an error during the transfer of binary data</summary>
        TransferError 
    }
}
