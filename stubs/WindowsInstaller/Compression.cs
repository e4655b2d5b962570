// Stand-in for WiX DTF's Microsoft.Deployment.Compression and .Cab, a layer over Windows' cabinet.dll:
// only what BrandingCustomAction calls. CabInfo unpacks through Debian's gcab.
using System;
using System.IO;
using Microsoft.Deployment.WindowsInstaller;

namespace Microsoft.Deployment.Compression
{
    public class ArchiveProgressEventArgs : EventArgs { }
}

namespace Microsoft.Deployment.Compression.Cab
{
    public class CabInfo
    {
        private readonly string path;

        public CabInfo(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// progressHandler is never called here, unlike DTF.
        /// </summary>
        public void Unpack(string destDirectory, EventHandler<ArchiveProgressEventArgs> progressHandler)
        {
            Tool.Run("gcab", Stream.Null, "-x", "-C", destDirectory, path);
        }
    }
}
