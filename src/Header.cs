/*
 * Holds the values decoded from one firmware file header, with each optional item paired with a
 * flag that says whether it was present.
 */
using System;

/// <summary>
/// Firmware update header description
/// </summary>
namespace Garlelio
{
    /// <summary>
    /// Filled by FirmwareUpdate.ParseHeaderData; when a Present flag is false, its value keeps its
    /// default.
    /// </summary>
    public class Header
    {
        public bool ProductIDPresent { get; set; }
        public string ProductID { get; set; }
        public bool ProductNamePresent { get; set; }
        public string ProductName { get; set; }
        public bool TimestampPresent { get; set; }
        public DateTime Timestamp { get; set; }
        public bool USB_ID_Present { get; set; }
        public UInt16 USB_VID { get; set; }
        public UInt16 USB_PID { get; set; }
        public bool VersionPresent { get; set; }
        public string Version { get; set; }
        public bool DataCRCPresent { get; set; }
        public UInt32 DataCRC { get; set; }
        public bool DataIsGlobalConfig { get; set; }
        public bool DataIsLogicImage { get; set; }
        public bool DataIsMix { get; set; }
        public bool DataIsProgramCodeImage { get; set; }
        public bool DataIsDanteCodeImage { get; set; }
        public bool UnknownItemPresent { get; set; }
        /// <summary>
        /// Has no presence flag: it stays 0 when the header carries no len item. The DataIs flags
        /// are set only by their own items.
        /// </summary>
        public UInt32 DataLength { get; set; }
        public bool SubassemblyIDPresent { get; set; }
        public UInt32 SubassemblyID { get; set; }
    }
}
