/*
 * Carries one progress update: the current stage and, during WRITING_FIRMWARE, the percentage of
 * the image sent so far.
 */
namespace GateKeeper.BLE.DFU
{
    public class FirmwareUpdaterProgressReport
    {
        public enum FirmwareProgressStage
        {
            CONNECTING_TO_APP = 0,
            CHECKING_VERSION = 1,
            INVOKING_DFU = 2,
            CONNECTING_TO_DFU = 3,
            WRITING_APP_SIZE = 4,
            WRITING_INIT_PACKET = 5,
            WRITING_FIRMWARE = 6,
            VALIDATING_IMAGE = 7,
            RESETTING = 8
        }

        public FirmwareProgressStage Stage { get; set; }

        /// <summary>
        /// Set only in the firmware-writing loop. Every other report leaves it at 0.
        /// </summary>
        public int ApplicationProgress { get; set; }

        public FirmwareUpdaterProgressReport()
        {

        }
    }
}
