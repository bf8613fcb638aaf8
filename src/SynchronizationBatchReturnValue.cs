/*
 * Counts and paging state from one synchronization batch or single-item refresh. Message collects
 * HTML-formatted notes.
 */
namespace Cymevex.Plugins.Optimizely
{
    public class SynchronizationBatchReturnValue
    {
        public string NextPageUrl;
        public string Message;
        public int CheckedItemCount;
        public int ChangedItemCount;
        public int FailedItemCount;
        public bool FailedCallingCymeVex;
    }
}
