/*
 * Builds a command-line run of the example host over a simulated card. The card loads from a file
 * beside the test binaries and the image goes to a temp file. Run passes the driver, the literal
 * "card", the image path and then the flows and settings to Host.Run, and keeps its text output.
 */
using System;
using System.IO;
using Example;
using SdPhy;

namespace Tests
{
    /// <summary>Runs the example's host on a card, with an image file of its own.</summary>
    public sealed class HostRun
    {
        public static string Card(string name)
        {
            // For example, "sdsa08g" resolves to cards/sdsa08g.card under the test output
            // directory.
            return Path.Combine(AppContext.BaseDirectory, "cards", name + ".card");
        }

        public HostRun(string cardName, byte[] image)
        {
            // There is one simulated card per HostRun, so later Run calls see what earlier ones
            // wrote.
            Sim = new SimulatedSdApi(Card(cardName));
            ImagePath = Path.GetTempFileName();
            File.WriteAllBytes(ImagePath, image);
        }

        public SimulatedSdApi Sim { get; private set; }
        public string ImagePath { get; private set; }
        public string Output { get; private set; }

        public int Run(string driver, params string[] flowsAndSettings)
        {
            var output = new StringWriter();
            // Host.Run expects three fixed arguments before the flows and settings.
            var args = new string[3 + flowsAndSettings.Length];
            args[0] = driver;
            args[1] = "card";
            args[2] = ImagePath;
            flowsAndSettings.CopyTo(args, 3);
            int exitCode = Host.Run(args, Sim, output);
            // Output holds only the most recent run's text.
            Output = output.ToString();
            return exitCode;
        }

        public static byte[] Image(int length, int seed)
        {
            var image = new byte[length];
            // The same length and seed give the same bytes each time.
            new Random(seed).NextBytes(image);
            return image;
        }
    }
}
