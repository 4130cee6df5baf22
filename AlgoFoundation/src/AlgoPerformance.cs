/*
 * Holds the five operation times a driver reports through IDriverPerformance, each a site-level
 * setting that configuration can read and overwrite.
 */
using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    public class AlgoPerformance : IDriverPerformance
    {
        /// <summary>
        /// All five times start at 0.1, so an unconfigured instance still reports a nonzero value
        /// for every operation.
        /// </summary>
        public AlgoPerformance()
        {
            EraseTime = 0.1;
            BlankCheckTime = 0.1;
            ProgrammingTime = 0.1;
            VerifyTime = 0.1;
            OverheadTime = 0.1;
        }

        #region Interface Members

        /// <summary>
        /// Each of the five properties carries the same read-write, site-level flags.
        /// </summary>
        [Configurable(ConfigurationAccess.ReadWrite | ConfigurationAccess.SiteLevel)]
        public double EraseTime { get; set; }
        [Configurable(ConfigurationAccess.ReadWrite | ConfigurationAccess.SiteLevel)]
        public double BlankCheckTime { get; set; }
        [Configurable(ConfigurationAccess.ReadWrite | ConfigurationAccess.SiteLevel)]
        public double ProgrammingTime { get; set; }
        [Configurable(ConfigurationAccess.ReadWrite | ConfigurationAccess.SiteLevel)]
        public double VerifyTime { get; set; }
        [Configurable(ConfigurationAccess.ReadWrite | ConfigurationAccess.SiteLevel)]
        public double OverheadTime { get; set; }

        #endregion
    }
}
