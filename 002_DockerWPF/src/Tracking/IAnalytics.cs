/*
 * The analytics event names and the tracking interface. SegmentApi is named as the implementation.
 * The groups cover heartbeat and lifecycle, shown-window events, feature state, and user actions;
 * within user actions, the ActionMenu entries map one to one to menu items.
 */
using System.Collections.Generic;
using Docker.Core.Di;

namespace Docker.WPF.Tracking
{
    /// <summary>
    /// No member has an explicit value, so inserting or reordering members changes the number of
    /// every member after it.
    /// </summary>
    public enum AnalyticEvents
    {
        Heartbeat,

        AppLaunched,
        AppRunning,

        // events
        InstallShowWelcomePopup,
        EventShowUpdateWindow,
        EventShowToolboxMigration,
        EventRestartComputer,
        EventShowEnableFeature,
        EventElectedForFeature,
        EventNotElectedForFeature,

        // features
        StateFeatureEnabled,
        StateFeatureDisabled,

        // user actions
        ActionSettingsChanged,
        ActionResetToDefault,
        ActionMigrateVolume,
        ActionRestart,
        ActionDownloadKitematic,
        ActionAcceptUpdate,
        ActionCancelUpdate,
        ActionIgnoreUpdate,
        ActionEnableFeature,
        ActionLoginGoToDockerCloud,
        ActionLoginSucceded,
        ActionKonamiCode,
        ActionMenuAbout,
        ActionMenuOpenStore,
        ActionMenuOpenEnterpriseEdition,
        ActionMenuCheckForUpdate,
        ActionMenuKitematic,
        ActionMenuSettings,
        ActionMenuFeedback,
        ActionMenuCloudLogin,
        ActionMenuCloudLogout,
        ActionMenuOpenSwarmShell,
        ActionMenuOpenRepository,
        ActionMenuOpenAllSwarms,
        ActionMenuOpenAllRepositories,
        ActionMenuCreateSwarm,
        ActionMenuCreateRepository,
        ActionMenuDocumentation,
        ActionMenuSwitchLinuxDaemon,
        ActionMenuSwitchWindowsDaemon,
        ActionMenuQuit
    }

    [ImplementedBy(typeof(SegmentApi))]
    public interface IAnalytics
    {
        /// <summary>
        /// additionalProperties defaults to null. The login window always passes null, so it sends
        /// only the event name.
        /// </summary>
        void Track(AnalyticEvents analyticEvent,
            IDictionary<string, object> additionalProperties = null);
    }
}
