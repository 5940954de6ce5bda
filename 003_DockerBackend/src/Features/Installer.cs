using System.Diagnostics;
using System.Linq;
using Docker.Core.Di;
using Docker.Core.Features;

namespace Docker.Backend.Features
{
    [ImplementedBy(typeof(Installer))]
    public interface IInstaller
    {
        FeatureCheckResult GetFeatureReport(Feature[] features);
    }

    /// <summary>
    /// Asks DISM for the state of each Windows optional feature.
    /// </summary>
    public class Installer : IInstaller
    {
        private static string WindowsFeatureName(Feature feature)
        {
            switch (feature)
            {
                case Feature.HyperV: return "Microsoft-Hyper-V";
                case Feature.WSL: return "Microsoft-Windows-Subsystem-Linux";
                default: return feature.ToString();
            }
        }

        public FeatureCheckResult GetFeatureReport(Feature[] features)
        {
            return new FeatureCheckResult { Missing = features.Where(f => !IsEnabled(f)).ToList() };
        }

        private static bool IsEnabled(Feature feature)
        {
            using (var dism = Process.Start(new ProcessStartInfo("dism.exe", $"/Online /Get-FeatureInfo /FeatureName:{WindowsFeatureName(feature)}")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            }))
            {
                var output = dism.StandardOutput.ReadToEnd();
                dism.WaitForExit();
                return dism.ExitCode == 0 && output.Split('\n').Any(l => l.Replace(" ", "").Trim() == "State:Enabled");
            }
        }
    }
}
