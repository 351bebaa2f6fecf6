// Stand-in for System.Deployment.Application (ClickOnce), whose Mono assembly is empty. Nothing
// here is installed by ClickOnce, so IsNetworkDeployed is false and CurrentDeployment throws.
using System;

namespace System.Deployment.Application
{
    public class ApplicationDeployment
    {
        public static bool IsNetworkDeployed
        {
            get { return false; }
        }

        public static ApplicationDeployment CurrentDeployment
        {
            // Outside a ClickOnce deployment the real property throws InvalidDeploymentException;
            // this stub throws InvalidOperationException instead.
            get { throw new InvalidOperationException("Application identity is not set: the application is not network deployed."); }
        }

        public bool IsFirstRun { get; private set; }
        public Version CurrentVersion { get; private set; }
        public Version UpdatedVersion { get; private set; }
        public DateTime TimeOfLastUpdateCheck { get; private set; }
        public Uri ActivationUri { get; private set; }
        public Uri UpdateLocation { get; private set; }
        public string DataDirectory { get; private set; }

        public bool CheckForUpdate() { return false; }
        public UpdateCheckInfo CheckForDetailedUpdate() { return new UpdateCheckInfo(); }
        public bool Update() { return false; }
    }

    public class UpdateCheckInfo
    {
        public bool UpdateAvailable { get; private set; }
        public Version AvailableVersion { get; private set; }
        public long UpdateSizeBytes { get; private set; }
    }
}
