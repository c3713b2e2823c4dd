/*
 * Holds the wire text of a pipe-delimited command protocol over WIFI, plus the plain log and
 * status messages that go with it. Each protocol string has four fields: a kind (DCC_CMD,
 * DCS_REPLY, DCS_ERROR or EMPTY), a keyword, an optional argument field and a closing token,
 * usually END. Strings that stop after a trailing pipe hold only the leading fields, so a caller
 * must append the rest before sending, or match incoming text by prefix. The class holds only
 * constants and static fields.
 */
namespace Communication
{
    /// <summary>
    /// Every member is const or static, so the strings are read straight off the type and no
    /// instance is needed.
    /// </summary>
    internal class WIFICommands
    {
        /// <summary>
        /// These are static fields rather than constants, so they can be reassigned while running,
        /// and any reader sees whatever value is current. The V2 form differs from the plain one
        /// only in its third field, which carries SUPPORTS_CLIENT_VERSION_TRUE where the plain form
        /// leaves it empty.
        /// </summary>
        internal static string DCS_CMD_PARM_STRING_OK = "DCS_REPLY|PARM_OK||END";
        internal static string DCS_CMD_PARM_STRING_OK_V2 = "DCS_REPLY|PARM_OK|SUPPORTS_CLIENT_VERSION_TRUE|END";
        /// <summary>
        /// Like most DCC_CMD entries below, this ends after its second field, so an exact
        /// comparison against a full incoming line would not match; it can only serve as a prefix.
        /// </summary>
        internal const string DCS_CHECK_CLIENT_VERSION_STRING = "DCC_CMD|CLIENT_VERSIONS|";
        internal const string DCS_CHECK_CLIENT_VALIDATING_STRING_V3 = "DCC_CMD|CLIENT_VALIDATING_V3|";
        internal const string DCS_CMD_CLIENT_VALIDATING_STRING_OK_V3 = "DCS_REPLY|CLIENT_VALIDATING_V3_OK||END";

        /// <summary>
        /// A full four-field message whose kind, keyword and argument are all empty: "EMPTY", "",
        /// "" and "END".
        /// </summary>
        internal const string DCS_EMPTYCOMMAND = "EMPTY|||END";
        internal const string DCS_CHECK_FILELIST_VERSION_2 = "DCC_CMD|FileList|";

        internal const string DCS_CHECK_CLIENT_VALIDATING_STRING_V2 = "DCC_CMD|CLIENT_VALIDATING_V2|";
        internal const string DCS_CMD_CLIENT_VALIDATING_STRING_OK_V2 = "DCS_REPLY|CLIENT_VALIDATING_V2_OK||END";
        /// <summary>
        /// Unlike the V2 and V3 validating prefixes above, this one is complete, with an empty
        /// argument field and END, so it names a single fixed message.
        /// </summary>
        internal const string DCS_CHECK_CLIENT_VALIDATING_STRING = "DCC_CMD|CLIENT_VALIDATING||END";
        internal const string DCS_CHECK_SERIAL_VALIDATESN_STRING = "DCC_CMD|SN|";
        internal const string DCS_CHECK_PARM_STRING = "DCC_CMD|PARM|";

        /// <summary>
        /// The GET, START_GET, UPDATE_SOFTWARE and FIRMWARE variants share the DCC_CMD kind and
        /// differ only in keyword, so code matching one prefix must not also match another. For
        /// example, "DCC_CMD|GET|" is not a prefix of "DCC_CMD|GET_FIRMWARE_UPDATE|", because the
        /// pipe follows GET directly.
        /// </summary>
        internal const string DCS_CHECK_GET_FILE = "DCC_CMD|GET|";
        internal const string DCS_CHECK_START_GET = "DCC_CMD|START_GET|";
        internal const string DCS_CHECK_GET_UPDATE_FILE = "DCC_CMD|UPDATE_SOFTWARE_GET|";
        internal const string DCS_CHECK_START_GET_UPDATE = "DCC_CMD|UPDATE_SOFTWARE_START_GET|";
        internal const string DCS_CHECK_GET_FIRMWARE_FILE = "DCC_CMD|GET_FIRMWARE_UPDATE|";
        internal const string DCS_CHECK_GET_FIRMWARE_FILE_LIST = "DCC_CMD|GET_FIRMWARE_FILE_LIST|";
        internal const string DCS_CHECK_START_GET_FIRMWARE = "DCC_CMD|START_GET_FIRMWARE_UPDATE|";
        internal const string DCS_CHECK_NO_PUT = "DCC_CMD|NO_PUT|";
        internal const string DCS_CHECK_PUT = "DCC_CMD|PUT|";
        internal const string DCS_CHECK_PUT_CLIENT_LOG_FILE = "DCC_CMD|PUT_CLIENT_LOG_FILE|";
        internal const string DCS_CHECK_NO_CLIENT_LOG_FILE_PUT = "DCC_CMD|NO_CLIENT_LOG_FILE_PUT|";
        internal const string DCS_CHECK_UPDATE_TIME = "DCC_CMD|UPDATE_TIME|";
        internal const string DCS_CHECK_QUIT = "DCC_CMD|QUIT|";
        internal const string DCS_CHECK_CLIENT_NO_FILES_TO_RECEIVE = "DCC_CMD|NO_FILES_TO_RECEIVE|";

        internal const string DCS_CHECK_UPDATE_SOFTWARE_CLIENT_NAME_AND_VERSION = "DCC_CMD|UPDATE_SOFTWARE|";
        internal const string DCS_CHECK_FIRMWARE_UPDATE = "DCC_CMD|FIRMWARE|";
        internal const string DCS_CHECK_SEND_LOG_FILE = "DCC_CMD|SEND_LOG_FILE_REQUEST|";
        internal const string DCS_CHECK_TEST_CONNECTION = "DCC_CMD|TEST_CONNECTION||END";

        /// <summary>
        /// Error messages use DCS_ERROR as their first field instead of DCS_REPLY, so the first
        /// field alone separates errors from normal replies.
        /// </summary>
        internal const string DCS_CMD_CLIENT_FILE_NOT_EXIST_ERROR = "DCS_ERROR|FILE_NOT_EXIST||END";
        internal const string DCS_CMD_CLIENT_VALIDATION_STRING_ERROR = "DCS_ERROR|INVALID_CLIENT_VALIDATION||END";
        internal const string DCS_CMD_MAXIMUM_CLIENT_REACHED_ERROR = "DCS_ERROR|MAX_CLIENT_REACHED||END";
        internal const string DCS_CMD_MAXIMUM_CLIENT_MAX_SIMULTANEOUS_CONNECTIONS = "DCS_ERROR|MAX_SIMULTANEOUS_REACHED||END";
        internal const string DCS_CMD_CLIENT_SERIALNR_ERROR = "DCS_ERROR|INVALID_CLIENT_SERIAL_VALIDATION||END";

        /// <summary>
        /// Fixed server replies: each is a full message with END and, except for the DELETE variant
        /// of PUT_FILE_COMPLETE, an empty argument field.
        /// </summary>
        internal const string DCS_CMD_SERIAL_VALIDATION_STRING_OK = "DCS_REPLY|SN_OK||END";
        internal const string DCS_CMD_CLIENT_VALIDATING_STRING_OK = "DCS_REPLY|CLIENT_VALIDATING_OK||END";
        internal const string DCS_CMD_CLIENT_GET_FILE_OK = "DCS_REPLY|GET_FILE_OK||END";
        internal const string DCS_CMD_CLIENT_PUT_FILE_OK = "DCS_REPLY|PUT_FILE_OK||END";
        internal const string DCS_CMD_CLIENT_PUT_CLIENT_LOG_FILE_OK = "DCS_REPLY|PUT_CLIENT_LOG_FILE_OK||END";
        internal const string DCS_CMD_NO_FILES = "DCS_REPLY|NO_FILES||END";
        internal const string DCS_CMD_PUT_FILE_ERROR = "DCS_REPLY|PUT_ERROR||END";
        internal const string DCS_CMD_PUT_COMPLETE_DELETE_FILE = "DCS_REPLY|PUT_FILE_COMPLETE|DELETE|END";
        internal const string DCS_CMD_PUT_COMPLETE = "DCS_REPLY|PUT_FILE_COMPLETE||END";
        /// <summary>
        /// TIME and LIST stop after the keyword, so their argument and closing fields must be added
        /// before they form a full message.
        /// </summary>
        internal const string DCS_CMD_SERVERTIME = "DCS_REPLY|TIME|";
        internal const string DCS_CMD_LIST = "DCS_REPLY|LIST|";

        internal const string DCS_CMD_FIRMWARE_NOT_SUPPORTED = "DCS_REPLY|FIRMWARE_NOT_SUPPORTED||END";
        internal const string DCS_CMD_NO_FIRMWAREUPDATE = "DCS_REPLY|NO_FIRMWARE_UPDATE_AVAILABLE||END";
        internal const string DCS_CMD_FIRMWAREUPDATE_AVAILABLE = "DCS_REPLY|FIRMWARE_UPDATE_AVAILABLE||END";
        /// <summary>
        /// This static field ends in OK where the other replies end in END, so code that expects
        /// END as the last field would not treat it as a full message.
        /// </summary>
        internal static string DCs_CMD_FIRMWARE_STRING_OK = "DCS_REPLY|CLIENT_VERSION||OK";

        internal static string DCS_CMD_CLIENT_VERSION_STRING_OK = "DCS_REPLY|CLIENT_VERSION_OK||END";
        internal const string DCS_CMD_NO_SOFTWAREUPDATE = "DCS_REPLY|NO_UPDATE_AVAILABLE||END";
        internal const string DCS_CMD_SOFTWAREUPDATE_AVAILABLE = "DCS_REPLY|SOFTWAREUPDATE_AVAILABLE||END";
        /// <summary>
        /// Same open-ended shape as TIME and LIST: the list content and closing field go after the
        /// trailing pipe.
        /// </summary>
        internal const string DCS_CMD_UPDATELIST = "DCS_REPLY|UPDATE_LIST|";
        internal const string DCS_CMD_FIRMWARELIST = "DCS_REPLY|FIRMWARE_LIST|";

        internal const string DCS_CMD_SEND_CLIENT_LOG_FILE_YES = "DCS_REPLY|SEND_LOG_FILE_YES||END";
        internal const string DCS_CMD_SEND_CLIENT_LOG_FILE_NO = "DCS_REPLY|SEND_LOG_FILE_NO||END";

        internal const string DCS_CMD_TEST_CONNECTION_OK = "DCS_REPLY|TEST_CONNECTION_OK||END";

        /// <summary>
        /// From here on, the strings are human-readable text with no pipe fields, and are not part
        /// of the wire protocol.
        /// </summary>
        internal const string DCS_MSG_SENDING_TESTCONNECTON_OK = "Sending TEST_CONNECTION OK";
        internal const string DCS_MSG_RECEIVED_TESTCONNECTON = "Received TEST_CONNECTION string from client";
        internal const string DCS_MSG_SENDING_CLIENT_VALID_OK = "Sending client validation OK";
        internal const string DCS_MSG_READING_CLIENT_SERIAL = "Reading client serialnumber";
        internal const string DCS_MSG_SENDING_FILE_RECEIVED_TO_CLIENT = "Sending file received command to client";
        internal const string DCS_MSG_READING_CLIENT_VALID = "Reading client validation";
        internal const string DCS_MSG_SENDING_CLIENT_VALID = "Sending client validated";
        internal const string DCS_MSG_CLIENT_TEST_CONNECTION = "Service: Client testing connection";
        internal const string DCS_MSG_CLIENT_TEST_CONNECTION_OK = "Service: - replies on test connection";

        internal const string DCS_MSG_CLIENT_CONNECTED = "Client connected";
        internal const string DCS_MSG_INVALID_NUMBER_OF_BYTES = "Invalid number of bytes received from client.";
        internal const string DCS_MSG_SERIAL_MAXIMUM_REACHED_ERROR = "Maximum users reached. Unable to connect client";
        internal const string DCS_MSG_SERIAL_MAXIMUM_SIMULTANEOUS_CONNECTIONS = "Maximum simultaneous reached. Unable to connect client";
        /// <summary>
        /// Ends with "SN: ", so the serial number is meant to be appended directly after the space.
        /// </summary>
        internal const string DCS_MSG_SERIAL_OK_CLIENT_CONNECTED = "Connection request from client - SN: ";
        internal const string DCS_MSG_CLIENT_DISCONNECTED = "Client disconnected";
        internal const string DCS_MSG_CREATE_LISTENERSOCKET = "Creating listener socket";
        internal const string DCS_MSG_INCOMMING_REQUEST = "Incomming client request from terminal: ";
        internal const string DCS_MSG_SENDING_DELETE_COMMAND = "Sending delete command to client";
        /// <summary>
        /// Each "\n\n" in these two messages puts a blank line between the headline and the advice
        /// line.
        /// </summary>
        internal const string DCS_MSG_ENDPOINT_NOTDEFINED_ERROR = "Galsavio Communication Center was unable to initialize the listening socket\n\nThe Server IP and Port are not defined";
        internal const string DCS_MSG_ERROR_CREATE_LISTENER_SOCKET = "Galsavio Communication Center was unable to initialize the listening socket\n\nPlease verify IP Address and Port is correctly entered";

        /// <summary>
        /// A private constructor stops code outside this class from creating instances.
        /// </summary>
        private WIFICommands()
        {
        }
    }
}
