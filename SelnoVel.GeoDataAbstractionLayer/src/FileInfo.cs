/*
 * Describes one file by its name, the packet it belongs to and the target subdirectory it goes
 * into; the name is handed out only to a caller asking for the matching packet.
 */
using System.IO;

namespace SelnoVel.GeoDataAbstractionLayer
{
    public class FileInfo
    {
        public enum PacketType
        {
            CORE,
            ECW,
            MAP_SERVER,
        };

        public enum TargetSubDirType
        {
            ROOT,
            DATA,
            PLUGINS,
            PROJLIB,
            CSHARP
        }
        private string _fileName;
        private PacketType _packetType;
        private TargetSubDirType _targetSubDirType;

        public FileInfo(string fileName, PacketType packetType, TargetSubDirType targetSubDirType)
        {
            this._fileName = fileName;
            this._packetType = packetType;
            this._targetSubDirType = targetSubDirType;
        }

        /// <summary>
        /// Returns null when packetType differs from the packet set in the constructor, so a loop
        /// over many entries for one packet gets names only from that packet's entries.
        /// </summary>
        public string getFileName(PacketType packetType)
        {
            if(packetType != this._packetType)
            {
                return null;
            }

            return this._fileName;
        }

        public TargetSubDirType targetSubDirType
        {
            get
            {
                return this._targetSubDirType;
            }
        }
    }
}
