namespace Galsavio.Communication.Center.Core.Process
{
    /// <summary>
    /// The three stages of a transfer at which registered processes run. The client, the
    /// communication part and the service name them differently; each set has the same values, so
    /// a stage sent by name (ToString, then Enum.Parse) arrives as the same stage.
    /// </summary>
    public enum ProcessListenerType
    {
        Before = 0,
        Between = 1,
        After = 2,
        RunFileBefore = Before,
        RunFileBetween = Between,
        RunFileAfter = After,
        RUN_PROCESS_BEFORE_COMM = Before,
        RUN_PROCESS_BETWEEN_IMPORT_AND_EXPORT = Between,
        RUN_PROCESS_AFTER_COMM = After
    }
}
