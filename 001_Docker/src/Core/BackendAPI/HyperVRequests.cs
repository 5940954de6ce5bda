/*
 * Data-only request and result shapes: settings alone, settings with a keep-disk flag, an old and
 * a new folder, or a processor count.
 */
namespace Docker.Core.BackendAPI
{
    public class CreateVMRequest
    {
        public Settings Settings { get; set; }
    }

    public class DestroyVMRequest
    {
        public bool KeepDisk { get; set; }
        public Settings Settings { get; set; }
    }

    public class MoveDataFolderRequest
    {
        /// <summary>
        /// Both folders are plain strings, and nothing here checks or normalises them.
        /// </summary>
        public string OldDir { get; set; }
        public string NewDir { get; set; }
    }

    public class CheckVirtualizationResult
    {
        /// <summary>
        /// The most processors that a VM can have here.
        /// </summary>
        public int LogicalProcessors { get; set; }
    }
}
