/*
 * Reports which of the asked Windows optional features are not enabled by running DISM once per
 * feature through the shared Cmd and reading its output. A feature counts as missing when DISM
 * exits nonzero or prints no enabled state line.
 */
using System.Linq;
using Docker.Core;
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
        private readonly Cmd _cmd;

        public Installer(Cmd cmd)
        {
            _cmd = cmd;
        }

        private static string WindowsFeatureName(Feature feature)
        {
            switch (feature)
            {
                case Feature.HyperV: return "Microsoft-Hyper-V";
                case Feature.WSL: return "Microsoft-Windows-Subsystem-Linux";
                // Features without a mapping are passed to DISM under their enum name as is.
                default: return feature.ToString();
            }
        }

        public FeatureCheckResult GetFeatureReport(Feature[] features)
        {
            return new FeatureCheckResult { Missing = features.Where(f => !IsEnabled(f)).ToList() };
        }

        private bool IsEnabled(Feature feature)
        {
            var dism = _cmd.Run("dism.exe", $"/Online /Get-FeatureInfo /FeatureName:{WindowsFeatureName(feature)}", RunOpts.Defaults);
            // Spaces are stripped before comparing, so "State : Enabled" also matches. Any nonzero
            // exit, such as for an unknown feature name, counts as not enabled.
            return dism.ExitCode == 0 && dism.StandardOutput.Split('\n').Any(l => l.Replace(" ", "").Trim() == "State:Enabled");
        }
    }
}
