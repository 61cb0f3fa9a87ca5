/*
 * Defines the enums that describe upload failures and result kinds, power state and the update
 * service's state.
 */
using System.ComponentModel;

namespace Lleap.Simulator.Update.Library
{
    public enum UploadResultType
    {
        FileUploadStatus,
        PayloadVerificationStatus,
        Message
    }

    /// <summary>
    /// Each member carries a Description string. For Failure it reads GenericFailure, so code that
    /// reads the attribute sees different text from ToString().
    /// </summary>
    public enum FileUploadFailure : int
    {
        [Description("OperationInProgress")]
        OperationInProgress,
        [Description("MissingManifest")]
        MissingManifest,
        [Description("NoFilesAttached")]
        NoFilesAttached,
        [Description("MultipleFilesAttached")]
        MultipleFilesAttached,
        [Description("InsufficientSpace")]
        InsufficientSpace,
        [Description("VersionNotSupported")]
        VersionNotSupported,
        [Description("GenericFailure")]
        Failure,
    }

    public enum PayloadVerificationFailure : int
    {
        [Description("SizeMismatch")]
        SizeMismatch,
        [Description("MD5Mismatch")]
        MD5Mismatch,
        [Description("SignatureVerificationFailure")]
        SignatureVerificationFailure,
    }

    /// <summary>
    /// The numbers are explicit, so casting 0, 1 or 2 maps to these states. Any other integer casts
    /// to an unnamed value.
    /// </summary>
    public enum PowerStatusEnum
    {
        Disconnected = 0,
        Connected = 1,
        Unknown = 2
    }

    /// <summary>
    /// The lowercase member names are what ToString() returns, e.g. windows_update. Values run
    /// implicitly from 0 for disconnected to 8 for restart.
    /// </summary>
    public enum ServiceStatusEnum
    {
        disconnected,
        starting,
        updating,
        idle,
        stopped,
        windows_update,
        reboot,
        rebooted,
        restart
    }
}
