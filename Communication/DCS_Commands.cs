/*
 * Groups fixed English message texts by topic into holder classes whose constants are only read
 * and never instantiated. Several texts end in a space or ": " so that a caller can append a value
 * such as a file name, a time or a version. The communication error text breaks onto a second line
 * indented by seven spaces. The USB group supplies the message that USB_ClientValidation puts in
 * the exceptions it throws when a client fails validation.
 */
using System.Linq;

namespace Communication
{
    /// <summary>
    /// Holds general session messages. The private constructor at the end of this class, like the
    /// one in each sibling class, blocks instantiation, so members are reached only as
    /// DCS_Commands.Name.
    /// </summary>
    internal class DCS_Commands
    {
        /// <summary>
        /// Ends with a space so that the time value can be appended after it.
        /// </summary>
        internal const string DCS_MSG_SENDING_SERVERTIME = "Sending server system time ";
        internal const string DCS_MSG_CLIENT_FINISHED_COMMUNICATING = "Client finished communicating with server";
        /// <summary>
        /// The embedded newline and seven spaces put the second sentence on its own line, indented
        /// to the same width as the Space prefix in ConnectionStateHandler.
        /// </summary>
        internal const string DCS_MSG_ERROR_COMMUNICATION = "Error while communicating with Client - Disconnecting client\n       Please refer to log for more information";

        private DCS_Commands() { }
    }

    /// <summary>
    /// Holds file transfer messages for both directions; the entries ending in ": " take a file
    /// name appended by the caller.
    /// </summary>
    internal class DCS_FileCommands
    {
        internal const string DCS_MSG_SENDING_FILE_FROM_CLIENT = "Receiving file from Client: ";
        internal const string DCS_MSG_SENDING_LOG_FILE_FROM_CLIENT = "Receiving Log File from Client: ";
        internal const string DCS_MSG_SENDING_FILE_TO_CLIENT = "Sending file to Client: ";
        internal const string DCS_MSG_FILE_TRANSFER_COMPLETE = "File Transfer completed";
        /// <summary>
        /// The two "no files" texts cover opposite directions: this one for when nothing goes to
        /// the client, the next one for when nothing comes from it.
        /// </summary>
        internal const string DCS_MSG_CLIENT_HAS_ALL_FILES = "Client has all Server files, no files to send to client";
        internal const string DCS_MSG_NOFILES_FROM_CLIENT = "Client has no files to send to Server";
        internal const string DCS_MSG_NO_LOG_FILES_FROM_CLIENT = "Client has no log file to send to Server";
        internal const string DCS_ERROR_SENDING_FILE_TO_CLIENT = "Error while sending file to client. Client disconnected";
        internal const string DCS_ERROR_RECEIVE_FILE_FROM_CLIENT = "Error while receiving file from client. Client disconnected";

        private DCS_FileCommands() { }
    }

    /// <summary>
    /// Holds software update messages. The two version texts that follow are prefixes, so a full
    /// line reads the prefix followed by the version string.
    /// </summary>
    internal class DCS_UpdateCommands
    {
        internal const string DCS_MSG_SENDING_UPDATE_FILE_TO_CLIENT = "Sending update file to client: ";
        internal const string DCS_MSG_CHECKING_DEVICE_VERSION = "Checking client software version - Current client version is ";
        internal const string DCS_MSG_NEWEST_VERSION_ON_SERVER = "Newest software version on server is ";
        internal const string DCS_MSG_UPDATE_FILES_SENT_TO_CLIENT = "Update files sent complete to client, client update will begin now";
        internal const string DCS_MSG_SENDING_UPDATE_FILES_TO_CLIENT = "Sending update files to client";
        internal const string DCS_MSG_NO_SOFTWAREUPDATE_AVAILABLE = "No update available, Client already updated";

        private DCS_UpdateCommands() { }
    }

    /// <summary>
    /// Holds the firmware counterparts of the update messages, using the same pattern of
    /// space-terminated prefixes and fixed completion texts.
    /// </summary>
    internal class DCS_FirmwareCommands
    {
        internal const string DCS_MSG_SENDING_FIRMWARE_FILE_TO_CLIENT = "Sending firmware file to client: ";
        internal const string DCS_MSG_CHECKING_DEVICE_OS_VERSION = "Checking for new device firmware - ";
        internal const string DCS_MSG_NEWEST_OS_VERSION_ON_SERVER = "Newest firmware version on server is ";
        internal const string DCS_MSG_FIRMWARE_FILES_SENT_TO_CLIENT = "Firmware files sent complete to client, client firmware update will begin now";
        internal const string DCS_MSG_SENDING_FIRMWARE_FILES_TO_CLIENT = "Sending firmware files to client";
        internal const string DCS_MSG_NO_FIRMWARE_AVAILABLE = "No firmware update available, Client already updated";

        private DCS_FirmwareCommands() { }
    }
    /// <summary>
    /// Holds one text for each of the Before, After and Between process steps, plus a shared
    /// completion line.
    /// </summary>
    internal class DCS_ProcessCommands
    {
        internal const string DCS_MSG_RUNNING_PROCESS_COMPLETE = "Running process completed";
        internal const string DCS_MSG_RUNNING_BEFORE_PROCESS = "Running 'Before' process - Please wait...";
        internal const string DCS_MSG_RUNNING_AFTER_PROCESS = "Running 'After' process - Please wait...";
        internal const string DCS_MSG_RUNNING_BETWEEN_PROCESS = "Running 'Between' process - Please wait...";

        private DCS_ProcessCommands() { }
    }

    /// <summary>
    /// Holds messages for USB connection handling and client checks. ValidateClient throws its
    /// ArgumentException with DCS_USB_COULD_NOT_VALIDATE_CLIENT, while the two validation texts
    /// above it also tell the user that the client was disconnected.
    /// </summary>
    internal class USBCommands
    {
        internal const string DCS_ERROR_USB_DEVICE_NOT_CONNECTED = "USB Client not connected";
        internal const string DCS_MSG_USB_DEVICE_CONNECTING = "Connecting USB Client";
        internal const string DCS_MSG_USB_DEVICE_DISCONNECTED = "USB Client disconnected";
        internal const string DCS_MSG_USB_DEVICE_CONNECTED = "USB Client connected";
        /// <summary>
        /// This is a prefix; the name of the deleted file follows the colon.
        /// </summary>
        internal const string DCS_MSG_DELETING_FILE_ON_CLIENT_AFTER_TRANSFER = "Deleting file on client after transfer: ";
        /// <summary>
        /// This is the message of the FileNotFoundException that GetCurrentDirectoryOnTerminal
        /// throws when DCC_HelperFile.dll is absent on the device.
        /// </summary>
        internal const string DCS_ERROR_DCCHELPERFILE_NOT_FOUND = "The DCC Helper file was not found on the client, please restart client program";
        internal const string DCS_ERROR_DCCHELPERFILE_CURROPTED = "The DCC Helper file was curropted, please restart client program";
        internal const string DCS_ERROR_UNABLE_TO_SET_SYSTEM_TIME = "Unable to set SystemTime on client";
        internal const string DCS_ERROR_UNABLE_TO_START_UPDATE_PROGRAM = "Unable to start update program on client";
        internal const string DCS_ERROR_UNABLE_TO_START_FIRMWARE_UPDATE_PROGRAM = "Unable to start firmware update program on client";
        internal const string DCS_ERROR_GET_DCCHELPER = "An error occured while receiving The DCC Helper. Please ensure that the terminal is correct connected";
        internal const string DCS_USB_VALIDATION_ERROR = "An error occured while validating client, disconnecting client";
        internal const string DCS_USB_VALIDATION_ERROR_DISCONNECTED = "USB Client validation error, Please make sure that the client is activated. Client disconnected";
        internal const string DCS_USB_COULD_NOT_VALIDATE_CLIENT = "Cannot validate Client, be sure that the client is activated";

        private USBCommands() { }
    }
}
