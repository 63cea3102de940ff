using System.IO;
using System.Xml.Serialization;

namespace S5Updater
{
    /// <summary>
    /// An update package: the main processor firmware and the display firmware files, one per
    /// country code at the same index. Saved as XML.
    /// </summary>
    public class FirmwarePackage
    {
        public byte[] MainFirmwareFile;
        public string[] DisplayFirmwareCountryCodes;
        public byte[][] DisplayFirmwareFile;

        public bool SavePackage(string file)
        {
            try
            {
                using (var stream = File.Create(file))
                    new XmlSerializer(typeof(FirmwarePackage)).Serialize(stream, this);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the file can't be read as a package.
        /// </summary>
        public static FirmwarePackage OpenPackageFile(string file)
        {
            try
            {
                using (var stream = File.OpenRead(file))
                    return (FirmwarePackage)new XmlSerializer(typeof(FirmwarePackage)).Deserialize(stream);
            }
            catch
            {
                return null;
            }
        }
    }
}
