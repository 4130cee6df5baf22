/*
 * Offers each known device vendor as a static DeviceManufacturer built from a display name, a
 * three-letter code and a numeric id. Every getter builds a new object on each read, so two reads
 * of one property yield separate instances and nothing here is cached or shared. Some entries
 * carry a Description attribute with extra text; the rest have none.
 */
using System.ComponentModel;
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public class ManufacturerList
    {
        /// <summary>
        /// The property three lines below passes these exact arguments, so both names describe one
        /// vendor with the same code and id.
        /// </summary>
        public static DeviceManufacturer ATP { get { return new DeviceManufacturer("ATP", "ATU", 0x536a); } }
        /// <summary>
        /// Its Description marks this entry as a placeholder for custom algorithms rather than an
        /// actual vendor.
        /// </summary>
        [Description("Not a real vendor - Custom Algo")]
        public static DeviceManufacturer Custom { get { return new DeviceManufacturer("Custom", "CUS", 0x7E); } }
        public static DeviceManufacturer AtpInc { get { return new DeviceManufacturer("ATP", "ATU", 0x536a); } }
        public static DeviceManufacturer BarunElectronics { get { return new DeviceManufacturer("BARUN ELECTRONICS", "BAT", 0x508c);}}
        public static DeviceManufacturer Cypress { get { return new DeviceManufacturer("Cypress", "CYP", 0x6C); } }
        /// <summary>
        /// This Description holds a longer form of the name than the one passed to the constructor.
        /// </summary>
        [Description("Data I/O Corporation")]
        public static DeviceManufacturer DataIo { get { return new DeviceManufacturer("Data I/O", "DIO", 0x70); } }
        [Description("Delkin")]
        public static DeviceManufacturer Delkin { get { return new DeviceManufacturer("DELKIN DEVICES", "DEM", 0x50fb); } }
        [Description("Flexxon")]
        public static DeviceManufacturer Flexxon { get { return new DeviceManufacturer("FLEXXON", "FXN", 0x52f4); } }
        [Description("Greenliant")]
        public static DeviceManufacturer Greenliant { get { return new DeviceManufacturer("Greenliant", "GRL", 0x4802);}}
        [Description("Integrated Silicon")]
        public static DeviceManufacturer Issi { get { return new DeviceManufacturer("Integrated Silicon", "ISS", 0x10); } }
        /// <summary>
        /// Ids mix one-byte values, such as 0x10 above, with two-byte values such as 0x1eb2 here;
        /// no range check applies when they are created here.
        /// </summary>
        public static DeviceManufacturer Kingston { get { return new DeviceManufacturer("Kingston", "KIN", 0x1eb2); } }
        public static DeviceManufacturer Macronix { get { return new DeviceManufacturer("Macronix", "MCX", 0x56); } }
        public static DeviceManufacturer Micron { get { return new DeviceManufacturer("Micron", "MTI", 0x79); } }
        public static DeviceManufacturer Phi { get { return new DeviceManufacturer("PHI", "PHN", 0x50ae); } }
        public static DeviceManufacturer Samsung { get { return new DeviceManufacturer("Samsung", "SAM", 0x9A); } }
        public static DeviceManufacturer SanDisk { get { return new DeviceManufacturer("SanDisk", "SDC", 0x62); } }
        public static DeviceManufacturer SkHynix { get { return new DeviceManufacturer("SK hynix", "SKH", 0x4e7d); } }
        /// <summary>
        /// This id, 0xcd9, needs twelve bits, fitting neither the one-byte nor the typical two-byte
        /// pattern of its neighbors.
        /// </summary>
        public static DeviceManufacturer Spansion { get { return new DeviceManufacturer("Spansion", "SPA", 0xcd9); } }
        public static DeviceManufacturer SkyHigh { get { return new DeviceManufacturer("SkyHigh Memory", "SKJ", 0x53c9); } }
        public static DeviceManufacturer Stm { get { return new DeviceManufacturer("STMicroelectronics", "STM", 0x9E); } }
        public static DeviceManufacturer Toshiba { get { return new DeviceManufacturer("Toshiba", "TOS", 0x52); } }
        public static DeviceManufacturer Transcend { get { return new DeviceManufacturer("Transcend", "TRA", 0x41EF); } }
        public static DeviceManufacturer UdInfo { get { return new DeviceManufacturer("UD Info", "UDF", 0x537d); } }
        public static DeviceManufacturer FORESEE { get { return new DeviceManufacturer("FORESEE", "FOR", 0x5009); } }
        public static DeviceManufacturer Hosin { get { return new DeviceManufacturer("Hosin Global", "HOM", 0x548e); } }
        public static DeviceManufacturer SiliconGo { get { return new DeviceManufacturer("SILICONGO", "SGO", 0x5498); } }
        /// <summary>
        /// Last entry; a new vendor is added as another getter in the same three-argument form.
        /// </summary>
        public static DeviceManufacturer SiliconMotion { get { return new DeviceManufacturer("SILICON MOTION", "SMO", 0x4E57);}}
    }
}
