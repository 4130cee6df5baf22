using System.ComponentModel;

namespace Sd
{
    /// <summary>
    /// Choices for how card register settings are handled in a job. The default value 0xFF means
    /// nothing has been chosen yet; its text asks the user to pick.
    /// </summary>
    public enum CsdJobOperation
    {
        /// <summary>
        /// The default read LFM selection
        /// </summary>
        [Description("Please make a selection from the list above - How to process eCSD.")]
        DefaultReadLfmSelection = 0xFF,

        /// <summary>
        /// Ignore all
        /// </summary>
        [Description("Ignore all eCSD settings.")]
        IgnoreAllEcsd = 0x10,

        /// <summary>
        /// The device programming
        /// </summary>
        [Description("Program and Verify all enabled eCSD settings with job settings.")]
        Programming = 0x20,

        /// <summary>
        /// The device verification
        /// </summary>
        [Description("Verify only all enabled eCSD settings with job settings.")]
        VerifyOnly = 0x30
    }

    /// <summary>
    /// Whether a job programs and then verifies, or only verifies.
    /// </summary>
    public enum JobProgVerifyProcess
    {
        /// <summary>
        /// The programming
        /// </summary>
        [Description("Programming and Verify")]
        ProgrammingVerify,

        /// <summary>
        /// The verification
        /// </summary>
        [Description("Verify Only")]
        VerifyOnly,
    }

    /// <summary>
    /// Whether the full card is erased before programming.
    /// </summary>
    public enum JobBceProcess
    {
        /// <summary>
        /// The none
        /// </summary>
        [Description("Disabled")]
        None,

        /// <summary>
        /// The erase
        /// </summary>
        [Description("Full chip Erase")]
        Erase,
    }

    /// <summary>
    /// This has only one value, so no secure verify data can be chosen.
    /// </summary>
    public enum JobSecureProcess
    {
        /// <summary>
        /// The none
        /// </summary>
        [Description("No Data for Secure Verify is needed")]
        None,
    }
}
