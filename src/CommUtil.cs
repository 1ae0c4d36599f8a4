/*
 * Sends scan status reports (progress, error and pause) to SHPService and turns nonzero call
 * results into CommException. Each report builds a RawPacket with a type attribute and optional
 * details, serializes it, pins the bytes and passes them to Interop.Request under the on-demand
 * report control code. A progress report ignores the call result, and an error report checks it
 * only when the caller asks. A pause report always checks the result and reads a command from the
 * reply. HandleNODPROTResult and HandleNODCOMMResult map the two sets of status codes to exception
 * messages.
 */
using System;

namespace SOLVEREN
{
    /// <summary>
    /// Utility class for making general requests to SHPService
    /// </summary>
    internal class CommUtil
    {
        /// <summary>
        /// Sends progress report to SHPService
        /// </summary>
        /// <param name="percent"></param>
        public static unsafe void ReportScanProgress(uint percent, string target)
        {
            // The packet carries the report type first, then the percentage, and the target name
            // only when one is given.
            RawPacket packet = new RawPacket();

            packet.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.PROGRESS);
            packet.AddAttributeDword(SBC.ONDEMAND_REPORT_PROGRESS, percent);

            // A null target leaves the attribute out of the packet instead of sending an empty
            // string.
            if (target != null)
            {
                packet.AddAttributeWideString(SBC.ONDEMAND_REPORT_PROGRESS_TARGET, target);
            }

            uint nDataSent = 0;
            byte[] request = packet.Serialize();
            // Pinning keeps the array from moving while native code reads it, so the pointer is
            // only valid inside this block.
            fixed (byte* pdata = request)
            {
                // No reply buffer is passed and the returned status is discarded, so a failed
                // progress report goes unnoticed by the caller.
                Interop.Request(
                    0x01004000u,
                    CCI.SHAREPOINT_ONDEMAND_REPORT,
                    new IntPtr(pdata),
                    (uint)request.Length,
                    IntPtr.Zero, 0,
                    out nDataSent);
            }
        }

        /// <summary>
        /// Sends error report to SHPService
        /// </summary>
        public static unsafe void ReportError(REPORT_ERROR_CODE error, string errorObject)
        {
            // Defaults to not throwing, so communication failures are swallowed.
            ReportError(error, errorObject, false);
        }

        /// <summary>
        /// Sends error report to SHPService
        /// </summary>
        public static unsafe void ReportError(REPORT_ERROR_CODE error, string errorObject, bool throwOnCommError)
        {
            RawPacket packet = new RawPacket();

            packet.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.ERROR);
            packet.AddAttributeDword(SBC.ONDEMAND_REPORT_ERROR_CODE, (uint)error);

            if (errorObject != null)
            {
                packet.AddAttributeWideString(SBC.ONDEMAND_REPORT_ERROR_OBJECT, errorObject);
            }

            uint commStatus = 0;
            uint nDataSent = 0;
            byte[] request = packet.Serialize();
            fixed (byte* pdata = request)
            {
                commStatus = Interop.Request(
                    0x01004000u,
                    CCI.SHAREPOINT_ONDEMAND_REPORT,
                    new IntPtr(pdata),
                    (uint)request.Length,
                    IntPtr.Zero,
                    0,
                    out nDataSent);
            }

            // Without the flag any status is ignored; with it, a status of 5, for example, throws
            // CommException "Kernel request failed: Insufficient buffer."
            if (throwOnCommError)
            {
                HandleNODPROTResult(commStatus);
            }
        }

        public static unsafe ONDEMAND_COMMAND_CODE ReportScanPaused()
        {
            RawPacket packet = new RawPacket();

            packet.AddAttributeDword(SBC.ONDEMAND_REPORT_TYPE, (uint)REPORT_TYPE.PAUSED);

            uint commStatus  = 0;
            uint nDataSent   = 0;
            byte[] request   = packet.Serialize();
            // Any reply must fit in these 128 bytes, whose length is passed as the output size.
            byte[] bcResponse = new byte[128];
            fixed (byte* pdata = request)
            fixed (byte* presponse = bcResponse)
            {
                commStatus = Interop.Request(
                    0x01004000u,
                    CCI.SHAREPOINT_ONDEMAND_REPORT,
                    new IntPtr(pdata),
                    (uint)request.Length,
                    new IntPtr(presponse),
                    (uint)bcResponse.Length,
                    out nDataSent);
            }
            // Any nonzero status throws here, so past this line commStatus is always zero and only
            // the reply length matters below.
            HandleNODPROTResult(commStatus);

            // Only the first nDataSent bytes of the buffer are parsed as a packet.
            if (commStatus == 0 && nDataSent > 0)
            {
                //	Use the GetAttribute method directly instead of through
                //	the GetAttributeDword. GetAttributeDword expects the
                //	attribute to be a DWORD, but commands can be of type
                //	byte as well! (ONDEMAND_COMMAND_BYTE)
                object o = (new RawPacket(bcResponse, 0, (int)nDataSent)).GetAttribute(SBC.ONDEMAND_COMMAND);
                // Convert.ToInt32 accepts either a byte or a dword attribute value.
                if (o != null)
                    return (ONDEMAND_COMMAND_CODE)Convert.ToInt32(o);
            }

            // An empty reply or one without a command attribute tells the scan to stay paused.
            return ONDEMAND_COMMAND_CODE.PAUSE;
        }

        public static void HandleNODPROTResult(uint callResult)
        {
            // Zero means success. Code 14 gets its own message, while an unlisted code such as 7
            // yields "Kernel request failed (7)."
            if (callResult != 0)
            {
                switch (callResult)
                {
                    case 3:
                        throw new CommException("Failed to create communication client.");
                    case 5:
                        throw new CommException("Kernel request failed: Insufficient buffer.");
                    case 12:
                        throw new CommException("Communication with kernel failed.");
                    case 14:
                        throw new CommException("Kernel command reported failure.");
                    default:
                        throw new CommException(String.Format("Kernel request failed ({0}).", callResult));
                }
            }
        }

        /// <summary>
        /// This uses the same pattern with a separate numbering for service results. Here 12 is not
        /// listed, so it gives "Service request failed (12)."
        /// </summary>
        public static void HandleNODCOMMResult(uint callResult)
        {
            if (callResult != 0)
            {
                switch (callResult)
                {
                    case 1:
                        throw new CommException("Communication with service failed.");
                    case 4:
                        throw new CommException("Failed to create communication client.");
                    case 6:
                        throw new CommException("Service request failed: Insufficient buffer.");
                    case 7:
                        throw new CommException("Service request reported failure.");
                    default:
                        throw new CommException(String.Format("Service request failed ({0}).", callResult));
                }
            }
        }
    }
}
