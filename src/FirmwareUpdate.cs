/*
 * Routes a firmware update to the updater class that matches the runtime type of the communication
 * object, and supplies the shared error and progress helpers those updaters call. Callers choose
 * one of two public overloads: plain Action callbacks, or delegates that also receive the
 * communication object. Each overload passes nulls for the other pair into one private dispatcher,
 * so both callback styles go through the same updater code. A type matching no branch gets the
 * unknown-type message and false, and no command is sent to the unit.
 */
using System;
using RALMEDEX.DASLib.Communication;
using RALMEDEX.DASLib.Service;

namespace FirmwareUtilities.SLICE.FirmwareImageReaderWriter
{
    /// <summary>
    /// Selects the firmware update method that matches the connected unit.
    /// </summary>
    public class FirmwareUpdate
    {
        /// <summary>
        /// Shared error texts that the updaters report through ShowError when the image file, the
        /// block-size query or the end-of-file record fails.
        /// </summary>
        public const string ERROR_UNABLE_TO_READ_FW_IMAGE_FILE = "Unable to read firmware update image.Firmware UpdateError";
        public const string ERROR_UNABLE_TO_READ_BLOCK_SIZE = "Unable to query unit's update block size. Firmware UpdateError";
        public const string ERROR_UNKNOWN_DAS_TYPE = "UNKNOWN DAS TYPE";
        public const string ERROR_NO_END_OF_FILE_RECORD = "Firmware update image has no end of file record. Firmware UpdateError";

        /// <summary>
        /// These extended callback shapes also receive the communication object, which tells the
        /// handler which unit a message or progress value belongs to.
        /// </summary>
        public delegate void ShowErrorDelegate(ICommunication comm, string message);
        public delegate void UpdateProgressDelegate(ICommunication comm, int progress);

        #region Internal Methods

        /// <summary>
        /// Both callback styles may be set at once, and each non-null one is invoked in turn. If
        /// both are null, the message goes nowhere.
        /// </summary>
        internal static void ShowError(ICommunication comm, Action<string> showError, ShowErrorDelegate showErrorEx, string message)
        {
            if (showError != null)
            {
                showError.Invoke(message);
            }
            if (showErrorEx != null)
            {
                showErrorEx.Invoke(comm, message);
            }
        }

        /// <summary>
        /// Uses the same fan-out as ShowError, here for the progress percentages the updaters
        /// compute.
        /// </summary>
        internal static void UpdateProgress(ICommunication comm, Action<int> updateProgress, UpdateProgressDelegate updateProgressEx, int progress)
        {
            if (updateProgress != null)
            {
                updateProgress.Invoke(progress);
            }
            if (updateProgressEx != null)
            {
                updateProgressEx.Invoke(comm, progress);
            }
        }

        #endregion

        #region Public Methods

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress)
        {
            return UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, null, null);
        }

        public static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, ShowErrorDelegate showErrorEx, UpdateProgressDelegate updateProgressEx)
        {
            return UpdateFirmware(comm, firmwareImageFilename, null, null, showErrorEx, updateProgressEx);
        }

        #endregion

        #region Private Methods

        private static bool UpdateFirmware(ICommunication comm, string firmwareImageFilename, Action<string> showError, Action<int> updateProgress, ShowErrorDelegate showErrorEx, UpdateProgressDelegate updateProgressEx)
        {
            bool result = false;

            // The order of these type tests decides the routing. Because each test uses 'is', a
            // class derived from any listed type goes to the first branch it matches.
            if (comm is CDCUSBSlice || comm is EthernetSlice2 || comm is WinUSBSlice1_5 || comm is EthernetSlice1_5)
            {
                result = UpdateSLICEPRO.UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, showErrorEx, updateProgressEx);
            }
            else if (comm is EthernetSlice6 || comm is EthernetSlice6DB || comm is EthernetSliceProDB || comm is EthernetPowerPro || comm is EthernetSlice6Air || comm is EthernetSlice6ABR || comm is EthernetSliceTC)
            {
                result = UpdateSLICE6.UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, showErrorEx, updateProgressEx);
            }
            else if (comm is WinUSBTSRAIR || comm is EthernetTSRAIR)
            {
                result = UpdateTSRAIR.UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, showErrorEx, updateProgressEx);
            }
            else if (comm is WinUSBSlice || comm is EthernetSlice)
            {
                result = UpdateSLICE.UpdateFirmware(comm, firmwareImageFilename, showError, updateProgress, showErrorEx, updateProgressEx);
            }
            else
            {
                ShowError(comm, showError, showErrorEx, ERROR_UNKNOWN_DAS_TYPE);
                result = false;
            }

            return result;
        }

        #endregion
    }
}
