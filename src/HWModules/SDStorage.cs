/*
 * Mounts the SD card on first use and gives out its volume's root directory. RootDirectory reads
 * through Instance, so asking for the directory alone is enough to mount the card.
 */
using GHI.IO.Storage;
using Microsoft.SPOT.IO;

namespace HWModules
{
    /// <summary>
    /// The SD card: mounted once, its volume's root directory used for every file of the float.
    /// </summary>
    public class SDStorage
    {
        public const string VolumeName = "\\SD";
        private static SDStorage _instance;
        private static readonly object _lock = new object();
        private readonly SDCard _sdCard;
        private readonly VolumeInfo _volume;

        private SDStorage()
        {
            _sdCard = new SDCard();
            _sdCard.Mount();
            _volume = new VolumeInfo(VolumeName);
        }

        public static SDStorage Instance
        {
            get
            {
                // The lock keeps two first callers from each building an instance and mounting the
                // card twice.
                lock (_lock)
                {
                    if (_instance == null) _instance = new SDStorage();
                    return _instance;
                }
            }
        }

        public static string RootDirectory
        {
            get { return Instance._volume.RootDirectory; }
        }
    }
}
