/*
 * Declares the shared enumerations: on-demand command codes, process exit codes, a single file
 * flag bit, service codes, report kinds and the error codes carried in reports.
 */
using System;

namespace SOLVEREN
{
    internal enum ONDEMAND_COMMAND_CODE : int
    {
        START = 0,
        PAUSE,
        RESUME,
        STOP
    }

    /// <summary>
    /// Several names repeat those in REPORT_ERROR_CODE but with other numbers, KERNEL_COMM_ERROR
    /// being 4 here and 8 there, so map between the two by name rather than by casting.
    /// </summary>
    internal enum EXIT_CODE
    {
        OK,
        INVALID_PARAM_SPEC, 
        UNKNOWN_COMMAND,
        INTERNAL_ERROR,
        KERNEL_COMM_ERROR,
        ADMIN_OBJECTS_INACCESSIBLE,
        CONCURRENT_UPDATE_FAILED,
        WAIT_TIMEOUT
    };

    [Flags]
    internal enum FILE_FLAG : int
    {
        OLDVERSION = 1
    }

    internal enum SHPSVC : int
    {
        EXECUTE_SHPIO = 1,
        REPORT_STRUCTURE = 2,
        GET_CACHED_STRUCTURE_INFO =3,
        GET_CACHED_STRUCTURE = 4
    }

    internal enum REPORT_TYPE
    {
        PROGRESS = 1,
        ERROR = 2,
        PAUSED = 3
    };
    internal enum REPORT_ERROR_CODE
    {
        OK,
        NOT_AUTHORIZED,
        OBJECT_SCAN_FAILED,
        UNKNOWN_TARGET,
        DELETE_FAILED,
        CLEAN_FAILED,
        INTERNAL_ERROR,
        EXPORT_TO_TEMP_FAILED,
        KERNEL_COMM_ERROR,
        ADMIN_OBJECTS_INACCESSIBLE,
        OBJECT_LOCKED,
        CONCURRENT_UPDATE_FAILED,
        WAIT_TIMEOUT
    }
} // namespace SOLVEREN
