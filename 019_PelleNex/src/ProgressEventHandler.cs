/*
 * Progress callback for binary transfers with percent, byte counts and status; returns a bool.
 */
namespace PelleNex
{
    public delegate bool ProgressEventHandler(int percent, int bytesDone, int totalBytes, TransferStatus status);
}
