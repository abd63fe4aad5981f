#region Using Directives

using System;

using NormeTra.UaBase;
using NormeTra.UaSchema;
#endregion

namespace NormeTra.UaServer
{
    /// <summary>
    /// Provides subscription limits configuration. 
    /// </summary>
    public class SubscriptionLimits
    {
        /// <summary>
        /// Creates a new instance of a SubscriptionLimits object an reads the configured values.
        /// </summary>
        /// <param name="application"></param>
        public SubscriptionLimits(ApplicationInstance application)
        {
            // The constructor cannot read any settings without an application instance, so a null
            // argument is rejected before anything else runs.
            if (application == null) throw new ArgumentNullException(nameof(application));
            // Missing settings fall back to an all-default SubscriptionSettings. Every zero field
            // is then treated as unset and replaced by the defaults below.
            var subscriptionSettings = application.GetConfigurationExtension<SubscriptionSettings>(true) ?? new SubscriptionSettings();

            // Zero means unset and gives 10000. Any nonzero value is taken as is, with no floor.
            MaxNotificationsPerPublish = (subscriptionSettings.MaxNotificationsPerPublish != 0) ? subscriptionSettings.MaxNotificationsPerPublish : 10000;

            // session/Subscription limits
            MaxSubscriptionCount = Math.Max(subscriptionSettings.MaxSubscriptionCount, 10u);
            // A value of 0 means unset and takes the floor silently. Only a configured nonzero
            // value that was raised gets logged, and the same rule applies to the checks below.
            if (subscriptionSettings.MaxSubscriptionCount != 0 && subscriptionSettings.MaxSubscriptionCount != MaxSubscriptionCount)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxSubscriptionCount Setting with minimum of {0}.", MaxSubscriptionCount);
            }

            // The fallback reads the already clamped MaxSubscriptionCount, not the raw setting.
            // With nothing configured, each session may hold up to 10 subscriptions.
            MaxSubscriptionsPerSession = (subscriptionSettings.MaxSubscriptionsPerSession != 0) ? subscriptionSettings.MaxSubscriptionsPerSession : MaxSubscriptionCount;

            // Zero means unset and gives 100. A configured value of 1 is raised to 2 below.
            MaxPublishRequestCount = (subscriptionSettings.MaxPublishRequestCount != 0) ? subscriptionSettings.MaxPublishRequestCount : 100;
            if (MaxPublishRequestCount < 2)
            {
                MaxPublishRequestCount = 2;
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxPublishRequestCount Setting with the minimum of {0}.", 2u);
            }

            // subscription/monitored item limits
            PublishingIntervalResolution = (subscriptionSettings.PublishingIntervalResolution != 0) ? subscriptionSettings.PublishingIntervalResolution : 100;
            // This comparison is in milliseconds as a double. A configured resolution of 20 is
            // raised to 50.
            if (PublishingIntervalResolution < 50d)
            {
                PublishingIntervalResolution = 50d;
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding PublishingIntervalResolution Setting with the minimum of {0}.", 50d);
            }

            // This depends on the clamped resolution above, so the resolution block must run
            // first. For example, a configured MinPublishingInterval of 20 with resolution 100
            // becomes 100. An unset value of 0 also becomes the resolution, without a log entry.
            MinPublishingInterval = Math.Max((double)subscriptionSettings.MinPublishingInterval, PublishingIntervalResolution);
            if (subscriptionSettings.MinPublishingInterval != 0 && subscriptionSettings.MinPublishingInterval != MinPublishingInterval)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MinPublishingInterval Setting with minimum of {0}.", MinPublishingInterval);
            }

            // Zero means unset and gives 600000, then the result is checked against the minimum.
            MaxPublishingInterval = (subscriptionSettings.MaxPublishingInterval != 0) ? subscriptionSettings.MaxPublishingInterval : 600000u;
            // A configured maximum below the minimum is raised to the minimum, so callers can rely
            // on Min <= Max. For example, Max 80 with Min 100 gives 100.
            MaxPublishingInterval = Math.Max(MaxPublishingInterval, MinPublishingInterval);
            if (subscriptionSettings.MaxPublishingInterval != 0 && subscriptionSettings.MaxPublishingInterval != MaxPublishingInterval)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxPublishingInterval Setting with minimum of {0}.", MaxPublishingInterval);
            }

            // keep alive
            MinKeepAliveInterval = Math.Max(subscriptionSettings.MinKeepAliveInterval, 1000u);
            if (subscriptionSettings.MinKeepAliveInterval != 0 && subscriptionSettings.MinKeepAliveInterval != MinKeepAliveInterval)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MinKeepAliveInterval Setting with minimum of {0}.", MinKeepAliveInterval);
            }


            // Zero means unset and gives 3600000, then the result is raised to at least
            // MinKeepAliveInterval.
            MaxKeepAliveInterval = (subscriptionSettings.MaxKeepAliveInterval != 0) ? subscriptionSettings.MaxKeepAliveInterval : 3600000u;
            MaxKeepAliveInterval = Math.Max(MaxKeepAliveInterval, MinKeepAliveInterval);
            if (subscriptionSettings.MaxKeepAliveInterval != 0 && subscriptionSettings.MaxKeepAliveInterval != MaxKeepAliveInterval)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxKeepAliveInterval Setting with minimum of {0}.", MaxKeepAliveInterval);
            }

            // lifetime
            MinLifetime = Math.Max((double)subscriptionSettings.MinLifetime, 20000d);
            // The lifetime floor is raised to at least the keep-alive floor, so this must follow
            // the keep-alive block. For example, MinKeepAliveInterval 30000 lifts a configured
            // MinLifetime of 25000 to 30000.
            MinLifetime = Math.Max(MinLifetime, MinKeepAliveInterval);

            if (subscriptionSettings.MinLifetime != 0 && subscriptionSettings.MinLifetime != MinLifetime)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MinLifetime Setting with minimum of {0}.", MinLifetime);
            }

            // Zero means unset and gives 3600000.
            MaxLifetime = (subscriptionSettings.MaxLifetime != 0) ? subscriptionSettings.MaxLifetime : 3600000u;
            // MaxLifetime is kept at or above MinLifetime, so a configured 10000 becomes at least
            // 20000.
            MaxLifetime = Math.Max(MaxLifetime, MinLifetime);
            if (subscriptionSettings.MaxLifetime != 0 && subscriptionSettings.MaxLifetime != MaxLifetime)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxLifetime Setting with minimum of {0}.", MaxLifetime);
            }

            // queue size limits

            MaxMessageQueueSize = (subscriptionSettings.MaxMessageQueueSize != 0) ? subscriptionSettings.MaxMessageQueueSize : 100u;
            if (subscriptionSettings.MaxMessageQueueSize != 0 && subscriptionSettings.MaxMessageQueueSize != MaxMessageQueueSize)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxMessageQueueSize Setting with minimum of {0}.", MaxMessageQueueSize);
            }

            // Values below 1000, including unset, become 1000. Larger values are kept.
            MaxDataValueQueueSize = Math.Max(subscriptionSettings.MaxDataValueQueueSize, 1000u);
            if (subscriptionSettings.MaxDataValueQueueSize != 0 && subscriptionSettings.MaxDataValueQueueSize != MaxDataValueQueueSize)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxDataValueQueueSize Setting with minimum of {0}.", MaxDataValueQueueSize);
            }

            // This must precede MaxEventQueueSize, which is raised to at least this value.
            MinEventQueueSize = Math.Max(subscriptionSettings.MinEventQueueSize, 1000u);
            if (subscriptionSettings.MinEventQueueSize != 0 && subscriptionSettings.MinEventQueueSize != MinEventQueueSize)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MinEventQueueSize Setting with minimum of {0}.", MinEventQueueSize);
            }

            // Zero means unset and gives 10000 before the minimum is applied.
            MaxEventQueueSize = (subscriptionSettings.MaxEventQueueSize != 0) ? subscriptionSettings.MaxEventQueueSize : 10000;
            // The maximum event queue size is kept at or above the minimum. For example, a
            // configured MaxEventQueueSize of 500 becomes 1000 when MinEventQueueSize is 1000.
            MaxEventQueueSize = Math.Max(MinEventQueueSize, MaxEventQueueSize);
            if (subscriptionSettings.MaxEventQueueSize != 0 && subscriptionSettings.MaxEventQueueSize != MaxEventQueueSize)
            {
                UaBase.TraceBase<TraceServerModuleInfo>.Info("Overridding MaxEventQueueSize Setting with minimum of {0}.", MaxEventQueueSize);
            }
        }


        /// <summary>
        /// Gets or sets the MaxNotificationsPerPublish limit setting.
        /// </summary>
        public uint MaxNotificationsPerPublish { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of publish requests which are kept pending. Minimum is 2.
        /// </summary>
        public uint MaxPublishRequestCount { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of subscriptions which are limitted for all session. Minimum is 10.
        /// </summary>
        public uint MaxSubscriptionCount { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of subscription per sessions.
        /// The default value is equal to MaxSubscriptionCount.
        /// </summary>
        public uint MaxSubscriptionsPerSession { get; set; }

        /// <summary>
        /// Gets or sets the maximum publishing interval.
        /// </summary>
        public double MaxPublishingInterval { get; set; }

        /// <summary>
        /// Gets or sets the minum publishing interval.
        /// </summary>
        public double MinPublishingInterval { get; set; }

        /// <summary>
        /// Gets or sets the publishing interval resolution. Minimum is 50.
        /// </summary>
        public double PublishingIntervalResolution { get; set; }

        /// <summary>
        /// Gets or sets the maximum keep alive interval.
        /// </summary>
        public double MaxKeepAliveInterval { get; set; }

        /// <summary>
        /// Gets or sets the minimum keep alive interval. Minimum is 1000.
        /// </summary>
        public double MinKeepAliveInterval { get; set; }

        /// <summary>
        /// Gets or sets the maximum lifetime. Minimum is MinLifetime.
        /// </summary>
        public double MaxLifetime { get; set; }

        /// <summary>
        /// Gets or sets the minimum lifetime. Minimum is 20000 or MinKeepAliveInterval, whichever is larger.
        /// </summary>
        public double MinLifetime { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of queued messages for a subscription. The default is 100.
        /// </summary>
        public uint MaxMessageQueueSize { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of queued data value change notifications for each monitored item. Minimum is 1000.
        /// </summary>
        public uint MaxDataValueQueueSize { get; set; }

        /// <summary>
        /// Gets or sets the minium number of queued events for an event monitored item. Minimum is 1000.
        /// </summary>
        public uint MinEventQueueSize { get; set; }

        /// <summary>
        /// Gets or sets the maximum number of queued events for an event monitored item. Minimum is MinEventQueueSize.
        /// </summary>
        public uint MaxEventQueueSize { get; set; }
    }
}
