/*
 * Defines the numeric codes shared with the native scanning side. SBCode packs an SBT value type
 * and a 24-bit id into one attribute code. SBC lists the attribute codes that ScanCrawler writes
 * into and reads from RawPacket requests and replies. CCI holds the request codes passed to
 * Interop.Request, while PLUGIN_ID and SHP identify the plugin and the registry keys that hold its
 * settings.
 */
namespace SOLVEREN
{
    class SBCode
    {
        /// <summary>
        /// Puts the type in the top 8 bits and the id in the low 24 bits. For example, a type with
        /// numeric value 2 and id 5 give 0x02000005. Ids above 0xFFFFFF lose their upper bits, so
        /// 0x1000005 would collide with 5.
        /// </summary>
        public static uint MakeCode(SBT type, uint id)
        {
            return (((uint)type) << 24) | (0xFFFFFF & id);
        }

        /// <summary>
        /// Reverses MakeCode for the type part by masking the top byte and shifting it down, so
        /// 0x02000005 yields the type whose value is 2.
        /// </summary>
        public static SBT GetCodeType(uint code)
        {
            return (SBT)((code & 0xFF000000) >> 24);
        }
    }

    /// <summary>
    /// Each attribute code carries its value type in its top byte, so reading an attribute with the
    /// wrong type gives a different code. The ids in all four groups are distinct.
    /// </summary>
    class SBC
    {

        // input parameters
        public static readonly uint FILE_SIZE = SBCode.MakeCode(SBT.LONGLONG, 1);
        public static readonly uint FILE_NAME = SBCode.MakeCode(SBT.STRING, 2);
        public static readonly uint FILE_DISPLAYNAME = SBCode.MakeCode(SBT.STRING, 3);
        public static readonly uint FILE_ENCODED = SBCode.MakeCode(SBT.DWORD, 4);
        public static readonly uint FILE_CRC = SBCode.MakeCode(SBT.DWORD, 5);
        public static readonly uint FILE_FLAGS = SBCode.MakeCode(SBT.DWORD, 6);
        public static readonly uint FILE_VERSION = SBCode.MakeCode(SBT.STRING, 7);
        
        // output parameters
        public static readonly uint RESULT_BUFFER_ID = SBCode.MakeCode(SBT.DWORD, 10);
        public static readonly uint RESULT_BUFFER_SIZE = SBCode.MakeCode(SBT.DWORD, 11);
        public static readonly uint RESULT_ACTION = SBCode.MakeCode(SBT.DWORD, 12);
        public static readonly uint RESULT_MAJORSTATUS = SBCode.MakeCode(SBT.DWORD, 13);
        public static readonly uint RESULT_MINORSTATUS = SBCode.MakeCode(SBT.DWORD, 14);
        public static readonly uint RESULT_VIRUSNAME = SBCode.MakeCode(SBT.STRING, 15);
        public static readonly uint RESULT_VIRUSLOG = SBCode.MakeCode(SBT.STRING, 16);

        // on-demand report parameters
        public static readonly uint ONDEMAND_REPORT_TYPE = SBCode.MakeCode(SBT.DWORD, 30);
        public static readonly uint ONDEMAND_REPORT_PROGRESS = SBCode.MakeCode(SBT.DWORD, 31);
        public static readonly uint ONDEMAND_REPORT_PROGRESS_TARGET = SBCode.MakeCode(SBT.STRING, 32);
        public static readonly uint ONDEMAND_REPORT_ERROR_CODE = SBCode.MakeCode(SBT.DWORD, 35);
        public static readonly uint ONDEMAND_REPORT_ERROR_OBJECT = SBCode.MakeCode(SBT.STRING, 36);
        public static readonly uint ONDEMAND_COMMAND = SBCode.MakeCode(SBT.DWORD, 37);

        // report structure
        public static readonly uint PROCESSED_SITES = SBCode.MakeCode(SBT.DWORD, 100);
        public static readonly uint PROCESSED_WEBS = SBCode.MakeCode(SBT.DWORD, 101);
        public static readonly uint UNATHORIZED_SITES = SBCode.MakeCode(SBT.DWORD, 102);
        public static readonly uint UNATHORIZED_WEBS = SBCode.MakeCode(SBT.DWORD, 103);
        public static readonly uint STRUCTURE_DATA = SBCode.MakeCode(SBT.BINARY, 104);


    }

    class CCI
    {
        /// <summary>
        /// Bases for plugin-defined codes: the service requests run upward from 0x30000 (0x30000 to
        /// 0x30007 here), and the one UI code sits at 0x40000.
        /// </summary>
        private const uint CCI_FIRST_USER_SERVICE_CODE = 0x30000;
        private const uint CCI_FIRST_USER_UI_CODE = 0x40000;

        public const uint SHAREPOINT_SCAN_FILE = CCI_FIRST_USER_SERVICE_CODE + 0x0000;
        public const uint SHAREPOINT_CLEAN_FILE = CCI_FIRST_USER_SERVICE_CODE + 0x0001;
        public const uint SHAREPOINT_GET_SCAN_BUFFER = CCI_FIRST_USER_SERVICE_CODE + 2;
        public const uint SHAREPOINT_GET_STATISTICS = CCI_FIRST_USER_SERVICE_CODE + 3;
        public const uint SHAREPOINT_RESET_STATISTICS = CCI_FIRST_USER_SERVICE_CODE + 4;
        public const uint SHAREPOINT_AVE_SETTINGS_CALLBACK = CCI_FIRST_USER_SERVICE_CODE + 5;
        public const uint SHAREPOINT_ONDEMAND_SCAN_FILE = CCI_FIRST_USER_SERVICE_CODE + 6;
        public const uint SHAREPOINT_ONDEMAND_REPORT = CCI_FIRST_USER_SERVICE_CODE + 7;

        public const uint SHAREPOINT_REPORT_STRUCTURE = CCI_FIRST_USER_UI_CODE;
    }

    class PLUGIN_ID
    {
        /// <summary>
        /// Passed as the plugin argument of every Interop.Request call in ScanCrawler.
        /// SHP.PLUGIN_ID_ESHAREPOINT spells the same number as eight hex digits.
        /// </summary>
        public const uint ESHAREPOINT = 0x1004200;
    }

    class SHP
    {
        public const string PLUGIN_ID_ESHAREPOINT = "01004200";
         // nenapevsky cesty k registry aby nemuseli v projek28te includovat ntmain      
        public const string PRODUCT_REG_KEY =  "SOFTWARE\\SOLVEREN\\SOLVEREN Security\\CurrentVersion";
        public const string PRODUCT_INFO_REG_KEY =  "SOFTWARE\\SOLVEREN\\SOLVEREN Security\\CurrentVersion\\Info";
        /// <summary>
        /// Key under HKEY_LOCAL_MACHINE that ScanCrawler.GetTempPath opens to read its TempFolder
        /// value. It is built from the plugin id string, so the two must stay in step.
        /// </summary>
        public const string PLUGIN_ESHAREPOINT_REG_KEY =
                "SOFTWARE\\SOLVEREN\\SOLVEREN Security\\CurrentVersion\\Plugins\\" + 
                       PLUGIN_ID_ESHAREPOINT + "\\Profiles\\@My profile";
    }
}
