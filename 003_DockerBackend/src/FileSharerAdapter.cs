/*
 * Forwards every IFileSharer call to one of two sharers, choosing the gRPC FUSE sharer when the
 * GRPCFUSEFeature flag is on and the Samba sharer otherwise. The choice is remade on every call,
 * and the adapter keeps no state of its own.
 */
using System.Runtime.CompilerServices;
using Docker.Core;
using Docker.Core.Features;
using Docker.Core.Mounting;

namespace Docker.Backend
{
    public class FileSharerAdapter : IFileSharer
    {
        private readonly IFileSharer _sambaSharer;
        private readonly IFileSharer _grpcFuseSharer;
        private readonly IExperimentalFeatures _experimentalFeatures;

        // ReSharper disable once SuggestBaseTypeForParameter
        public FileSharerAdapter(IExperimentalFeatures experimentalFeatures, SambaShare sambaSharer, GrpcFuseShare grpcFuseSharer)
        {
            _experimentalFeatures = experimentalFeatures;
            _sambaSharer = sambaSharer;
            _grpcFuseSharer = grpcFuseSharer;
        }

        /// <summary>
        /// Because the flag is read on each call, a drive mounted under one setting is listed,
        /// unmounted or deleted by whichever sharer the flag selects at that later moment.
        /// </summary>
        private IFileSharer Get() =>
            _experimentalFeatures.GRPCFUSEFeature() ? _grpcFuseSharer : _sambaSharer;


        public string[] GetSharedDrives() => Get().GetSharedDrives();

        public void Unmount(string drive) => Get().Unmount(drive);

        public MountResult Mount(string drive, Credential credential, Settings settings) =>
            Get().Mount(drive, credential, settings);

        public void DeleteShare(string drive) => Get().DeleteShare(drive);
    }
}
