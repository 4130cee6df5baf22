using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using SdPhy;

namespace Tests
{
    /// <summary>
    /// An ISdApi in front of a simulated card that records each call and lets a test change what
    /// the card answers.
    /// </summary>
    public class SdApiProbe : DispatchProxy
    {
        public SimulatedSdApi Card { get; private set; }
        public List<(string Name, object[] Args)> Calls { get; } = new List<(string, object[])>();
        public Func<string, object[], object, object> Answer { get; set; } = (name, args, result) => result;

        public static SdApiProbe Over(string cardName)
        {
            var probe = (SdApiProbe)(object)Create<ISdApi, SdApiProbe>();
            probe.Card = new SimulatedSdApi(HostRun.Card(cardName));
            return probe;
        }

        public ISdApi Api { get { return (ISdApi)(object)this; } }

        /// <summary>The arguments of each command with the given index, in order.</summary>
        public uint[] Arguments(byte command)
        {
            return Calls.Where(c => c.Name == "SendCommand" && c.Args.Length == 4 && (byte)c.Args[0] == command)
                        .Select(c => (uint)c.Args[1]).ToArray();
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            Calls.Add((method.Name, args));
            return Answer(method.Name, args, method.Invoke(Card, args));
        }
    }
}
