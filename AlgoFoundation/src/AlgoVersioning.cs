using DataIO.Viper.DriverInterface.Driver;

namespace AlgoFoundation
{
    /// <summary>
    /// The algorithm's tag and version as the driver reports them to the host. A driver that
    /// names neither reports them empty.
    /// </summary>
    public class AlgoVersioning : IDriverVersioning
    {
        public AlgoVersioning() : this(string.Empty, string.Empty)
        {
        }

        public AlgoVersioning(string algoTag, string algoVersion)
        {
            AlgoTag = algoTag;
            AlgoVersion = algoVersion;
        }

        public string AlgoTag { get; private set; }

        public string AlgoVersion { get; private set; }
    }
}
